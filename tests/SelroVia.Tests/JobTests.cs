/*
 * Drives MainViewModel the way the main window does. Each test builds it with three delegates: one
 * answers the backup picker, one answers the output picker, and one answers the conflict review.
 * The test then runs a command and polls with Until until the view model's status or flags settle.
 * Results are checked through the strings the model shows and through SQL queries over the archive
 * the engine wrote. Chosen selects the left and then the right backup, and every job test after
 * the first two starts from it.
 */
using SelroVia.Core;
using SelroVia.Desktop.ViewModels;
using static SelroVia.Tests.TestBackup;

namespace SelroVia.Tests;

/// <summary>The jobs as the main window runs them through MainViewModel and the engine.</summary>
public class JobTests
{
    /// <summary>
    /// Returns a model with both sides chosen; when no review delegate is given, every review is
    /// answered with an empty ConflictResolution.
    /// </summary>
    private static async Task<MainViewModel> Chosen(string left, string right, string? output = null, Func<BridgeEvent, bool, CancellationToken, Task<ConflictResolution?>>? review = null)
    {
        // The picker delegate ignores its argument and dequeues, so the first picker call gets the
        // left path and the second gets the right; choosing in another order would swap the sides.
        var picks = new Queue<string>([left, right]);
        var model = new MainViewModel(_ => Task.FromResult<string?>(picks.Dequeue()), () => Task.FromResult(output), review ?? ((_, _, _) => Task.FromResult<ConflictResolution?>(new())));
        model.ChooseLeftCommand.Execute(null);
        // Waits until the left card has left its prompt text before choosing the right side, so
        // the two picks run one after the other.
        await Until(() => model.LeftName != "Linkes Backup auswählen");
        model.ChooseRightCommand.Execute(null);
        // Returns once the pre-check either enabled the run or reported failure, so a test can
        // still assert on a failed check; Until gives up with TimeoutException after about a
        // minute.
        await Until(() => model.CanRun || model.ConflictSummary.StartsWith("Konfliktprüfung fehlgeschlagen"));
        return model;
    }

    [Fact]
    public async Task ChoosingABackupFillsItsCard()
    {
        var path = Write(Path.Combine(Folder(), "links.jwlibrary"), TestBackup.Left);
        var model = new MainViewModel(_ => Task.FromResult<string?>(path), () => Task.FromResult<string?>(null), (_, _, _) => Task.FromResult<ConflictResolution?>(null));
        model.ChooseLeftCommand.Execute(null);
        // The card name is the archive's file name, not its full path.
        await Until(() => model.LeftName == "links.jwlibrary");
        Assert.Equal(path, model.LeftPath);
        // The metadata line starts with the manifest's device name and ends with its schema
        // version, joined by the spaced dot separator.
        Assert.StartsWith("Testgerät  ·  ", model.LeftMetadata);
        Assert.EndsWith("  ·  Schema 16", model.LeftMetadata);
        Assert.Equal("Wähle jetzt das zweite Backup aus.", model.Status);
    }

    [Fact]
    public async Task ABackupWithoutManifestOrWithAnotherSchemaIsRefused()
    {
        var folder = Folder();
        // One archive lacks manifest.json and one declares schema 15; both choices must be refused
        // and leave the card at its prompt.
        foreach (var path in new[] { Write(Path.Combine(folder, "a.jwlibrary"), "", manifest: false), Write(Path.Combine(folder, "b.jwlibrary"), "", schema: 15) })
        {
            var model = new MainViewModel(_ => Task.FromResult<string?>(path), () => Task.FromResult<string?>(null), (_, _, _) => Task.FromResult<ConflictResolution?>(null));
            model.ChooseLeftCommand.Execute(null);
            await Until(() => model.Status.StartsWith("Das Backup konnte nicht geöffnet werden. "));
            Assert.Equal("Linkes Backup auswählen", model.LeftName);
        }
        // BackupInfo.Read itself throws InvalidDataException naming the schema it found.
        Assert.Contains("Schema 15", Assert.Throws<InvalidDataException>(() => BackupInfo.Read(Path.Combine(folder, "b.jwlibrary"))).Message);
    }

    [Fact]
    public async Task ThePreCheckCountsConflictsAndWhatMergesWithoutOne()
    {
        var (left, right, _) = Backups();
        var model = await Chosen(left, right);
        // One conflict per category from the fixtures: the note text, the marking color (2 against
        // 4), the bookmark title in slot 1, the input field value and the playlist item's trim and
        // end action.
        Assert.Equal("5 Konflikte in der Vorprüfung", model.ConflictSummary);
        Assert.Equal("Notizen: 1 · Markierungen: 1 · Lesezeichen: 1 · Eingabefelder: 1 · Playlists: 1", model.ConflictBreakdown);
        // The left notes are note-common, note-conflict and note-left, which gives 3.
        Assert.Equal("3 Notizen · 2 Markierungen · 2 Lesezeichen · 1 Eingabefelder · 1 Playlists", model.LeftStats);
        var notes = model.AutomaticRows[0];
        // For notes, note-left is left only, note-common is common and note-right is right only;
        // note-conflict is counted among the conflicts, not in these columns.
        Assert.Equal(("Notizen", 1, 1, 1), (notes.Label, notes.LeftOnly, notes.Common, notes.RightOnly));
        // The total row takes the last place; its 4 common entries match the shared note, marking,
        // bookmark and playlist item of TestBackup.Common.
        Assert.Equal(("Gesamt", 1, 4, 1), (model.AutomaticRows[^1].Label, model.AutomaticRows[^1].LeftOnly, model.AutomaticRows[^1].Common, model.AutomaticRows[^1].RightOnly));
        Assert.True(model.HasAutomaticStats);
    }

    [Fact]
    public async Task CompareShowsEveryDifferenceReadOnlyAndFindsACopyEqual()
    {
        var (left, right, _) = Backups();
        BridgeEvent? shown = null;
        // Compare must open the review read only; the delegate keeps the event so its conflicts
        // can be browsed afterwards.
        var model = await Chosen(left, right, review: (message, readOnly, _) => { Assert.True(readOnly); shown = message; return Task.FromResult<ConflictResolution?>(new()); });
        model.CompareCommand.Execute(null);
        await Until(() => !model.IsBusy && shown != null);
        Assert.Equal("Die Backups enthalten unterschiedliche Daten.", model.Status);
        var browser = new DiffBrowserViewModel(shown!.Conflicts!, true);
        // Compare lists the note conflict and both one-sided notes, in that order.
        Assert.Equal(["Liebe", "Nur links", "Nur rechts"], browser.Items.Where(x => x.Message.Category == "notes").Select(x => x.Title));
        // The 7 items are the 5 conflicts plus the two one-sided notes; the shared rows do not
        // appear.
        Assert.Equal(7, browser.Items.Count);

        // A byte copy of the left archive must compare as holding the same data.
        var copy = Path.Combine(Path.GetDirectoryName(left)!, "kopie.jwlibrary");
        File.Copy(left, copy);
        model = await Chosen(left, copy);
        model.CompareCommand.Execute(null);
        await Until(() => model.Status.StartsWith("Die Backups enthalten"));
        Assert.Equal("Die Backups enthalten dieselben Daten.", model.Status);
    }

    [Fact]
    public async Task MergeReviewsEachConflictAndSavesTheDecisions()
    {
        var (left, right, output) = Backups();
        // The review delegate works a DiffBrowserViewModel the way the dialog would and returns
        // its Resolution.
        var model = await Chosen(left, right, output, (message, readOnly, _) =>
        {
            var review = new DiffBrowserViewModel(message.Conflicts!, readOnly);
            // Nothing can be confirmed until every conflict has a decision.
            Assert.False(review.CanConfirm);
            // Edits the merged text of the first selected item, the note conflict, before its
            // decision; the stored note later holds this text.
            review.Selected!.MergedEditor.Text = "Mein eigener Text";
            // Each choose command decides the selected item and moves on to the next, so these
            // five calls cover the five conflicts in list order.
            review.ChooseBothCommand.Execute(null); // note
            review.ChooseBothCommand.Execute(null); // marking
            review.ChooseBothCommand.Execute(null); // bookmark
            review.ChooseRightCommand.Execute(null); // input field
            review.ChooseLeftCommand.Execute(null); // playlist item
            Assert.True(review.CanConfirm);
            // Goes back to the marking to check that its proposal rows are headed with its
            // location's title.
            review.Selected = review.Items.Single(x => x.Kind == "Markierung");
            Assert.All(review.ProposalRows, row => Assert.True(row.ShowHeading && row.Heading == "Johannes 3"));
            return Task.FromResult<ConflictResolution?>(review.Resolution);
        });
        model.MergeCommand.Execute(null);
        await Until(() => !model.IsBusy);
        // After keeping both, there are 4 notes (common, conflict, left, right), 3 markings
        // (common plus both colors) and 3 bookmarks (common plus both in publication 3).
        Assert.StartsWith("Backup erfolgreich zusammengeführt. 4 Notizen · 3 Markierungen · 3 Lesezeichen", model.Status);
        Assert.Equal(output, model.Output);
        Assert.Equal(16, BackupInfo.Read(output).Schema);
        Assert.Equal([["note-common", "Jehova ist mein Hirte."], ["note-conflict", "Mein eigener Text"], ["note-left", "Links"], ["note-right", "Rechts"]], Query(output, "SELECT Guid, Content FROM Note ORDER BY Guid"));
        // The right-only note keeps its tag through its TagMap row.
        Assert.Equal([["Studium"]], Query(output, "SELECT Name FROM Tag JOIN TagMap USING (TagId) JOIN Note USING (NoteId) WHERE Guid = 'note-right'"));
        // Keeping both markings leaves color 2 with the original guid and stores color 4 under a
        // new one.
        Assert.Equal([["2", "mark-conflict"], ["4", "new"]], Query(output, "SELECT ColorIndex, CASE WHEN UserMarkGuid LIKE 'mark-%' THEN UserMarkGuid ELSE 'new' END FROM UserMark WHERE LocationId = 3 ORDER BY ColorIndex"));
        // The left bookmark stays in slot 1, and the right one goes to the free slot 0 of the same
        // publication.
        Assert.Equal([["0", "Johannes 3,16"], ["1", "Johannes 3"]], Query(output, "SELECT Slot, Title FROM Bookmark WHERE PublicationLocationId = 3 ORDER BY Slot"));
        Assert.Equal([["Antwort rechts"]], Query(output, "SELECT Value FROM InputField"));
        // Choosing left for the playlist item keeps its end action 0 rather than the right side's
        // 1.
        Assert.Equal([["Lied 1", "0"], ["Lied 2", "0"]], Query(output, "SELECT Label, EndAction FROM PlaylistItem ORDER BY Label"));
    }

    [Fact]
    public async Task CancellingARunningMergeWritesNothing()
    {
        var (left, right, output) = Backups();
        var reviewing = false;
        // The review waits on the token forever, so the merge can only end when CancelCommand
        // cancels it.
        var model = await Chosen(left, right, output, async (_, _, token) => { reviewing = true; await Task.Delay(Timeout.Infinite, token); return null; });
        model.MergeCommand.Execute(null);
        await Until(() => reviewing);
        Assert.True(model.CancelCommand.CanExecute(null));
        model.CancelCommand.Execute(null);
        await Until(() => !model.IsBusy);
        Assert.Equal("Vorgang abgebrochen. Die Eingabedateien sind unverändert.", model.Status);
        // A cancelled merge leaves no output file behind.
        Assert.False(File.Exists(output));
    }

    [Fact]
    public async Task AnOutputThatExistsOrIsAnInputIsRefused()
    {
        var (left, right, _) = Backups();
        // Both inputs exist, so using either of them as the output must be refused with the same
        // message.
        foreach (var output in new[] { left, right })
        {
            var model = await Chosen(left, right, output);
            model.MergeCommand.Execute(null);
            await Until(() => model.Status.StartsWith("Vorgang fehlgeschlagen"));
            Assert.Equal("Vorgang fehlgeschlagen: Wähle einen neuen Dateinamen für das Ergebnis. Vorhandene Backups werden nicht überschrieben.", model.Status);
        }
    }

    [Fact]
    public async Task TheBackupBrowserShowsFilesTablesAndPagesOfRows()
    {
        // Adds 120 Location rows with ids 10 to 129; with the fixture's two locations the table
        // holds 122 rows.
        var rows = string.Concat(Enumerable.Range(10, 120).Select(i => $"INSERT INTO Location VALUES ({i}, NULL, NULL, {i}, NULL, 0, 'w', 2, 0, 'Artikel {i}');"));
        var path = Write(Path.Combine(Folder(), "gross.jwlibrary"), TestBackup.Left + rows);
        var model = new BackupBrowserViewModel(BackupInfo.Read(path), Client());
        await model.LoadAsync();
        Assert.Equal("manifest.json", model.FilePath);
        Assert.Contains("\"schemaVersion\":16", model.FileText);
        Assert.Equal(["manifest.json", "userData.db"], model.Files.Select(x => x.Name));
        Assert.Equal("Note", model.SelectedTable!.Name);
        Assert.Contains(model.Columns, x => x.Name == "LocationId" && x.ReferenceLabel == "→ Location.LocationId");
        model.SelectedTable = model.Tables.Single(x => x.Name == "Location");
        await Until(() => !model.PageLoading && model.Rows.Length > 0);
        // Pages hold 50 rows.
        Assert.Equal("Einträge 1–50 von 122", model.PageSummary);
        model.NextCommand.Execute(null);
        await Until(() => model.PageSummary == "Einträge 51–100 von 122");
        // The rows run in id order 1, 3, 10, 11 and so on, so from the third row on, the id is the
        // position plus 7; row 51, the first on page two, has id 58.
        Assert.Equal("58", model.Rows[0].Values[0]);
        model.PreviousCommand.Execute(null);
        await Until(() => model.PageSummary == "Einträge 1–50 von 122");
    }
}
