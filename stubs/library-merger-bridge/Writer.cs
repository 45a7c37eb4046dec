// Part of the stand-in for the outside merge engine (see Program.cs): writes the merged backup.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using SelroVia.Core;

namespace SelroVia.Bridge;

/// <summary>
/// Starts from a copy of the left database, so everything of the left side stays with its ids;
/// the right side's entries are added or written over the left ones as decided.
/// </summary>
public sealed class Writer(Plan plan, string work)
{
    private readonly Dictionary<string, long> locations = [];
    private readonly Dictionary<(long, string), long> tags = [];
    private SqliteConnection db = null!;
    private Backup Right => plan.Right;

    public BackupStats Write(string output)
    {
        var database = Path.Combine(work, "merged-" + Path.GetFileName(plan.Left.DatabaseName));
        File.Copy(plan.Left.DatabasePath, database, true);
        BackupStats stats;
        using (db = Backup.Open(database, readOnly: false))
        {
            foreach (var (id, _) in plan.Left.Locations) locations.TryAdd(plan.Left.LocationKey(id), id);
            foreach (var (id, tag) in plan.Left.Tags) tags.TryAdd((tag.Long("Type") ?? 0, tag.Text("Name")), id);
            using (var transaction = db.BeginTransaction())
            {
                foreach (var id in Right.Tags.Keys) Tag(id);
                foreach (var map in Right.TagMaps.Where(x => x.Long("LocationId") != null))
                    if (Location(map.Long("LocationId")) is long location && Tag(map.Long("TagId")!.Value) is var tag && Backup.Query(db, "SELECT 1 FROM TagMap WHERE TagId = @tag AND LocationId = @location", ("@tag", tag), ("@location", location)).Count == 0)
                        TagMap(tag, location: location);
                var slots = plan.BookmarkSlots();
                // Markings go first, so that notes find the markings they are attached to.
                foreach (var pair in plan.Pairs.OrderBy(x => x.Category != "markings"))
                {
                    if (pair.Left == null) Add(pair.Category, pair.Right!, slot: null);
                    else if (pair.IsConflict) Apply(pair, slots.GetValueOrDefault(pair));
                }
                if (Backup.TableNames(db).Contains("LastModified")) Execute("UPDATE LastModified SET LastModified = @now", ("@now", Now()));
                transaction.Commit();
            }
            stats = Backup.Stats(db);
        }
        Pack(database, output);
        return stats;
    }

    private static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    private void Apply(Pair pair, int? slot)
    {
        var (left, right) = (pair.Left!, pair.Right!);
        switch (pair.Choice)
        {
            case "leftSide" when pair.Category == "notes" && pair.Edits?.Left is string text:
                SetContent(left, text);
                break;
            case "rightSide":
                Replace(pair.Category, left, right);
                if (pair.Category == "notes" && pair.Edits?.Right is string edited) SetContent(left, edited);
                break;
            case "both" when pair.Category == "notes":
                var noteId = left.Row.Long("NoteId");
                var content = pair.Edits?.Combined ?? NoteTextMerger.Merge(left.Row.Text("Content"), right.Row.Text("Content"));
                var title = left.Row.Text("Title").Length > 0 ? left.Row.Text("Title") : right.Row.Text("Title");
                var modified = string.CompareOrdinal(left.Row.Text("LastModified"), right.Row.Text("LastModified")) >= 0 ? left.Row.Text("LastModified") : right.Row.Text("LastModified");
                Execute("UPDATE Note SET Content = @content, Title = @title, LastModified = @modified WHERE NoteId = @id", ("@content", content), ("@title", title), ("@modified", modified), ("@id", noteId));
                foreach (var tag in right.TagIds.Select(Tag).Except(left.TagIds)) TagMap(tag, note: noteId);
                break;
            case "both" when pair.Category == "bookmarks" && slot == null:
                break;
            case "both":
                Add(pair.Category, right, slot, Guid.NewGuid().ToString());
                break;
        }
    }

    private void SetContent(Entry note, string text)
        => Execute("UPDATE Note SET Content = @content WHERE NoteId = @id", ("@content", text), ("@id", note.Row.Long("NoteId")));

    /// <summary>Adds a right entry; a kept-both marking gets a new guid, a bookmark a free slot.</summary>
    private void Add(string category, Entry entry, int? slot, string? newGuid = null)
    {
        var row = entry.Row;
        switch (category)
        {
            case "markings":
                var mark = Insert("UserMark", row, "UserMarkId", ("LocationId", Location(row.Long("LocationId"))), ("UserMarkGuid", newGuid ?? row.Text("UserMarkGuid")));
                foreach (var range in entry.Ranges) Insert("BlockRange", range, "BlockRangeId", ("UserMarkId", mark));
                break;
            case "notes":
                var note = Insert("Note", row, "NoteId", ("LocationId", Location(row.Long("LocationId"))), ("UserMarkId", Mark(row.Long("UserMarkId"))));
                foreach (var tag in entry.TagIds) TagMap(Tag(tag), note: note);
                break;
            case "bookmarks":
                Insert("Bookmark", row, "BookmarkId", ("LocationId", Location(row.Long("LocationId"))), ("PublicationLocationId", Location(row.Long("PublicationLocationId"))), ("Slot", slot ?? row.Long("Slot")));
                break;
            case "inputFields":
                Insert("InputField", row, null, ("LocationId", Location(row.Long("LocationId"))));
                break;
            case "playlists":
                var item = Insert("PlaylistItem", row, "PlaylistItemId");
                if (entry.Group.Length > 0) TagMap(Tag(2, entry.Group), item: item);
                break;
        }
    }

    /// <summary>Writes the right version over the left entry, which keeps its id.</summary>
    private void Replace(string category, Entry left, Entry right)
    {
        var row = right.Row;
        switch (category)
        {
            case "markings":
                var mark = left.Row.Long("UserMarkId")!.Value;
                Update("UserMark", "UserMarkId", mark, row, ("LocationId", Location(row.Long("LocationId"))));
                Execute("DELETE FROM BlockRange WHERE UserMarkId = @id", ("@id", mark));
                foreach (var range in right.Ranges) Insert("BlockRange", range, "BlockRangeId", ("UserMarkId", mark));
                break;
            case "notes":
                var note = left.Row.Long("NoteId")!.Value;
                Update("Note", "NoteId", note, row, ("LocationId", Location(row.Long("LocationId"))), ("UserMarkId", Mark(row.Long("UserMarkId"))));
                Execute("DELETE FROM TagMap WHERE NoteId = @id", ("@id", note));
                foreach (var tag in right.TagIds) TagMap(Tag(tag), note: note);
                break;
            case "bookmarks":
                Update("Bookmark", "BookmarkId", left.Row.Long("BookmarkId")!.Value, row, ("LocationId", Location(row.Long("LocationId"))), ("PublicationLocationId", Location(row.Long("PublicationLocationId"))));
                break;
            case "inputFields":
                Execute("UPDATE InputField SET Value = @value WHERE LocationId = @location AND TextTag = @tag", ("@value", row["Value"]), ("@location", left.Row.Long("LocationId")), ("@tag", left.Row.Text("TextTag")));
                break;
            case "playlists":
                Update("PlaylistItem", "PlaylistItemId", left.Row.Long("PlaylistItemId")!.Value, row);
                break;
        }
    }

    /// <summary>The output's id of a right-side location, added when the left has none like it.</summary>
    private long? Location(long? rightId)
    {
        if (rightId is not long id || !Right.Locations.TryGetValue(id, out var row)) return null;
        var key = Right.LocationKey(id);
        if (!locations.TryGetValue(key, out var output)) locations[key] = output = Insert("Location", row, "LocationId");
        return output;
    }

    private long Tag(long rightId) => Right.Tags.TryGetValue(rightId, out var tag) ? Tag(tag.Long("Type") ?? 0, tag.Text("Name")) : rightId;

    private long Tag(long type, string name)
    {
        if (!tags.TryGetValue((type, name), out var id))
            tags[(type, name)] = id = Insert("Tag", new Row { ["Type"] = type, ["Name"] = name }, "TagId");
        return id;
    }

    /// <summary>The output's id of the marking that a right-side note is attached to.</summary>
    private long? Mark(long? rightId)
    {
        var guid = Right.Entries["markings"].Values.FirstOrDefault(x => x.Row.Long("UserMarkId") == rightId)?.Row.Text("UserMarkGuid");
        return guid == null ? null : Backup.Query(db, "SELECT UserMarkId FROM UserMark WHERE UserMarkGuid = @guid", ("@guid", guid)).FirstOrDefault()?.Long("UserMarkId");
    }

    private void TagMap(long tag, long? note = null, long? location = null, long? item = null)
        => Execute("INSERT INTO TagMap (PlaylistItemId, LocationId, NoteId, TagId, Position) VALUES (@item, @location, @note, @tag, (SELECT COALESCE(MAX(Position) + 1, 0) FROM TagMap WHERE TagId = @tag))",
            ("@item", item), ("@location", location), ("@note", note), ("@tag", tag));

    /// <summary>Column names come from the backup's own tables; every value is a parameter.</summary>
    private long Insert(string table, Row row, string? key, params (string Column, object? Value)[] set)
    {
        var (columns, values) = Columns(row, key, set);
        Execute($"INSERT INTO \"{table}\" ({string.Join(", ", columns.Select(x => $"\"{x}\""))}) VALUES ({string.Join(", ", values.Select(x => x.Name))})", values);
        return (long)Backup.Query(db, "SELECT last_insert_rowid() AS id")[0]["id"]!;
    }

    private void Update(string table, string key, long id, Row row, params (string Column, object? Value)[] set)
    {
        var (columns, values) = Columns(row, key, set);
        Execute($"UPDATE \"{table}\" SET {string.Join(", ", columns.Select((x, i) => $"\"{x}\" = {values[i].Name}"))} WHERE \"{key}\" = @id", [.. values, ("@id", id)]);
    }

    /// <summary>The row's columns but its key, each as a parameter holding the row's value or the one set.</summary>
    private static (List<string> Columns, (string Name, object? Value)[] Values) Columns(Row row, string? key, (string Column, object? Value)[] set)
    {
        var columns = row.Keys.Where(x => !x.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
        var values = set.ToDictionary(x => x.Column, x => x.Value);
        return (columns, columns.Select((column, i) => ($"@p{i}", values.TryGetValue(column, out var value) ? value : row[column])).ToArray());
    }

    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Backup.Command(db, sql, parameters);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The new archive holds a fresh manifest, the merged database and every other file of both
    /// backups; it is moved to the output only when complete and never replaces a file.
    /// </summary>
    private void Pack(string database, string output)
    {
        var manifest = plan.Left.Manifest.DeepClone().AsObject();
        var backup = manifest["userDataBackup"]!.AsObject();
        backup["lastModifiedDate"] = Now();
        backup["schemaVersion"] = 16;
        if (backup.ContainsKey("hash")) backup["hash"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(database)));
        var temporary = Path.Combine(work, "merged.jwlibrary");
        using (var zip = ZipFile.Open(temporary, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open(), new UTF8Encoding(false))) writer.Write(manifest.ToJsonString());
            zip.CreateEntryFromFile(database, plan.Left.DatabaseName);
            var written = new HashSet<string> { "manifest.json", plan.Left.DatabaseName };
            foreach (var path in new[] { plan.Left.Path, Right.Path })
            {
                using var source = ZipFile.OpenRead(path);
                foreach (var entry in source.Entries.Where(x => x.Name.Length > 0 && x.FullName != Right.DatabaseName && written.Add(x.FullName)))
                {
                    using var from = entry.Open();
                    using var to = zip.CreateEntry(entry.FullName).Open();
                    from.CopyTo(to);
                }
            }
        }
        File.Move(temporary, output, overwrite: false);
    }
}
