/*
 * Builds a read-only view of one backup. LoadAsync asks the bridge client to "inspect" the backup
 * path, turns the slash-separated archive paths into a folder tree, fills the table list and picks
 * a default file and table. Picking a table starts LoadPageAsync, which fetches one page of rows
 * at a time and drives the previous and next commands. Two cancellation sources are shared:
 * lifetime ends all work when Cancel is called, and pageRequest marks the one current page fetch
 * so that older replies are dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelroVia.Core;

namespace SelroVia.Desktop.ViewModels;

public sealed class BackupBrowserViewModel : ObservableObject
{
    private readonly BridgeClient client;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Holds the source of the page fetch in flight. A reply is applied only while its own source
    /// is still stored here, and the field is reset to null when that fetch ends.
    /// </summary>
    private CancellationTokenSource? pageRequest;
    private ArchiveNode? selectedFile;
    private InspectionTable? selectedTable;
    private InspectionRecord[] rows = Array.Empty<InspectionRecord>();
    private bool loading;
    private bool pageLoading;
    private int offset;
    /// <summary>
    /// Starts at 50 and is replaced by the page size that each table reply reports, so paging steps
    /// follow the bridge's value.
    /// </summary>
    private int pageSize = 50;
    private string status = "Backup wird gelesen …";

    public ObservableCollection<ArchiveNode> Files { get; } = new();
    public ObservableCollection<InspectionTable> Tables { get; } = new();
    public BackupBrowserViewModel(BackupInfo backup, BridgeClient client)
    {
        Backup = backup;
        this.client = client;
        // Previous clamps at 0, so offset 30 with pageSize 50 loads from 0. Next is enabled only
        // while another page exists: with Count 120 and pageSize 50, offsets 0 and 50 allow it,
        // but offset 100 does not, because 150 is not below 120.
        PreviousCommand = new AsyncCommand(() => LoadPageAsync(Math.Max(0, offset - pageSize)), () => !PageLoading && offset > 0);
        NextCommand = new AsyncCommand(() => LoadPageAsync(offset + pageSize), () => !PageLoading && SelectedTable is not null && offset + pageSize < SelectedTable.Count);
    }
    public BackupInfo Backup { get; }
    public string Heading => Backup.Name;
    public string Metadata => Backup.Device + " · " + Backup.Date + " · Schema " + Backup.Schema;
    public ArchiveNode? SelectedFile
    {
        get => selectedFile;
        set
        {
            // Set reports whether the value changed, and the derived file properties are raised
            // only in that case.
            if (!Set(ref selectedFile, value)) return;
            Changed(nameof(FilePath));
            Changed(nameof(FileDescription));
            Changed(nameof(FileSize));
            Changed(nameof(FileText));
        }
    }
    public string FilePath => SelectedFile?.File?.Path ?? SelectedFile?.Name ?? "Datei auswählen";
    public string FileDescription => SelectedFile?.File?.Description ?? "Ordner im Backup-Archiv. Wähle eine enthaltene Datei.";
    public string FileSize => SelectedFile?.File?.SizeLabel ?? "";
    public string FileText => SelectedFile?.File?.Text is { Length: > 0 } text
        ? text
        : "Für diese Datei gibt es keine Textvorschau. Die Inhalte der SQLite-Datei findest du im Reiter »Datenbank«.";
    public InspectionTable? SelectedTable
    {
        get => selectedTable;
        set
        {
            if (!Set(ref selectedTable, value)) return;
            Changed(nameof(Columns));
            // Clearing the rows makes PageSummary show its loading text. The fetch is not awaited,
            // and LoadPageAsync reports its own errors through Status.
            Rows = Array.Empty<InspectionRecord>();
            _ = LoadPageAsync(0);
        }
    }
    public IEnumerable<InspectionColumn> Columns => SelectedTable?.Columns ?? Array.Empty<InspectionColumn>();
    public InspectionRecord[] Rows { get => rows; private set => Set(ref rows, value); }
    public bool Loading { get => loading; private set => Set(ref loading, value); }
    public bool PageLoading
    {
        get => pageLoading;
        // Both commands' can-execute checks depend on PageLoading, so each change re-evaluates
        // them.
        private set { Set(ref pageLoading, value); RefreshPages(); }
    }
    public string Status { get => status; private set => Set(ref status, value); }
    /// <summary>
    /// Offsets are zero-based, so offset 50 with 50 rows reads as entries 51–100.
    /// </summary>
    public string PageSummary => SelectedTable is null ? "Tabelle auswählen" : SelectedTable.Count == 0 ? "Keine Einträge" : Rows.Length == 0 ? "Einträge werden geladen …" : $"Einträge {offset + 1:N0}–{offset + Rows.Length:N0} von {SelectedTable.Count:N0}";
    public AsyncCommand PreviousCommand { get; }
    public AsyncCommand NextCommand { get; }

    public async Task LoadAsync()
    {
        Loading = true;
        try
        {
            var reply = await RunAsync(new BridgeRequest { Action = "inspect", Left = Backup.Path }, lifetime.Token);
            // A cancel that arrives after the reply still discards that reply.
            if (lifetime.IsCancellationRequested) return;
            var inspection = reply.Inspection ?? throw new InvalidDataException("Die Backup-Struktur fehlt in der Antwort.");
            Files.Clear(); Tables.Clear();
            ArchiveNode? manifest = null;
            foreach (var file in inspection.Files)
            {
                // Each path segment is looked up among the current level's children and created if
                // missing, so "a/b.txt" and "a/c.txt" share one "a" node.
                var children = Files; ArchiveNode? node = null;
                foreach (var part in file.Path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    node = children.FirstOrDefault(x => x.Name == part);
                    if (node is null) { node = new ArchiveNode(part); children.Add(node); }
                    children = node.Children;
                }
                // A path made only of slashes gives no segments and leaves node null, so that
                // entry is skipped. A root-level manifest.json becomes the first selection.
                if (node is not null) { node.File = file; if (file.Path == "manifest.json") manifest = node; }
            }
            foreach (var table in inspection.Tables) Tables.Add(table);
            SelectedFile = manifest ?? Files.FirstOrDefault();
            // Assigning SelectedTable starts the first page fetch through its setter.
            SelectedTable = Tables.FirstOrDefault(x => x.Name == "Note") ?? Tables.FirstOrDefault();
            Status = $"{inspection.Files.Length} Archiveinträge · {Tables.Count} Datenbanktabellen · Nur Ansicht";
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Status = "Das Backup konnte nicht durchgesehen werden: " + error.Message; }
        finally { Loading = false; }
    }
    private async Task LoadPageAsync(int nextOffset)
    {
        // The previous fetch is cancelled even when no table is selected, so only the latest
        // request stays live.
        pageRequest?.Cancel();
        var table = SelectedTable;
        if (table is null) return;
        // Linking to lifetime lets Cancel stop this fetch too. The source is disposed when the
        // method returns.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        pageRequest = request; offset = nextOffset; Rows = Array.Empty<InspectionRecord>(); PageLoading = true; Changed(nameof(PageSummary));
        try
        {
            var reply = await RunAsync(new BridgeRequest { Action = "inspectTable", Left = Backup.Path, Table = table.Name, Offset = nextOffset }, request.Token);
            // A newer request may have replaced pageRequest. In that case this reply belongs to an
            // outdated table or offset and is dropped.
            if (request.IsCancellationRequested || pageRequest != request) return;
            var page = reply.TableData ?? throw new InvalidDataException("Die Tabellendaten fehlen in der Antwort.");
            pageSize = page.PageSize;
            Rows = page.Rows.Select(x => new InspectionRecord(x)).ToArray();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (pageRequest == request) Status = "Tabelle konnte nicht gelesen werden: " + error.Message; }
        finally { if (pageRequest == request) { pageRequest = null; PageLoading = false; Changed(nameof(PageSummary)); } }
    }
    /// <summary>
    /// Progress events are ignored, and the decision callback throws InvalidOperationException,
    /// since browsing expects no decision.
    /// </summary>
    private Task<BridgeEvent> RunAsync(BridgeRequest request, CancellationToken token)
        => client.RunAsync(request, _ => { }, (_, _) => throw new InvalidOperationException("Beim Durchsehen ist keine Entscheidung erforderlich."), token);
    private void RefreshPages() { PreviousCommand.Refresh(); NextCommand.Refresh(); }
    /// <summary>
    /// Stops the inspection and any page fetch. Lifetime is not recreated, so later loads on this
    /// instance discard their replies.
    /// </summary>
    public void Cancel() { lifetime.Cancel(); pageRequest?.Cancel(); }
}
