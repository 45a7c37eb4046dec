// Part of the stand-in for the outside merge engine (see Program.cs): one backup opened for reading.
using System.Globalization;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using SelroVia.Core;

namespace SelroVia.Bridge;

/// <summary>A database row by column name; nulls are kept as null.</summary>
public sealed class Row() : Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
{
    public long? Long(string column) => this.GetValueOrDefault(column) is long value ? value : null;
    public string Text(string column) => Convert.ToString(this.GetValueOrDefault(column), CultureInfo.InvariantCulture) ?? "";
}

/// <summary>
/// One entry of a category, matched across the sides by Key. Entries are alike when their
/// readable tuples agree apart from the dates.
/// </summary>
public sealed class Entry(string key, Row row, JsonObject tuple)
{
    public string Key { get; } = key;
    public Row Row { get; } = row;
    public JsonObject Tuple { get; } = tuple;
    public List<Row> Ranges { get; init; } = [];
    public List<long> TagIds { get; init; } = [];
    public string Group { get; init; } = "";

    private string? signature;

    public string Signature => signature ??= Comparable();

    private string Comparable()
    {
        var copy = Tuple.DeepClone().AsObject();
        copy["model"]!.AsObject().Remove("lastModified");
        copy["model"]!.AsObject().Remove("created");
        return copy.ToJsonString();
    }
}

public sealed class Backup : IDisposable
{
    public static readonly string[] Categories = ["notes", "markings", "bookmarks", "inputFields", "playlists"];
    private static readonly string[] LocationColumns = ["BookNumber", "ChapterNumber", "DocumentId", "Track", "IssueTagNumber", "KeySymbol", "MepsLanguage", "Type", "Title"];

    public Backup(string path, string work, string prefix)
    {
        Path = System.IO.Path.GetFullPath(path);
        if (!File.Exists(Path)) throw new FileNotFoundException($"Die Datei {Path} wurde nicht gefunden.");
        using var zip = ZipFile.OpenRead(Path);
        var manifest = zip.GetEntry("manifest.json") ?? throw new InvalidDataException($"{System.IO.Path.GetFileName(Path)} enthält keine manifest.json.");
        using (var stream = manifest.Open()) Manifest = JsonNode.Parse(stream)!.AsObject();
        var backup = Manifest["userDataBackup"]?.AsObject() ?? throw new InvalidDataException("Die manifest.json beschreibt kein Backup.");
        var schema = (int?)backup["schemaVersion"] ?? 0;
        if (schema != 16) throw new InvalidDataException($"Schema {schema} von {System.IO.Path.GetFileName(Path)} wird nicht unterstützt (benötigt: 16).");
        DatabaseName = (string?)backup["databaseName"] ?? "userData.db";
        var database = zip.GetEntry(DatabaseName) ?? throw new InvalidDataException($"Die Datenbank {DatabaseName} fehlt im Backup.");
        DatabasePath = System.IO.Path.Combine(work, prefix + "-" + System.IO.Path.GetFileName(DatabaseName));
        database.ExtractToFile(DatabasePath, true);
        Connection = Open(DatabasePath, readOnly: true);
    }

    public string Path { get; }
    public JsonObject Manifest { get; }
    public string DatabaseName { get; }
    public string DatabasePath { get; }
    public SqliteConnection Connection { get; }
    public Dictionary<long, Row> Locations { get; private set; } = [];
    public Dictionary<long, Row> Tags { get; private set; } = [];
    public List<Row> TagMaps { get; private set; } = [];
    public Dictionary<string, Dictionary<string, Entry>> Entries { get; } = [];

    public static SqliteConnection Open(string path, bool readOnly)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    public static List<string> TableNames(SqliteConnection connection)
        => Query(connection, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name").Select(x => x.Text("name")).ToList();

    public static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    public static List<Row> Query(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, sql, parameters);
        using var reader = command.ExecuteReader();
        var rows = new List<Row>();
        while (reader.Read())
        {
            var row = new Row();
            for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Table names here come from the format's own list, never from a request.</summary>
    private List<Row> Table(string name) => TableNames(Connection).Contains(name) ? Query(Connection, $"SELECT * FROM \"{name}\"") : [];

    public static BackupStats Stats(SqliteConnection connection)
    {
        var tables = TableNames(connection);
        int Count(string table, string where = "") => tables.Contains(table) ? Convert.ToInt32(Query(connection, $"SELECT COUNT(*) AS n FROM \"{table}\" {where}")[0]["n"]) : 0;
        return new BackupStats { Note = Count("Note"), Bookmark = Count("Bookmark"), UserMark = Count("UserMark"), InputField = Count("InputField"), Playlist = Count("Tag", "WHERE Type = 2"), PlaylistItem = Count("PlaylistItem") };
    }

    public static JsonNode? Node(object? value) => value switch
    {
        null => null,
        long number => JsonValue.Create(number),
        double number => JsonValue.Create(number),
        byte[] bytes => JsonValue.Create(Convert.ToBase64String(bytes)),
        _ => JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture))
    };

    private static string Camel(string column) => char.ToLowerInvariant(column[0]) + column[1..];

    private static JsonObject Pick(Row row, params string[] columns)
    {
        var json = new JsonObject();
        foreach (var column in columns) json[Camel(column)] = Node(row.GetValueOrDefault(column));
        return json;
    }

    public string LocationKey(long? id) => id is long value && Locations.TryGetValue(value, out var row) ? Pick(row, LocationColumns).ToJsonString() : "";

    private JsonObject Tuple(string type, JsonObject model, long? locationId, IEnumerable<string>? tags = null, JsonObject? related = null)
    {
        model.Insert(0, "type", type);
        related ??= [];
        if (locationId is long id && Locations.TryGetValue(id, out var location)) related["location"] = Pick(location, LocationColumns);
        var tuple = new JsonObject { ["model"] = model, ["related"] = related };
        if (tags != null) tuple["tags"] = new JsonArray(tags.Select(x => (JsonNode?)x).ToArray());
        return tuple;
    }

    private static void Add(Dictionary<string, Entry> entries, Entry entry)
    {
        // Two rows of one side with the same natural key stay apart.
        var key = entry.Key;
        for (var n = 2; entries.ContainsKey(key); n++) key = $"{entry.Key} ({n})";
        entries[key] = key == entry.Key ? entry : new Entry(key, entry.Row, entry.Tuple) { Ranges = entry.Ranges, TagIds = entry.TagIds, Group = entry.Group };
    }

    /// <summary>Reads the tables the engine matches and builds each category's entries.</summary>
    public Backup Load()
    {
        Locations = Table("Location").ToDictionary(x => x.Long("LocationId")!.Value);
        Tags = Table("Tag").ToDictionary(x => x.Long("TagId")!.Value);
        TagMaps = Table("TagMap");
        var ranges = Table("BlockRange").ToLookup(x => x.Long("UserMarkId"));
        var marks = Table("UserMark").ToDictionary(x => x.Long("UserMarkId")!.Value);
        foreach (var category in Categories) Entries[category] = [];

        foreach (var mark in marks.Values)
        {
            var blockRanges = ranges[mark.Long("UserMarkId")].OrderBy(x => x.Long("Identifier")).ThenBy(x => x.Long("StartToken")).ToList();
            var model = Pick(mark, "UserMarkGuid");
            model["userMark"] = Pick(mark, "ColorIndex", "StyleIndex");
            model["blockRanges"] = new JsonArray(blockRanges.Select(x => (JsonNode?)Pick(x, "BlockType", "Identifier", "StartToken", "EndToken")).ToArray());
            Add(Entries["markings"], new Entry(mark.Text("UserMarkGuid"), mark, Tuple("UserMarkBlockRange", model, mark.Long("LocationId"))) { Ranges = blockRanges });
        }
        foreach (var note in Table("Note"))
        {
            var tagIds = TagMaps.Where(x => x.Long("NoteId") == note.Long("NoteId")).Select(x => x.Long("TagId")!.Value).ToList();
            var related = new JsonObject();
            if (note.Long("UserMarkId") is long mark && marks.TryGetValue(mark, out var userMark)) related["userMark"] = Pick(userMark, "ColorIndex", "StyleIndex");
            var model = Pick(note, "Guid", "Title", "Content", "LastModified", "Created", "BlockType", "BlockIdentifier");
            Add(Entries["notes"], new Entry(note.Text("Guid"), note, Tuple("Note", model, note.Long("LocationId"), TagNames(tagIds), related)) { TagIds = tagIds });
        }
        foreach (var bookmark in Table("Bookmark"))
        {
            var publication = LocationKey(bookmark.Long("PublicationLocationId"));
            var model = Pick(bookmark, "Title", "Snippet", "Slot", "BlockType", "BlockIdentifier");
            Add(Entries["bookmarks"], new Entry($"{publication}#{bookmark.Text("Slot")}", bookmark, Tuple("Bookmark", model, bookmark.Long("LocationId"))) { Group = publication });
        }
        foreach (var field in Table("InputField"))
            Add(Entries["inputFields"], new Entry($"{LocationKey(field.Long("LocationId"))}#{field.Text("TextTag")}", field, Tuple("InputField", Pick(field, "TextTag", "Value"), field.Long("LocationId"))));
        foreach (var item in Table("PlaylistItem"))
        {
            var playlist = TagMaps.Where(x => x.Long("PlaylistItemId") == item.Long("PlaylistItemId")).OrderBy(x => x.Long("Position"))
                .Select(x => Tags.GetValueOrDefault(x.Long("TagId")!.Value)).FirstOrDefault(x => x?.Long("Type") == 2);
            var name = playlist?.Text("Name") ?? "";
            var model = Pick(item, "Label", "StartTrimOffsetTicks", "EndTrimOffsetTicks", "Accuracy", "EndAction", "ThumbnailFilePath");
            Add(Entries["playlists"], new Entry($"{name}#{item.Text("Label")}", item, Tuple("PlaylistItem", model, null, related: new JsonObject { ["tag"] = new JsonObject { ["name"] = name } })) { Group = name });
        }
        return this;
    }

    private IEnumerable<string> TagNames(IEnumerable<long> ids) => ids.Select(x => Tags.GetValueOrDefault(x)?.Text("Name") ?? "").Order(StringComparer.Ordinal);

    public void Dispose() => Connection.Dispose();
}
