/*
 * Drives a side-by-side comparison of two backups, listing conflicting entries either for
 * read-only browsing or for review, where the user picks left, right or both for each entry. The
 * constructor wraps each incoming event in a DiffItem numbered from 1 and chooses a starting item.
 * Selected is the hub: changing it re-raises notifications for nearly every derived property and
 * refreshes all commands. Choose records a decision and moves to the next visible item. Keeping
 * both sides is limited by a shared group capacity, and bookmark slots are suggested from
 * reservations earlier in list order. Resolution gathers every choice and note edit for the
 * caller.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using SelroVia.Core;

namespace SelroVia.Desktop.ViewModels;

public sealed class DiffBrowserViewModel : ObservableObject
{
    /// <summary>
    /// Backing field for Selected; it is assigned directly in the constructor, so no change
    /// notifications fire for the initial pick.
    /// </summary>
    private DiffItem? selected;
    private bool onlyChanges;
    private string search = "";
    /// <summary>
    /// Starts true, so editable notes open in their editors rather than as a read-only text diff.
    /// </summary>
    private bool editNotes = true;
    /// <summary>
    /// Each editor handler captures its own item and only refreshes the containment hint while that
    /// item is selected, so edits to other items raise nothing.
    /// </summary>
    public DiffBrowserViewModel(BridgeEvent[] messages, bool readOnly)
    {
        IsReadOnly = readOnly;
        Items = new(messages.Select((x, i) => new DiffItem(x, readOnly, i + 1)));
        foreach (DiffItem item in Items)
        {
            item.LeftEditor.PropertyChanged += (_, e) =>
            {
                if (ReferenceEquals(Selected, item) && e.PropertyName == nameof(NoteTextDraft.Text))
                {
                    RefreshContainment();
                }
            };
            item.RightEditor.PropertyChanged += (_, e) =>
            {
                if (ReferenceEquals(Selected, item) && e.PropertyName == nameof(NoteTextDraft.Text))
                {
                    RefreshContainment();
                }
            };
        }
        // Prefers the first item that needs a decision, falls back to the first item, and stays
        // null for an empty list.
        selected = Items.FirstOrDefault(x => x.NeedsDecision) ?? Items.FirstOrDefault();
        ChooseLeftCommand = new(() => Choose("leftSide"), () => CanChoose);
        ChooseRightCommand = new(() => Choose("rightSide"), () => CanChoose);
        ChooseBothCommand = new(() => Choose("both"), () => CanKeepBoth);
        // Searches the whole Items list, not the filtered view, and keeps the current selection
        // when every item already has a choice.
        NextCommand = new(() => Selected = Items.FirstOrDefault(x => x.Choice is null) ?? Selected, () => !IsReadOnly && Items.Any(x => x.Choice is null));
        RebuildNoteCommand = new(() => Selected?.MergedEditor.UseSuggestion(), () => CanEditNotes);
    }
    public ObservableCollection<DiffItem> Items { get; }
    /// <summary>
    /// Re-evaluated on each read; a blank search shows everything, otherwise the joined title,
    /// subtitle, contexts and bodies of both sides must contain the text, ignoring case.
    /// </summary>
    public IEnumerable<DiffItem> FilteredItems => Items.Where(x =>
        string.IsNullOrWhiteSpace(Search) ||
        (x.Title + ' ' + x.Subtitle + ' ' + x.Left.Context + ' ' + x.Right.Context + ' ' + x.Left.Body + ' ' + x.Right.Body)
            .Contains(Search, StringComparison.OrdinalIgnoreCase));
    public bool IsReadOnly { get; }
    public bool IsReview => !IsReadOnly;
    public bool CanChoose => !IsReadOnly && Selected?.NeedsDecision == true;
    public bool IsAutomaticSelection => Selected?.IsAutomatic == true;
    public bool ShowCommonContent => IsReadOnly || IsAutomaticSelection;
    public bool CanEditNotes => Selected?.CanEditNotes == true;
    public bool ShowNoteEditors => CanEditNotes && EditNotes;
    public bool ShowTextDiff => !ShowNoteEditors;
    /// <summary>
    /// Switching editors on or off also changes the diff source and the EditingEnabled flag copied
    /// into ProposalRows, so those dependents are notified too.
    /// </summary>
    public bool EditNotes
    {
        get => editNotes;
        set
        {
            if (Set(ref editNotes, value))
            {
                Changed(nameof(ShowNoteEditors));
                Changed(nameof(ShowTextDiff));
                Changed(nameof(ProposalRows));
                Changed(nameof(TextRows));
            }
        }
    }
    /// <summary>
    /// An entry without a group is unlimited; otherwise the group's current "both" count must stay
    /// below its capacity. With capacity 2 and two other items already "both", 2 &lt; 2 fails, but
    /// an item that is itself already "both" may keep that choice.
    /// </summary>
    private bool CanKeepBoth => CanChoose && Selected!.Message.CanKeepBoth &&
        (string.IsNullOrEmpty(Selected.Message.KeepBothGroup) ||
         Selected.Choice == "both" ||
         Items.Count(x => x.Message.KeepBothGroup == Selected.Message.KeepBothGroup &&
                          x.Choice == "both") <
         Selected.Message.KeepBothCapacity);
    public bool CanConfirm => IsReadOnly || Items.All(x => x.Choice is not null);
    public string Heading => IsReadOnly ? "Backups verständlich vergleichen" : "Konflikte prüfen";
    /// <summary>
    /// Review mode counts only items that need a decision, so automatic entries never show as open.
    /// </summary>
    public string Summary => IsReadOnly
        ? $"{Items.Count} Unterschiede{(Items.Any(x => x.IsAutomatic) ? $" · {Items.Count(x => x.IsAutomatic)} einseitige Einträge werden beim Zusammenführen automatisch übernommen" : " · Originaldateien bleiben unverändert")}"
        : $"{Items.Count(x => x.NeedsDecision && x.Choice is null)} von {Items.Count(x => x.NeedsDecision)} Entscheidungen offen · Änderungen sind bis zur Übernahme möglich";
    public string ConfirmLabel => IsReadOnly ? "Schließen" : "Entscheidungen übernehmen";
    public string Search { get => search; set { if (Set(ref search, value)) Changed(nameof(FilteredItems)); } }
    public bool OnlyChanges
    {
        get => onlyChanges;
        set { if (Set(ref onlyChanges, value)) { Changed(nameof(FieldRows)); Changed(nameof(TextRows)); Changed(nameof(CommonText)); } }
    }
    /// <summary>
    /// Notifications are raised even when the same item is set again, because Set's result is
    /// ignored here.
    /// </summary>
    public DiffItem? Selected
    {
        get => selected;
        set
        {
            Set(ref selected, value);
            Changed(nameof(FieldRows)); Changed(nameof(TextRows)); Changed(nameof(KeepBothHint)); Changed(nameof(SelectionDecision));
            Changed(nameof(IsLeftSelected)); Changed(nameof(IsRightSelected)); Changed(nameof(IsBothSelected));
            Changed(nameof(HasProposal)); Changed(nameof(ProposalSummary)); Changed(nameof(ProposalRows)); Changed(nameof(ShowProposalContent));
            Changed(nameof(CommonText)); Changed(nameof(CenterSummary)); Changed(nameof(IsAutomaticSelection)); Changed(nameof(ShowCommonContent));
            Changed(nameof(CenterHeading)); Changed(nameof(BothChoiceLabel)); Changed(nameof(ProposalActionHint));
            Changed(nameof(CanEditNotes)); Changed(nameof(ShowNoteEditors)); Changed(nameof(ShowTextDiff)); Changed(nameof(ShowMergedNote));
            RefreshContainment(); Refresh();
        }
    }
    /// <summary>
    /// Keys are the item's own field labels followed by any extra keys from proposal rows, each
    /// once in first-seen order.
    /// </summary>
    public IEnumerable<ComparisonFieldRow> FieldRows
    {
        get
        {
            DiffItem? item = Selected;
            if (item is null) return [];
            // Materialized once because ProposalRows is recomputed on every read and each key
            // loops over it.
            ProposalRow[] proposal = ProposalRows.ToArray();
            return item.FieldRows.Select(x => x.Label)
                .Union(proposal.SelectMany(x => x.Entry.Fields.Keys))
                .Select(key =>
                {
                    // A key missing on one side shows as "—", so a field present on only one side
                    // counts as a difference.
                    string left = item.Left.Fields.GetValueOrDefault(key, "—");
                    string right = item.Right.Fields.GetValueOrDefault(key, "—");
                    var values = proposal.Select(row =>
                    {
                        // For the right-hand bookmark row, the stored slot is replaced by the
                        // suggested zero-based slot shown one-based, so slot 3 displays as "4".
                        string value = row.Source == "right" && key == "Lesezeichenplatz" && SuggestedBookmarkSlot is int slot
                            ? (slot + 1).ToString(CultureInfo.InvariantCulture)
                            : row.Entry.Fields.GetValueOrDefault(key, "—");
                        return new { Source = row.SourceLabel, Value = value };
                    }).ToArray();
                    // If all proposal rows agree, that single value is shown; otherwise each
                    // distinct value gets a line prefixed by its source labels sorted ordinally
                    // and joined with " + ".
                    var groups = values.GroupBy(x => x.Value).ToArray();
                    string proposedValue = groups.Length == 1 ? groups[0].Key :
                        string.Join("\n", groups.Select(group =>
                            string.Join(" + ", group.Select(x => x.Source).Distinct().Order(StringComparer.Ordinal)) + ": " + group.Key));
                    // Without proposal rows, automatic items show the available entry's value, and
                    // other items show the shared value only when both sides match.
                    if (values.Length == 0)
                        proposedValue = item.IsAutomatic ? item.AvailableEntry.Fields.GetValueOrDefault(key, "—") :
                            (left == right ? left : "");
                    // A row is marked changed when the two sides differ or when any proposed value
                    // differs from a side.
                    return new ComparisonFieldRow(key, left, proposedValue, right,
                        left != right || values.Any(x => x.Value != left || x.Value != right));
                })
                .Where(x => !OnlyChanges || x.Changed)
                .ToArray();
        }
    }
    /// <summary>
    /// For editable notes the diff is rebuilt from the live editor texts, so typing updates it;
    /// CanEditNotes implies Selected is not null.
    /// </summary>
    public IEnumerable<DiffRow> TextRows => (CanEditNotes ? ReadableDiff.Lines(Selected!.LeftEditor.Text, Selected.RightEditor.Text) : Selected?.TextRows ?? []).Where(x => !OnlyChanges || x.Changed);
    public string BothChoiceLabel => ShowMergedNote ? "Texte zusammenführen" : "Beide behalten";
    public string ProposalActionHint => "Vorschau · Mit »" + BothChoiceLabel + "« auswählen";
    public string CenterHeading => IsAutomaticSelection ? "AUTOMATISCHE ÜBERNAHME" :
        ShowMergedNote ? "ZUSAMMENGEFÜHRTER TEXT" :
        IsReview ? "BEIDE / LÖSUNGSVORSCHLAG" : "GEMEINSAM";
    /// <summary>
    /// Empty for anything except notes; otherwise the hint depends on whether one editor's text
    /// fully contains the other's.
    /// </summary>
    public string NoteContainmentHint
    {
        get
        {
            DiffItem? item = Selected;
            if (item is null || item.Message.Category != "notes") return "";
            return NoteContainment.Compare(item.LeftEditor.Text, item.RightEditor.Text) switch
            {
                NoteTextRelation.Equal =>
                    "Beide Notiztexte sind identisch. Prüfe Titel, Tags und Bezug, bevor du eine Version wählst.",
                NoteTextRelation.LeftContainsRight =>
                    "Links enthält bereits den vollständigen rechten Notiztext. Vorschlag: Links behalten. Prüfe dazu auch Titel, Tags und Bezug.",
                NoteTextRelation.RightContainsLeft =>
                    "Rechts enthält bereits den vollständigen linken Notiztext. Vorschlag: Rechts behalten. Prüfe dazu auch Titel, Tags und Bezug.",
                _ => ""
            };
        }
    }
    public bool HasNoteContainmentHint => NoteContainmentHint.Length > 0;
    /// <summary>
    /// Called from the editor handlers and the Selected setter, since the hint depends on both the
    /// selection and the editor texts.
    /// </summary>
    private void RefreshContainment()
    {
        Changed(nameof(NoteContainmentHint));
        Changed(nameof(HasNoteContainmentHint));
    }
    public string CenterSummary => IsAutomaticSelection ? Selected!.AutomaticHint :
        IsReview ? ProposalSummary : "Übereinstimmende Textzeilen und gemeinsame Eigenschaften beider Backups.";
    /// <summary>
    /// Shows the left text of unchanged diff lines, or the whole available body for automatic
    /// entries, and nothing when only changes are wanted.
    /// </summary>
    public string CommonText => IsAutomaticSelection
        ? Selected!.AvailableEntry.Body
        : OnlyChanges ? "" : string.Join('\n', Selected?.TextRows.Where(x => !x.Changed).Select(x => x.Left) ?? []);
    /// <summary>
    /// The reservation message appears only when the entry could normally be kept twice but the
    /// group capacity is used up by other choices.
    /// </summary>
    public string KeepBothHint => IsAutomaticSelection ? Selected!.AutomaticHint :
        Selected?.Message.CanKeepBoth == true && !IsReadOnly && !CanKeepBoth
            ? "Die freien Lesezeichenplätze sind durch andere Entscheidungen in dieser Liste reserviert. Ändere eine dieser Entscheidungen, um hier beide zu behalten."
            : Selected?.Message.KeepBothHint ?? "";
    public string SelectionDecision => Selected?.Decision ?? "";
    public bool HasProposal => IsReview && Selected?.NeedsDecision == true;
    public bool ShowMergedNote => HasProposal && Selected?.Message.Category == "notes";
    public bool ShowProposalContent => HasProposal &&
        Selected?.Message.Category is not ("bookmarks" or "notes");
    /// <summary>
    /// Counts items before the selected one in Items order, not filter order, that chose "both" in
    /// the same non-empty group.
    /// </summary>
    private int EarlierBookmarkReservations =>
        Selected is null ? 0 : Items.TakeWhile(x => !ReferenceEquals(x, Selected)).Count(x =>
            x.Choice == "both" &&
            !string.IsNullOrEmpty(x.Message.KeepBothGroup) &&
            x.Message.KeepBothGroup == Selected.Message.KeepBothGroup);
    /// <summary>
    /// A slot the right version already occupies wins; otherwise the next free slot after earlier
    /// reservations is used. With free slots [3, 7] and one earlier reservation this returns 7, and
    /// null once reservations reach the free-slot count.
    /// </summary>
    private int? SuggestedBookmarkSlot
    {
        get
        {
            if (Selected?.Message.KeepBothProposal is not { } proposal ||
                Selected.Message.Category != "bookmarks") return null;
            if (proposal.ExistingSlot is int slot) return slot;
            int reserved = EarlierBookmarkReservations;
            return reserved < proposal.FreeSlots.Length ? proposal.FreeSlots[reserved] : null;
        }
    }
    /// <summary>
    /// Falls back to KeepBothHint when keeping both is not allowed or no proposal exists.
    /// </summary>
    public string ProposalSummary
    {
        get
        {
            if (!CanKeepBoth) return KeepBothHint;
            if (Selected?.Message.KeepBothProposal is not { } proposal) return KeepBothHint;
            if (Selected?.Message.Category == "bookmarks")
            {
                // Occupied slots are stored zero-based and listed one-based, so [0, 4] reads "2
                // von 10 … (1, 5)".
                string occupied = $"{proposal.OccupiedSlots.Length} von 10 Plätzen sind in den Backups belegt";
                if (proposal.OccupiedSlots.Length > 0)
                    occupied += " (" + string.Join(", ", proposal.OccupiedSlots.Select(x => x + 1)) + ")";
                return proposal.ExistingSlot is int existing
                    ? occupied + $". Die rechte Version ist bereits auf Platz {existing + 1} vorhanden."
                    : occupied + $". {EarlierBookmarkReservations} weitere Plätze sind davor reserviert. " +
                      "Vorschlag: rechter Eintrag auf Platz " + (SuggestedBookmarkSlot + 1) + ".";
            }
            return proposal.Summary;
        }
    }
    /// <summary>
    /// Empty whenever keeping both is not allowed; bookmark rows get a slot label, with the
    /// suggested slot for the right side, while other rows inherit EditingEnabled from EditNotes.
    /// </summary>
    public IEnumerable<ProposalRow> ProposalRows =>
        CanKeepBoth && Selected is { } selected
            ? selected.ProposalRows.Select(row => selected.Message.Category != "bookmarks"
                ? row with { EditingEnabled = EditNotes }
                : row with
                {
                    Extra = row.Source == "right" ? $"Lesezeichenplatz {SuggestedBookmarkSlot + 1}" :
                        "Lesezeichenplatz " + row.Entry.Fields.GetValueOrDefault("Lesezeichenplatz", "—")
                })
            : [];
    public bool IsLeftSelected => Selected?.Choice == "leftSide";
    public bool IsRightSelected => Selected?.Choice == "rightSide";
    public bool IsBothSelected => Selected?.Choice == "both";
    public RelayCommand ChooseLeftCommand { get; }
    public RelayCommand ChooseRightCommand { get; }
    public RelayCommand ChooseBothCommand { get; }
    public RelayCommand NextCommand { get; }
    public RelayCommand RebuildNoteCommand { get; }
    /// <summary>
    /// Throws when any item still has no choice, so callers should check CanConfirm first;
    /// ToDictionary also throws if two items share a key.
    /// </summary>
    public Dictionary<string, string> Choices => Items.ToDictionary(x => x.Message.Key,
        x => x.Choice ?? throw new InvalidOperationException("Es fehlen Entscheidungen."));
    /// <summary>
    /// Note edits include only items whose ExportEdits returns a value.
    /// </summary>
    public ConflictResolution Resolution => new()
    {
        Choices = Choices,
        NoteEdits = Items.Select(x => (x.Message.Key, Current: x.ExportEdits()))
            .Where(x => x.Current is not null)
            .ToDictionary(x => x.Key, x => x.Current!)
    };
    /// <summary>
    /// Returns silently without a selection; command availability already blocks choices in
    /// read-only mode.
    /// </summary>
    private void Choose(string side)
    {
        if (Selected is null) return;
        DiffItem current = Selected;
        // For editable notes, the merged editor text is passed through NoteTextMerger before
        // "both" is stored.
        if (side == "both" && current.CanEditNotes)
            current.MergedEditor.Text = NoteTextMerger.Merge(
                current.MergedEditor.Text, "");
        current.Choice = side;
        Changed(nameof(Summary)); Changed(nameof(CanConfirm)); Changed(nameof(SelectionDecision));
        Changed(nameof(KeepBothHint)); Changed(nameof(ProposalSummary)); Changed(nameof(ProposalRows));
        Changed(nameof(CenterSummary)); Changed(nameof(FieldRows));
        Changed(nameof(IsLeftSelected)); Changed(nameof(IsRightSelected)); Changed(nameof(IsBothSelected));
        // The next item is taken from the filtered list, so hidden items are skipped; when the
        // current item is hidden or last, the selection stays.
        var visible = FilteredItems.ToList();
        int index = visible.IndexOf(current);
        if (index >= 0 && index + 1 < visible.Count) Selected = visible[index + 1];
        // Needed when the selection did not move, because only the Selected setter refreshes the
        // commands itself.
        Refresh();
    }
    /// <summary>
    /// Every command's availability depends on the selection and the recorded choices, so all five
    /// are refreshed together after either changes.
    /// </summary>
    private void Refresh()
    {
        ChooseLeftCommand.Refresh();
        ChooseRightCommand.Refresh();
        ChooseBothCommand.Refresh();
        NextCommand.Refresh();
        RebuildNoteCommand.Refresh();
    }
}

/// <summary>
/// ToString returns Label, so controls that display items through ToString show the label while
/// Value carries the setting.
/// </summary>
public sealed record PolicyOption(string Label, string Value)
{
    public override string ToString() => Label;
}
