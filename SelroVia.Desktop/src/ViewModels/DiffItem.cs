/*
 * Wraps one compared entry pair from a BridgeEvent as a list row. The constructor turns both sides
 * into readable entries and builds field, line and proposal rows. It also creates three note text
 * drafts, and the merged draft is rebuilt from the two side drafts. When only one side exists the
 * row is automatic and its choice is fixed to that side. Otherwise the user's Choice drives the
 * Decision and StateBackground texts, and ExportEdits turns the choice and drafts into note edits.
 */
using System.Collections.Generic;
using System.Linq;
using SelroVia.Core;

namespace SelroVia.Desktop.ViewModels;

public sealed class DiffItem : ObservableObject
{
    private readonly bool readOnly;
    private string choice;

    public DiffItem(BridgeEvent message, bool readOnly, int number)
    {
        this.readOnly = readOnly;
        Number = number;
        Message = message;
        Left = ReadableEntry.From(message.Left, message.Category);
        Right = ReadableEntry.From(message.Right, message.Category);
        // Writes the field directly because the Choice setter ignores automatic rows; read-only
        // rows keep a null choice.
        if (!readOnly && IsAutomatic) choice = AutomaticSide;
        LeftEditor = new(Left.Body);
        RightEditor = new(Right.Body);
        // Only notes get a merged preview, so the merged draft of any other category starts empty.
        var preview = message.Category == "notes" ? NoteTextMerger.Merge(Left.Body, Right.Body) : "";
        // The merged draft gets a delegate that merges the current side draft texts, plus both
        // side drafts.
        MergedEditor = new(preview, () => NoteTextMerger.Merge(LeftEditor.Text, RightEditor.Text), LeftEditor, RightEditor);
        FieldRows = ReadableDiff.Fields(Left, Right);
        TextRows = ReadableDiff.Lines(Left.Body, Right.Body);
        ProposalRows = (message.KeepBothProposal?.Entries ?? [])
            .Select(x =>
            {
                var entry = ReadableEntry.From(x.Data, message.Category);
                // Proposal rows share the merged draft only for editable notes; otherwise they get
                // null.
                var editable = !readOnly && message.Category == "notes" ? MergedEditor : null;
                return new ProposalRow(x.Source, x.Status, entry, "", editable, true);
            })
            .ToArray();
    }

    public BridgeEvent Message { get; }
    public ReadableEntry Left { get; }
    public ReadableEntry Right { get; }
    public ReadableEntry AvailableEntry => Left.Exists ? Left : Right;
    public NoteTextDraft LeftEditor { get; }
    public NoteTextDraft RightEditor { get; }
    public NoteTextDraft MergedEditor { get; }
    public bool IsAutomatic => Left.Exists != Right.Exists;
    public bool NeedsDecision => Left.Exists && Right.Exists;
    /// <summary>
    /// For example, left missing and right present gives "rightSide"; when both exist or neither
    /// does, the result is null.
    /// </summary>
    public string? AutomaticSide => !IsAutomatic ? null : !Left.Exists ? "rightSide" : "leftSide";
    public string AutomaticHint => !IsAutomatic ? "" : $"Nur {(Left.Exists ? "links" : "rechts")} vorhanden. Der vorhandene Eintrag wird beim Zusammenführen automatisch vollständig übernommen.";
    public bool CanEditNotes => !readOnly && NeedsDecision && Message.Category == "notes";
    public string Title => AvailableEntry.Title;
    public int Number { get; }
    public string Kind => AvailableEntry.Kind;
    public string RowName => Kind == "Markierung" ? $"{(Left.Exists ? Left.Context : Right.Context)}\n{RangeSummary()}" : Title;
    /// <summary>
    /// Checks run in order: automatic, then read-only, then undecided (reddish) versus decided.
    /// </summary>
    public string StateBackground => IsAutomatic ? "#E4F2E6" : readOnly ? "#F2F5F1" : Choice is null ? "#FCEDEA" : "#E4F2E6";
    public string Subtitle => $"{Left.Kind}{(Left.Exists && Right.Exists ? " · Geändert" : Left.Exists ? " · Nur links" : " · Nur rechts")}";
    public string Decision => IsAutomatic
        ? $"✓ Automatisch {(Left.Exists ? "links" : "rechts")}"
        : readOnly ? "Nur Ansicht"
        : Choice switch { "leftSide" => "✓ Links behalten", "rightSide" => "✓ Rechts behalten", "both" => Message.Category == "notes" ? "✓ Zusammengeführt" : "✓ Beide behalten", _ => "Noch offen" };

    public string? Choice
    {
        get => choice;
        // Decision and StateBackground derive from Choice, so their change is raised only when Set
        // reports a real change.
        set { if (IsAutomatic) return; if (Set(ref choice, value)) { Changed(nameof(Decision)); Changed(nameof(StateBackground)); } }
    }

    public IReadOnlyList<DiffRow> FieldRows { get; }
    public IReadOnlyList<DiffRow> TextRows { get; }
    public IReadOnlyList<ProposalRow> ProposalRows { get; }

    public NoteTextEdits? ExportEdits()
    {
        // Only the draft matching the choice is exported. Combined is set only when the merged
        // draft was edited, and it is merged against empty text.
        var edits = CanEditNotes
            ? new NoteTextEdits {
                Left = Choice == "leftSide" ? LeftEditor.ExportText : null,
                Right = Choice == "rightSide" ? RightEditor.ExportText : null,
                Combined = Choice == "both" && MergedEditor.IsEdited ? NoteTextMerger.Merge(MergedEditor.Text, "") : null
            }
            : null;
        // Returns null both when notes can't be edited and when all three edits are null.
        return edits is { Left: not null } or { Right: not null } or { Combined: not null } ? edits : null;
    }

    private string RangeSummary()
    {
        // Builds "colour · ranges", shortening range labels and joining lines with semicolons;
        // missing fields read as empty.
        static string Describe(ReadableEntry entry) => $"{entry.Fields.GetValueOrDefault("Farbe", "")} · {entry.Fields.GetValueOrDefault("Markierte Bereiche", "").Replace("Absatz / Vers ", "V.").Replace(": Wörter ", ": ").Replace('\n', ';')}";
        if (!Left.Exists || !Right.Exists) return Describe(AvailableEntry);
        var left = Describe(Left);
        var right = Describe(Right);
        // Identical side descriptions appear once; differing ones appear on two lines prefixed L:
        // and R:.
        return left == right ? left : $"L: {left}\nR: {right}";
    }
}
