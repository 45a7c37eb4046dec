/*
 * Checks the rules under the jobs without the main window. These are the line and field diffs,
 * note text merging and containment, how entries read to the user, window placement and the layout
 * store, and how the engine applies merge policies and bookmark slots. The engine tests call the
 * bridge client directly on archives from TestBackup and query the archive it writes.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Platform;
using SelroVia.Core;
using SelroVia.Desktop;
using SelroVia.Desktop.ViewModels;
using static SelroVia.Tests.TestBackup;

namespace SelroVia.Tests;

/// <summary>The rules the jobs rest on: text and entry reading, window places, the engine's matching.</summary>
public class RuleTests
{
    [Fact]
    public void LineDiffPairsChangedLinesAndFieldDiffTellsMissingFromPresent()
    {
        // Changed lines are paired by position, and the extra right line y is paired with an empty
        // left line.
        Assert.Equal([("a", "a", false), ("b", "x", true), ("", "y", true), ("c", "c", false)],
            ReadableDiff.Lines("a\nb\nc", "a\nx\ny\nc").Select(x => (x.Left, x.Right, x.Changed)));
        var note = ReadableEntry.From(JsonDocument.Parse("""{"model":{"type":"Note","title":"T"}}""").RootElement, "notes");
        var tagged = ReadableEntry.From(JsonDocument.Parse("""{"model":{"type":"Note","title":"T"},"tags":["x"]}""").RootElement, "notes");
        // The title is the same on both sides, but the tags exist only on the second side, so only
        // that field counts as changed.
        Assert.Equal([("Titel", false), ("Tags", true)], ReadableDiff.Fields(note, tagged).Select(x => (x.Label, x.Changed)));
    }

    [Fact]
    public void NoteTextsMergeWithoutRepeatsAndContainmentIsFound()
    {
        // Right lines already in the left text are not repeated.
        Assert.Equal("Eins\nZwei", NoteTextMerger.Merge("Eins\nZwei", "Zwei"));
        // When the right text contains all of the left, the right text is the result as it stands.
        Assert.Equal("Zwei\nEins\nDrei", NoteTextMerger.Merge("Eins", "Zwei\nEins\nDrei"));
        // The shared line Zwei appears once, and the new line follows after a blank line.
        Assert.Equal("Eins\nZwei\n\nDrei", NoteTextMerger.Merge("Eins\nZwei", "Zwei\nDrei"));
        // Paragraph markup is removed before the texts are compared and joined.
        Assert.Equal("Absatz\n\nNeu", NoteTextMerger.Merge("<p>Absatz</p>", "Absatz\n\nNeu"));
        // A trailing CRLF does not make two texts differ.
        Assert.Equal(NoteTextRelation.Equal, NoteContainment.Compare("Text\r\n", "Text"));
        Assert.Equal(NoteTextRelation.LeftContainsRight, NoteContainment.Compare("Ein Text mehr", "Text"));
        Assert.Equal(NoteTextRelation.RightContainsLeft, NoteContainment.Compare("Text", "Ein Text"));
        // Two empty texts give None, not Equal.
        Assert.Equal(NoteTextRelation.None, NoteContainment.Compare("", ""));
    }

    [Fact]
    public void EntriesReadAsTheUserSeesThem()
    {
        // A default JsonElement reads as the side where the entry is missing.
        var missing = ReadableEntry.From(default, "bookmarks");
        Assert.Equal(("Hier nicht vorhanden", "Lesezeichen", false), (missing.Title, missing.Kind, missing.Exists));
        var bookmark = ReadableEntry.From(JsonDocument.Parse("""{"model":{"type":"Bookmark","title":"B","slot":0},"related":{"location":{"bookNumber":19,"chapterNumber":23}}}""").RootElement, "bookmarks");
        // Slot 0 is shown as place 1, and the context comes from book 19, chapter 23.
        Assert.Equal(("1", "Psalm 23"), (bookmark.Fields["Lesezeichenplatz"], bookmark.Context));
        var marking = ReadableEntry.From(JsonDocument.Parse("""{"model":{"type":"UserMarkBlockRange","userMark":{"colorIndex":1},"blockRanges":[{"identifier":3,"startToken":0,"endToken":4}]}}""").RootElement, "markings");
        // Color index 1 maps to the yellow hex value, and tokens 0 to 4 read as words 1 to 5.
        Assert.Equal(("Markierung", "#F6E66A", "Markierung: Gelb\nAbsatz / Vers 3: Wörter 1–5"), (marking.Kind, marking.Color, marking.Body));
    }

    [Fact]
    public void WindowPlacesFitTheScreensAndBadFilesAreIgnored()
    {
        // A single primary screen whose working area, 1920 by 1040, is 40 pixels shorter than its
        // bounds.
        var screen = new Screen(1, new PixelRect(0, 0, 1920, 1080), new PixelRect(0, 0, 1920, 1040), true);
        var offScreen = WindowLayoutService.FitToScreens(new WindowLayout { X = 5000, Y = 5000, Width = 800, Height = 600 }, [screen], 400, 300);
        // A window placed off every screen is centered in the working area: (1920 − 800) / 2 = 560
        // and (1040 − 600) / 2 = 220.
        Assert.Equal((560, 220), (offScreen.X, offScreen.Y));
        var tooLarge = WindowLayoutService.FitToScreens(new WindowLayout { X = 100, Y = 100, Width = 3000, Height = 2000, FrameHeight = 40 }, [screen], 900, 720);
        // An oversized window is cut to the working width of 1920 and to the working height minus
        // its 40-pixel frame, 1040 − 40 = 1000, and moved to the origin.
        Assert.Equal((1920d, 1000d, 0, 0), (tooLarge.Width, tooLarge.Height, tooLarge.X, tooLarge.Y));

        var file = Path.Combine(Folder(), "window-layout.json");
        File.WriteAllText(file, "{ kaputt");
        // A layout file that cannot be parsed gives no layout rather than throwing.
        Assert.Null(new WindowLayoutStore(file).Get("main"));
        File.WriteAllText(file, """{"main":{"x":1,"y":1,"width":0,"height":600}}""");
        // An entry with zero width is rejected as well.
        Assert.Null(new WindowLayoutStore(file).Get("main"));
    }

    /// <summary>
    /// Runs a merge through the bridge; progress events are ignored, and each review batch is
    /// answered with the choices that resolve returns.
    /// </summary>
    private static async Task<BridgeEvent> Merge(string left, string right, string output, Dictionary<string, string> policies, Func<BridgeEvent, Dictionary<string, string>> resolve)
        => await Client().RunAsync(new BridgeRequest { Action = "merge", Left = left, Right = right, Output = output, Policies = policies }, _ => { }, (batch, _) => Task.FromResult(resolve(batch)), CancellationToken.None);

    [Fact]
    public async Task PoliciesDecideBeforeReviewAndKeepBothGoesToReviewWhereItIsImpossible()
    {
        var (left, right, output) = Backups();
        var policies = new Dictionary<string, string> { ["notes"] = "chooseNewest", ["markings"] = "chooseRight", ["bookmarks"] = "chooseBoth", ["inputFields"] = "chooseBoth", ["playlists"] = "chooseLeft" };
        BridgeEvent? reviewed = null;
        // Every conflict that still reaches review is answered with leftSide.
        var result = await Merge(left, right, output, policies, batch => { reviewed = batch; return batch.Conflicts!.ToDictionary(x => x.Key!, _ => "leftSide"); });
        // Only the input field reaches review, because keeping both is impossible there; the
        // policies decide the other four categories.
        var conflict = Assert.Single(reviewed!.Conflicts!);
        Assert.Equal(("inputFields", false), (conflict.Category, conflict.CanKeepBoth));
        Assert.Equal(output, result.Output);
        // chooseNewest takes the right note, whose LastModified is later.
        Assert.Equal([["Gott liebte die Welt.\nDamit jeder lebt."]], Query(output, "SELECT Content FROM Note WHERE Guid = 'note-conflict'"));
        Assert.Equal([["4"]], Query(output, "SELECT ColorIndex FROM UserMark WHERE UserMarkGuid = 'mark-conflict'"));
        Assert.Equal([["0"], ["1"]], Query(output, "SELECT Slot FROM Bookmark WHERE PublicationLocationId = 3 ORDER BY Slot"));
        // The reviewed input field got leftSide.
        Assert.Equal([["Antwort links"]], Query(output, "SELECT Value FROM InputField"));
        // A second merge into the now existing output file must fail with IOException.
        var error = await Assert.ThrowsAsync<IOException>(() => Merge(left, right, output, policies, _ => []));
        Assert.StartsWith("Die Zieldatei existiert bereits.", error.Message);
    }

    [Fact]
    public async Task BookmarksKeepBothOnlyWhileAPublicationHasFreeSlots()
    {
        var folder = Folder();
        const string places = "INSERT INTO Location VALUES (1, 43, 3, NULL, NULL, 0, 'nwtsty', 2, 0, 'Johannes 3');";
        // Builds bookmarks for slots first to 8 in one publication, with BookmarkId slot + 1; the
        // left side fills slots 0 to 8 and the right side slots 7 and 8, so those two slots
        // conflict.
        string Bookmarks(string side, int first) => places + string.Concat(Enumerable.Range(first, 9 - first).Select(slot => $"INSERT INTO Bookmark VALUES ({slot + 1}, 1, 1, {slot}, '{side} {slot}', NULL, 0, NULL);"));
        var left = Write(Path.Combine(folder, "l.jwlibrary"), Bookmarks("Links", 0));
        var right = Write(Path.Combine(folder, "r.jwlibrary"), Bookmarks("Rechts", 7));
        var output = Path.Combine(folder, "o.jwlibrary");
        await Merge(left, right, output, [], batch =>
        {
            var review = new DiffBrowserViewModel(batch.Conflicts!, false);
            // The left side fills every slot but 9, so each conflict can keep both only once, and
            // only in slot 9.
            Assert.Equal([1, 1], review.Items.Select(x => x.Message.KeepBothCapacity));
            Assert.Equal([9], review.Items[0].Message.KeepBothProposal!.FreeSlots);
            // Keeping both on the first conflict uses slot 9 and moves the selection on, so the
            // second conflict can no longer keep both.
            review.ChooseBothCommand.Execute(null);
            Assert.Same(review.Items[1], review.Selected);
            Assert.False(review.ChooseBothCommand.CanExecute(null));
            Assert.StartsWith("Die freien Lesezeichenplätze sind durch andere Entscheidungen", review.KeepBothHint);
            review.ChooseRightCommand.Execute(null);
            return review.Choices;
        });
        // Slot 7 keeps the left bookmark and its right copy moves to slot 9, while slot 8 takes
        // the right side.
        Assert.Equal([["7", "Links 7"], ["8", "Rechts 8"], ["9", "Rechts 7"]], Query(output, "SELECT Slot, Title FROM Bookmark WHERE Slot >= 7 ORDER BY Slot"));
    }

    [Fact]
    public async Task TheEngineRefusesABackupOfAnotherSchema()
    {
        var folder = Folder();
        var left = Write(Path.Combine(folder, "l.jwlibrary"), "", schema: 15);
        // The review delegate throws if it is ever called, so the schema must be refused before
        // any review.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Client().RunAsync(new BridgeRequest { Action = "analyze", Left = left, Right = left }, _ => { }, (_, _) => throw new InvalidOperationException(), CancellationToken.None));
        Assert.Contains("Schema 15", error.Message);
    }
}
