/*
 * Drives a screen for merging two backups. Picking a backup reads its info on the thread pool and
 * starts a background "analyze" run through a bridge process; that run's conflict count gates the
 * merge and compare commands. A merge or compare sends the chosen per-category policies, streams
 * progress events into Status and Progress, and routes the bridge's decision requests to the
 * injected review callback. An integer version counter drops results from superseded analyses, and
 * state setters re-query command availability. The same file holds a draft-text model for notes,
 * the change-notification base class and two ICommand wrappers.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using SelroVia.Core;

namespace SelroVia.Desktop.ViewModels;

/// <summary>
/// Every command is disabled while IsBusy. Merge and Compare also need a finished analysis, meaning
/// ConflictCount has a value, and both sides chosen.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Receives the dialog title and returns a path, or null when nothing was picked; ChooseAsync
    /// then returns without changing state.
    /// </summary>
    private readonly Func<string, Task<string?>> pickBackup;
    /// <summary>
    /// A null result aborts a merge before anything is reset.
    /// </summary>
    private readonly Func<Task<string?>> pickOutput;
    private readonly BridgeClient client;
    /// <summary>
    /// Token source of the running merge or compare. It is set only for the duration of RunAsync so
    /// that CancelCommand and Cancel() can reach it.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Token source of the current background analysis. It is replaced by every StartAnalysis and
    /// cleared only by the run that is still current.
    /// </summary>
    private CancellationTokenSource? analysis;
    /// <summary>
    /// Bumped by every StartAnalysis. Each AnalyzeAsync captures its value and ignores events and
    /// results once it no longer matches. Example: picking right while version 1 is still analyzing
    /// starts version 2, and version 1's finally block sees 1 != 2 and leaves the newer state
    /// alone.
    /// </summary>
    private int analysisVersion;
    private bool analyzing, busy;
    /// <summary>
    /// Null means no finished analysis for the current pair.
    /// </summary>
    private int? conflictCount;
    private AutomaticMergeStats? automaticStats;
    /// <summary>
    /// Number of decisions accepted across all review rounds of the current run; reset when
    /// RunAsync starts.
    /// </summary>
    private int progress, solved;
    /// <summary>
    /// The bool is true when called after a finished compare and false when called from
    /// ResolveAsync in the middle of a run.
    /// </summary>
    private readonly Func<BridgeEvent, bool, CancellationToken, Task<ConflictResolution?>> review;
    /// <summary>
    /// When null, both Browse commands stay disabled.
    /// </summary>
    private readonly Func<BackupInfo, Task>? inspectBackup;
    private BackupInfo? left, right;
    private string conflictSummary = "Wähle zwei Backups für die Konfliktprüfung.", conflictBreakdown = "", status = "Wähle zwei Backups aus, die du zusammenführen möchtest.", leftStats = "", rightStats = "", output = "";

    /// <summary>
    /// The first option is the default for all five categories. Each option's Value is what
    /// RunAsync sends to the bridge per category.
    /// </summary>
    public IReadOnlyList<PolicyOption> SidePolicies { get; } =
    [
        new("Jeden Konflikt prüfen", ""),
        new("Links behalten", "chooseLeft"),
        new("Rechts behalten", "chooseRight"),
        new("Beide behalten", "chooseBoth")
    ];

    public MainViewModel(Func<string, Task<string?>> pickBackup, Func<Task<string?>> pickOutput,
        Func<BridgeEvent, bool, CancellationToken, Task<ConflictResolution?>> review, Func<BackupInfo, Task>? inspectBackup = null)
    {
        this.pickBackup = pickBackup;
        this.pickOutput = pickOutput;
        this.review = review;
        this.inspectBackup = inspectBackup;
        // The bridge executable is resolved relative to the application's base directory.
        client = new BridgeClient(Path.Combine(AppContext.BaseDirectory, "Backend", "library-merger-bridge.exe"));

        ChooseLeftCommand = new AsyncCommand(() => ChooseAsync(true), () => !IsBusy);
        ChooseRightCommand = new AsyncCommand(() => ChooseAsync(false), () => !IsBusy);
        // The null-forgiving left! relies on the canExecute check that left is set.
        BrowseLeftCommand = new AsyncCommand(() => BrowseAsync(left!), () => !IsBusy && left is not null && inspectBackup is not null);
        BrowseRightCommand = new AsyncCommand(() => BrowseAsync(right!), () => !IsBusy && right is not null && inspectBackup is not null);
        MergeCommand = new AsyncCommand(() => RunAsync(false), () => CanRun);
        CompareCommand = new AsyncCommand(() => RunAsync(true), () => CanRun);
        // A RelayCommand has no running flag, so it stays usable while an AsyncCommand runs. It
        // cancels only the operation, not the analysis.
        CancelCommand = new RelayCommand(() => operation?.Cancel(), () => IsBusy);
        BookmarksPolicy = InputFieldsPolicy = MarkingsPolicy = NotesPolicy = PlaylistsPolicy = SidePolicies[0];
    }

    /// <summary>
    /// A new list is built on every read, reusing the SidePolicies instances and adding the
    /// newest-note option only for notes.
    /// </summary>
    public IReadOnlyList<PolicyOption> NotePolicies => [.. SidePolicies, new("Neueste Notiz behalten", "chooseNewest")];

    public PolicyOption BookmarksPolicy { get; set; }

    public PolicyOption InputFieldsPolicy { get; set; }

    public PolicyOption MarkingsPolicy { get; set; }

    public PolicyOption NotesPolicy { get; set; }

    public PolicyOption PlaylistsPolicy { get; set; }

    public AsyncCommand ChooseLeftCommand { get; }

    public AsyncCommand ChooseRightCommand { get; }

    public AsyncCommand BrowseLeftCommand { get; }

    public AsyncCommand BrowseRightCommand { get; }

    public AsyncCommand MergeCommand { get; }

    public AsyncCommand CompareCommand { get; }

    public RelayCommand CancelCommand { get; }

    public bool IsBusy
    {
        get => busy;
        // Also raises IsIdle and refreshes the commands, because their guards and CanRun read this
        // value.
        private set { Set(ref busy, value); Changed(nameof(IsIdle)); Refresh(); }
    }

    public bool IsIdle => !IsBusy;

    public bool CanRun => !IsBusy && !IsAnalyzing && ConflictCount.HasValue && left is not null && right is not null;

    public bool IsAnalyzing
    {
        get => analyzing;
        // CanRun depends on this, so the commands are re-queried.
        private set { Set(ref analyzing, value); Refresh(); }
    }

    public int? ConflictCount
    {
        get => conflictCount;
        // CanRun depends on this, so the commands are re-queried.
        private set { Set(ref conflictCount, value); Refresh(); }
    }

    public string ConflictSummary
    {
        get => conflictSummary;
        private set => Set(ref conflictSummary, value);
    }

    public string ConflictBreakdown
    {
        get => conflictBreakdown;
        private set => Set(ref conflictBreakdown, value);
    }

    public AutomaticMergeStats? AutomaticStats
    {
        get => automaticStats;
        private set
        {
            Set(ref automaticStats, value);
            // These four are computed from AutomaticStats, so they must be raised by hand on every
            // assignment.
            foreach (var name in new[] { nameof(HasAutomaticStats), nameof(AutomaticSummary), nameof(AutomaticSourceSummary), nameof(AutomaticRows) })
                Changed(name);
        }
    }

    public bool HasAutomaticStats => AutomaticStats is not null;

    public string AutomaticSummary => AutomaticStats is { } stats ? $"{stats.Total:N0} Datensätze fließen ohne Konflikt in das neue Backup." : "";

    /// <summary>
    /// Each side adds the shared count. Example: LeftOnly 3, Common 10, RightOnly 2 gives "Aus
    /// links: 13 · Aus rechts: 12 · … 10".
    /// </summary>
    public string AutomaticSourceSummary => AutomaticStats is { } stats ? $"Aus links: {stats.LeftOnly + stats.Common:N0} · Aus rechts: {stats.RightOnly + stats.Common:N0} · Davon in beiden vorhanden: {stats.Common:N0} (im Ergebnis einmal gezählt)" : "";

    /// <summary>
    /// Builds five category rows in fixed order, then a "Gesamt" row taken from the overall stats
    /// rather than summed from the rows.
    /// </summary>
    public IReadOnlyList<AutomaticMergeRow> AutomaticRows => AutomaticStats is { } stats
        ? [.. new (string Key, string Label)[] { ("notes", "Notizen"), ("markings", "Markierungen"), ("bookmarks", "Lesezeichen"), ("inputFields", "Eingabefelder"), ("playlists", "Playlist-Einträge") }
            .Select(category =>
            {
                // A category the bridge did not report falls back to a default AutomaticCounts.
                var counts = stats.Categories.GetValueOrDefault(category.Key) ?? new AutomaticCounts();
                return new AutomaticMergeRow(category.Label, counts.LeftOnly, counts.Common, counts.RightOnly);
            }),
            new AutomaticMergeRow("Gesamt", stats.LeftOnly, stats.Common, stats.RightOnly)]
        : [];

    public int Progress
    {
        get => progress;
        private set => Set(ref progress, value);
    }

    public string Status
    {
        get => status;
        private set => Set(ref status, value);
    }

    public string LeftName => left?.Name ?? "Linkes Backup auswählen";
    public string RightName => right?.Name ?? "Rechtes Backup auswählen";
    public string LeftPath => left?.Path ?? "Datei im Format .jwlibrary";
    public string RightPath => right?.Path ?? "Datei im Format .jwlibrary";
    public string LeftMetadata => left is null ? "Zum Beispiel vom Windows-PC" : $"{left.Device}  ·  {left.Date}  ·  Schema {left.Schema}";
    public string RightMetadata => right is null ? "Zum Beispiel vom Smartphone oder Tablet" : $"{right.Device}  ·  {right.Date}  ·  Schema {right.Schema}";

    public string LeftStats
    {
        get => leftStats;
        private set => Set(ref leftStats, value);
    }

    public string RightStats
    {
        get => rightStats;
        private set => Set(ref rightStats, value);
    }

    public string Output
    {
        get => output;
        private set { Set(ref output, value); Changed(nameof(HasOutput)); }
    }

    public bool HasOutput => !string.IsNullOrEmpty(Output);

    /// <summary>
    /// solved is a plain field, so callers raise this name manually after changing it.
    /// </summary>
    public string SolvedText => solved == 0 ? "" : $"{solved} Konflikte entschieden";

    /// <summary>
    /// Needed after any change to the busy, analyzing, conflict-count or selection state, because
    /// the command guards read all of them.
    /// </summary>
    private void Refresh()
    {
        ChooseLeftCommand.Refresh(); ChooseRightCommand.Refresh(); MergeCommand.Refresh(); CompareCommand.Refresh(); CancelCommand.Refresh();
        BrowseLeftCommand.Refresh(); BrowseRightCommand.Refresh();
    }

    private async Task BrowseAsync(BackupInfo backup)
    {
        // Failures of the inspector go to Status instead of escaping the async void command.
        try { if (inspectBackup is not null) await inspectBackup(backup); }
        catch (Exception ex) { Status = "Das Backup konnte nicht durchgesehen werden: " + ex.Message; }
    }

    private async Task ChooseAsync(bool chooseLeft)
    {
        try
        {
            var path = await pickBackup(chooseLeft ? "Linkes Backup auswählen" : "Rechtes Backup auswählen");
            if (path is null) return;
            // If Read throws, the catch reports it, and the previous selection is kept because the
            // assignment below is never reached.
            var info = await Task.Run(() => BackupInfo.Read(path));
            // Only the replaced side's stats are cleared; the analysis's "imported" event fills
            // them again.
            if (chooseLeft) { left = info; LeftStats = ""; } else { right = info; RightStats = ""; }
            // These six properties are computed from left and right, so all of them are raised.
            foreach (var name in new[] { nameof(LeftName), nameof(RightName), nameof(LeftPath), nameof(RightPath), nameof(LeftMetadata), nameof(RightMetadata) }) Changed(name);
            Output = "";
            Progress = 0;
            Status = left is not null && right is not null ? "Beide Backups sind ausgewählt. Bereit zum Vergleichen oder Zusammenführen." : "Wähle jetzt das zweite Backup aus.";
            // Also runs when only one side is chosen; StartAnalysis then resets the summary and
            // stops.
            StartAnalysis();
            Refresh();
        }
        catch (Exception ex) { Status = "Das Backup konnte nicht geöffnet werden. " + ex.Message; }
    }

    private void StartAnalysis()
    {
        // The version is bumped before cancelling, so callbacks that the old run fires during
        // cancellation already count as stale.
        analysisVersion++;
        analysis?.Cancel();
        // Clearing the count disables Merge and Compare until the new analysis finishes.
        ConflictCount = null;
        ConflictBreakdown = "";
        AutomaticStats = null;
        if (left is null || right is null) { IsAnalyzing = false; ConflictSummary = "Wähle zwei Backups für die Konfliktprüfung."; return; }
        IsAnalyzing = true;
        ConflictSummary = "Konflikte werden geprüft …";
        analysis = new CancellationTokenSource();
        // Fire-and-forget; AnalyzeAsync catches its own failures.
        _ = AnalyzeAsync(left.Path, right.Path, analysisVersion, analysis);
    }

    private async Task AnalyzeAsync(string leftPath, string rightPath, int version, CancellationTokenSource cancellation)
    {
        try
        {
            // Analysis never asks for decisions, so the decision callback throws.
            var completed = await client.RunAsync(
                new BridgeRequest { Action = "analyze", Left = leftPath, Right = rightPath },
                message =>
                {
                    // Only "imported" events are used, which fill LeftStats and RightStats.
                    // Progress events are ignored, so the analysis never overwrites Status.
                    if (version == analysisVersion && message.Type == "imported") HandleEvent(message);
                },
                (_, _) => throw new InvalidOperationException("Die Vorprüfung darf keine Entscheidung anfordern."),
                cancellation.Token);
            // A newer analysis may have started during the await.
            if (version != analysisVersion) return;
            AutomaticStats = completed.AutomaticMerge;
            ConflictCount = completed.ConflictCount;
            ConflictSummary = $"{completed.ConflictCount} Konflikte in der Vorprüfung";
            // Lists only categories with a positive count, and unknown keys appear as-is. Example:
            // notes 2, markings 0, foo 1 gives "Notizen: 2 · foo: 1". A null dictionary yields an
            // empty string.
            ConflictBreakdown = string.Join(" · ", (completed.ConflictCounts ?? [])
                .Where(x => x.Value > 0)
                .Select(x => $"{x.Key switch { "notes" => "Notizen", "bookmarks" => "Lesezeichen", "markings" => "Markierungen", "inputFields" => "Eingabefelder", "playlists" => "Playlists", _ => x.Key }}: {x.Value}"));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (version == analysisVersion) ConflictSummary = "Konfliktprüfung fehlgeschlagen: " + ex.Message; }
        finally
        {
            // Only the current run clears the shared state, but every run disposes its own token
            // source.
            if (version == analysisVersion) { analysis = null; IsAnalyzing = false; }
            cancellation.Dispose();
        }
    }

    private async Task RunAsync(bool compare)
    {
        try
        {
            // Compare needs no destination.
            var destination = compare ? null : await pickOutput();
            if (!compare && destination is null) return;
            // Rejects an existing file or either input, compared case-insensitively after
            // full-path normalization. The IOException reaches the generic catch and its message
            // is shown in Status.
            if (destination is not null && (File.Exists(destination) || SamePath(destination, left!.Path) || SamePath(destination, right!.Path)))
                throw new IOException("Wähle einen neuen Dateinamen für das Ergebnis. Vorhandene Backups werden nicht überschrieben.");
            // Busy is set only after validation, so a rejected destination never disables the UI.
            IsBusy = true;
            solved = 0;
            Changed(nameof(SolvedText));
            Output = "";
            Progress = 0;
            using var cancellation = new CancellationTokenSource();
            operation = cancellation;
            // HandleEvent takes the progress and import events, and ResolveAsync answers decision
            // requests. The dictionary carries the selected Value for each category.
            var completed = await client.RunWithEditsAsync(new BridgeRequest
            {
                Action = compare ? "compare" : "merge",
                Left = left!.Path,
                Right = right!.Path,
                Output = destination,
                Policies = new Dictionary<string, string> { ["bookmarks"] = BookmarksPolicy.Value, ["inputFields"] = InputFieldsPolicy.Value, ["markings"] = MarkingsPolicy.Value, ["notes"] = NotesPolicy.Value, ["playlists"] = PlaylistsPolicy.Value }
            }, HandleEvent, ResolveAsync, cancellation.Token);
            // Progress is forced to 100 on completion, whatever the last event reported.
            Progress = 100;
            if (compare)
            {
                // A null Equal counts as different.
                Status = completed.Equal == true ? "Die Backups enthalten dieselben Daten." : "Die Backups enthalten unterschiedliche Daten.";
                // After a compare, review opens only when conflicts were found, with the flag set
                // to true.
                if (completed.Conflicts is { Length: > 0 })
                    await review(completed, true, cancellation.Token);
            }
            else
            {
                // Falls back to the requested destination when the bridge reports no output path.
                Output = completed.Output ?? destination;
                Status = $"Backup erfolgreich zusammengeführt. {completed.Stats?.Summary}";
            }
        }
        catch (OperationCanceledException) { Status = "Vorgang abgebrochen. Die Eingabedateien sind unverändert."; Progress = 0; }
        catch (Exception ex) { Status = "Vorgang fehlgeschlagen: " + ex.Message; Progress = 0; }
        finally { operation = null; IsBusy = false; }
    }

    /// <summary>
    /// GetFullPath resolves relative segments before comparing. It can throw on an invalid path,
    /// which RunAsync's catch reports.
    /// </summary>
    private static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private void HandleEvent(BridgeEvent message)
    {
        // A null Message clears the status text.
        if (message.Type == "progress") { Progress = message.Progress; Status = message.Message ?? ""; }
        if (message.Type == "imported")
        {
            // Any side value other than "leftSide" updates the right stats.
            if (message.Side == "leftSide") LeftStats = message.Stats?.Summary ?? "";
            else RightStats = message.Stats?.Summary ?? "";
        }
    }

    private async Task<ConflictResolution?> ResolveAsync(BridgeEvent message, CancellationToken token)
    {
        Status = "Prüfe die Unterschiede im Diff-Browser. Du kannst links, rechts oder beide Versionen behalten.";
        var result = await review(message, false, token);
        // Adds the number of choices made in this round to the running total.
        solved += result!.Choices.Count;
        Changed(nameof(SolvedText));
        Status = "Entscheidungen übernommen. Die Zusammenführung läuft weiter …";
        return result;
    }

    /// <summary>
    /// Unlike CancelCommand, this stops both the operation and the background analysis.
    /// </summary>
    public void Cancel()
    {
        operation?.Cancel();
        analysis?.Cancel();
    }
}

/// <summary>
/// Text is the stored custom text if there is one, otherwise the current suggestion. The draft
/// follows the suggestion until the user types something different.
/// </summary>
public sealed class NoteTextDraft : ObservableObject
{
    private readonly string original;
    private readonly Func<string> suggestion;
    private string? customText;

    public NoteTextDraft(string original, Func<string>? suggestion = null, params NoteTextDraft[] sources)
    {
        // Line endings are normalized to "\n" so that comparisons with edited text are not thrown
        // off by CRLF.
        this.original = original.Replace("\r\n", "\n");
        // Without a suggestion, the draft suggests its own original text.
        this.suggestion = suggestion ?? (() => this.original);
        foreach (var source in sources)
        {
            // This draft's suggestion may read a source draft. So while it has no custom text,
            // each source Text change is re-raised as a change of this draft's Text and IsEdited.
            source.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Text) && customText is null)
                {
                    Changed(nameof(Text));
                    Changed(nameof(IsEdited));
                }
            };
        }
    }

    public string Text
    {
        get => customText ?? suggestion();
        set
        {
            // Null becomes empty, and CRLF is normalized the same way as the original.
            value = (value ?? "").Replace("\r\n", "\n");
            if (value == Text) return;
            // Typing exactly the suggestion stores null, so the draft follows later suggestion
            // changes again.
            customText = value == suggestion() ? null : value;
            Changed(nameof(Text));
            Changed(nameof(IsEdited));
        }
    }

    /// <summary>
    /// Compared with the original, not the suggestion, so a draft following a suggestion that
    /// differs from the original counts as edited.
    /// </summary>
    public bool IsEdited => Text != original;

    public void UseSuggestion()
    {
        customText = null;
        Changed(nameof(Text));
        Changed(nameof(IsEdited));
    }

    /// <summary>
    /// Null when the text equals the original.
    /// </summary>
    public string? ExportText => IsEdited ? Text : null;
}

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

    /// <summary>
    /// Returns false and raises nothing when the value is equal under the default comparer.
    /// CallerMemberName supplies the property name.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(name);
        return true;
    }
}

public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// Without a predicate the command is always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
    /// <summary>
    /// Execute checks the predicate again, so a stale enabled state cannot run it.
    /// </summary>
    public void Execute(object? parameter) { if (CanExecute(parameter)) execute(); }
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    /// <summary>
    /// While the task runs, CanExecute returns false, which blocks re-entry such as double clicks.
    /// </summary>
    private bool running;
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !running && (canExecute?.Invoke() ?? true);
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        // The flag is set before Refresh so that bound controls disable immediately. The finally
        // block clears it even when the task throws.
        running = true;
        Refresh();
        try { await execute(); }
        finally { running = false; Refresh(); }
    }
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
