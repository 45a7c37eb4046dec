/*
 * Writes small backup archives for the tests. Each archive is a zip holding manifest.json and a
 * SQLite userData.db, built from one fixed schema plus per-test SQL. Left and Right share the
 * Common rows and then differ by one entry in every category. The assembly attribute and
 * BuildAvaloniaApp start a headless Avalonia app for the view models. The remaining helpers create
 * temp folders, locate the bridge executable, read rows back out of an archive and poll
 * conditions.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Microsoft.Data.Sqlite;
using SelroVia.Core;

[assembly: AvaloniaTestApplication(typeof(SelroVia.Tests.TestBackup))]

namespace SelroVia.Tests;

/// <summary>Writes small .jwlibrary backups in the format's own tables for the tests.</summary>
public static class TestBackup
{
    /// <summary>
    /// The headless app named by the assembly attribute above, so the view models can run without a
    /// window.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<SelroVia.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// The Bookmark constraint UNIQUE(PublicationLocationId, Slot) is what limits keeping both
    /// bookmarks to free slots, and InputField is keyed by location and text tag; every archive
    /// also gets one LastModified row.
    /// </summary>
    private const string Schema = """
        CREATE TABLE Location(LocationId INTEGER PRIMARY KEY, BookNumber INTEGER, ChapterNumber INTEGER, DocumentId INTEGER, Track INTEGER, IssueTagNumber INTEGER, KeySymbol TEXT, MepsLanguage INTEGER, Type INTEGER NOT NULL, Title TEXT);
        CREATE TABLE Tag(TagId INTEGER PRIMARY KEY, Type INTEGER NOT NULL, Name TEXT NOT NULL);
        CREATE TABLE PlaylistItem(PlaylistItemId INTEGER PRIMARY KEY, Label TEXT NOT NULL, StartTrimOffsetTicks INTEGER, EndTrimOffsetTicks INTEGER, Accuracy INTEGER NOT NULL, EndAction INTEGER NOT NULL, ThumbnailFilePath TEXT);
        CREATE TABLE UserMark(UserMarkId INTEGER PRIMARY KEY, ColorIndex INTEGER NOT NULL, LocationId INTEGER NOT NULL REFERENCES Location(LocationId), StyleIndex INTEGER NOT NULL, UserMarkGuid TEXT NOT NULL UNIQUE, Version INTEGER NOT NULL);
        CREATE TABLE BlockRange(BlockRangeId INTEGER PRIMARY KEY, BlockType INTEGER NOT NULL, Identifier INTEGER NOT NULL, StartToken INTEGER, EndToken INTEGER, UserMarkId INTEGER NOT NULL REFERENCES UserMark(UserMarkId));
        CREATE TABLE Note(NoteId INTEGER PRIMARY KEY, Guid TEXT NOT NULL UNIQUE, UserMarkId INTEGER REFERENCES UserMark(UserMarkId), LocationId INTEGER REFERENCES Location(LocationId), Title TEXT, Content TEXT, LastModified TEXT NOT NULL, Created TEXT NOT NULL, BlockType INTEGER NOT NULL, BlockIdentifier INTEGER);
        CREATE TABLE TagMap(TagMapId INTEGER PRIMARY KEY, PlaylistItemId INTEGER REFERENCES PlaylistItem(PlaylistItemId), LocationId INTEGER REFERENCES Location(LocationId), NoteId INTEGER REFERENCES Note(NoteId), TagId INTEGER NOT NULL REFERENCES Tag(TagId), Position INTEGER NOT NULL);
        CREATE TABLE Bookmark(BookmarkId INTEGER PRIMARY KEY, LocationId INTEGER NOT NULL REFERENCES Location(LocationId), PublicationLocationId INTEGER NOT NULL REFERENCES Location(LocationId), Slot INTEGER NOT NULL, Title TEXT NOT NULL, Snippet TEXT, BlockType INTEGER NOT NULL, BlockIdentifier INTEGER, UNIQUE(PublicationLocationId, Slot));
        CREATE TABLE InputField(LocationId INTEGER NOT NULL REFERENCES Location(LocationId), TextTag TEXT NOT NULL, Value TEXT NOT NULL, PRIMARY KEY(LocationId, TextTag));
        CREATE TABLE LastModified(LastModified TEXT NOT NULL);
        INSERT INTO LastModified VALUES ('2026-12-01T10:00:00Z');
        """;

    /// <summary>Rows both sides share: a note, a marking, a bookmark and a playlist item.</summary>
    public const string Common = """
        INSERT INTO Location VALUES (1, 19, 23, NULL, NULL, 0, 'nwtsty', 2, 0, 'Psalm 23');
        INSERT INTO Location VALUES (3, 43, 3, NULL, NULL, 0, 'nwtsty', 2, 0, 'Johannes 3');
        INSERT INTO Tag VALUES (1, 1, 'Studium'), (2, 2, 'Lieder');
        INSERT INTO UserMark VALUES (1, 1, 1, 0, 'mark-common', 1);
        INSERT INTO BlockRange VALUES (1, 2, 1, 0, 4, 1);
        INSERT INTO Note VALUES (1, 'note-common', NULL, 1, 'Der Hirte', 'Jehova ist mein Hirte.', '2026-11-01T10:00:00Z', '2026-11-01T10:00:00Z', 0, NULL);
        INSERT INTO Bookmark VALUES (1, 1, 1, 0, 'Psalm 23', 'Jehova ist mein Hirte', 2, 1);
        INSERT INTO PlaylistItem VALUES (1, 'Lied 1', NULL, NULL, 1, 0, NULL);
        INSERT INTO TagMap VALUES (1, 1, NULL, NULL, 2, 0), (2, NULL, NULL, 1, 1, 0);
        """;

    /// <summary>The left side: one conflict in every category and a note of its own.</summary>
    public const string Left = Common + """
        INSERT INTO UserMark VALUES (2, 2, 3, 0, 'mark-conflict', 1);
        INSERT INTO BlockRange VALUES (2, 2, 16, 0, 9, 2);
        INSERT INTO Note VALUES (2, 'note-conflict', NULL, 3, 'Liebe', 'Gott liebte die Welt.', '2026-11-02T10:00:00Z', '2026-11-01T10:00:00Z', 0, NULL);
        INSERT INTO Note VALUES (3, 'note-left', NULL, 1, 'Nur links', 'Links', '2026-11-03T10:00:00Z', '2026-11-03T10:00:00Z', 0, NULL);
        INSERT INTO Bookmark VALUES (2, 3, 3, 1, 'Johannes 3', 'Denn Gott', 2, 16);
        INSERT INTO InputField VALUES (3, 'tt5', 'Antwort links');
        INSERT INTO PlaylistItem VALUES (2, 'Lied 2', NULL, NULL, 1, 0, NULL);
        INSERT INTO TagMap VALUES (3, 2, NULL, NULL, 2, 1);
        """;

    /// <summary>The right side: the same entries changed, and a note of its own with a tag.</summary>
    public const string Right = Common + """
        INSERT INTO UserMark VALUES (2, 4, 3, 0, 'mark-conflict', 1);
        INSERT INTO BlockRange VALUES (2, 2, 16, 0, 9, 2);
        INSERT INTO Note VALUES (2, 'note-conflict', NULL, 3, 'Liebe', 'Gott liebte die Welt.' || char(10) || 'Damit jeder lebt.', '2026-11-05T10:00:00Z', '2026-11-01T10:00:00Z', 0, NULL);
        INSERT INTO Note VALUES (3, 'note-right', NULL, 3, 'Nur rechts', 'Rechts', '2026-11-04T10:00:00Z', '2026-11-04T10:00:00Z', 0, NULL);
        INSERT INTO TagMap VALUES (4, NULL, NULL, 3, 1, 1);
        INSERT INTO Bookmark VALUES (2, 3, 3, 1, 'Johannes 3,16', 'Gott liebte', 2, 16);
        INSERT INTO InputField VALUES (3, 'tt5', 'Antwort rechts');
        INSERT INTO PlaylistItem VALUES (2, 'Lied 2', 10000000, NULL, 1, 1, NULL);
        INSERT INTO TagMap VALUES (3, 2, NULL, NULL, 2, 1);
        """;

    /// <summary>
    /// Each call makes a new folder under the temp path named by a fresh GUID, so tests never share
    /// files; nothing here removes the folders.
    /// </summary>
    public static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "selrovia-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Builds the database next to the archive path with a .db suffix, zips it as userData.db and
    /// deletes the temp file; schema sets the manifest's schemaVersion, and manifest false leaves
    /// the manifest out.
    /// </summary>
    public static string Write(string path, string sql, int schema = 16, bool manifest = true)
    {
        var database = path + ".db";
        // Pooling=False lets the file close with the connection, so it can be zipped and deleted
        // right after.
        using (var connection = new SqliteConnection($"Data Source={database};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The schema and the test rows run as one script in a single command.
            command.CommandText = Schema + sql;
            command.ExecuteNonQuery();
        }
        // Create mode makes a new archive, so each path passed in must not exist yet.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            if (manifest)
                using (var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
                    writer.Write(JsonSerializer.Serialize(new { userDataBackup = new { lastModifiedDate = "2026-12-01T10:00:00Z", deviceName = "Testgerät", databaseName = "userData.db", schemaVersion = schema } }));
            zip.CreateEntryFromFile(database, "userData.db");
        }
        File.Delete(database);
        return path;
    }

    /// <summary>The left and right backups in a new folder, and a name for the merged one.</summary>
    public static (string Left, string Right, string Output) Backups()
    {
        var folder = Folder();
        return (Write(Path.Combine(folder, "links.jwlibrary"), Left), Write(Path.Combine(folder, "rechts.jwlibrary"), Right), Path.Combine(folder, "neu.jwlibrary"));
    }

    /// <summary>
    /// The bridge executable sits in a Backend folder under the test output directory.
    /// </summary>
    public static BridgeClient Client() => new(Path.Combine(AppContext.BaseDirectory, "Backend", "library-merger-bridge.exe"));

    /// <summary>
    /// Extracts userData.db into a fresh folder on every call, since ExtractToFile will not
    /// overwrite. Each row comes back as strings: nulls become empty strings and integers their
    /// decimal text.
    /// </summary>
    public static List<string[]> Query(string backup, string sql)
    {
        var database = Path.Combine(Folder(), "userData.db");
        using (var zip = ZipFile.OpenRead(backup)) zip.GetEntry("userData.db")!.ExtractToFile(database);
        using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string[]>();
        while (reader.Read()) rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i))!).ToArray());
        return rows;
    }

    /// <summary>
    /// Checks the condition first, then every 50 ms; once more than 60000 ms of delays have passed
    /// it throws TimeoutException.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited > 60000) throw new TimeoutException();
            await Task.Delay(50);
        }
    }
}
