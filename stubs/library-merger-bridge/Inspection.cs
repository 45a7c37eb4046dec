// Part of the stand-in for the outside merge engine (see Program.cs): read-only views of a backup.
using System.Globalization;
using System.IO.Compression;
using SelroVia.Core;

namespace SelroVia.Bridge;

public static class Inspection
{
    private const int PageSize = 50;

    private static readonly Dictionary<string, (string Label, string Description)> Known = new()
    {
        ["Location"] = ("Orte", "Publikationen, Bibelstellen und Dokumente, auf die sich Einträge beziehen."),
        ["Tag"] = ("Tags und Playlists", "Namen der Tags (Typ 1) und Playlists (Typ 2)."),
        ["TagMap"] = ("Tag-Zuordnungen", "Verknüpft Tags mit Notizen und Orten, Playlists mit ihren Einträgen."),
        ["UserMark"] = ("Markierungen", "Farbe und Stil jeder Markierung."),
        ["BlockRange"] = ("Markierte Bereiche", "Absätze oder Verse und Wörter, die eine Markierung abdeckt."),
        ["Note"] = ("Notizen", "Titel, Text und Bezug deiner Notizen."),
        ["Bookmark"] = ("Lesezeichen", "Bis zu zehn Lesezeichen je Publikation."),
        ["InputField"] = ("Eingabefelder", "Texte, die du in Publikationen eingetragen hast."),
        ["PlaylistItem"] = ("Playlist-Einträge", "Einträge der Playlists mit Schnitt und Aktion am Ende."),
        ["LastModified"] = ("Letzte Änderung", "Zeitpunkt der letzten Änderung der Datenbank.")
    };

    private static readonly string[] TextEndings = [".json", ".txt", ".xml", ".csv", ".md"];

    public static BackupInspection Read(Backup backup)
    {
        using var zip = ZipFile.OpenRead(backup.Path);
        var files = zip.Entries.Where(x => x.Name.Length > 0).Select(entry => new InspectionFile
        {
            Path = entry.FullName,
            Size = entry.Length,
            CompressedSize = entry.CompressedLength,
            Description = entry.FullName == "manifest.json" ? "Beschreibt das Backup: Gerät, Datum, Schema und Name der Datenbank."
                : entry.FullName == backup.DatabaseName ? "SQLite-Datenbank mit Notizen, Markierungen, Lesezeichen, Eingabefeldern und Playlists."
                : "Weitere Datei des Backups, etwa ein Bild oder eine Mediendatei.",
            Text = TextEndings.Contains(Path.GetExtension(entry.Name).ToLowerInvariant()) ? Read(entry) : ""
        }).ToArray();
        var connection = backup.Connection;
        var tables = Backup.TableNames(connection).Select(name => new InspectionTable
        {
            Name = name,
            Label = Known.GetValueOrDefault(name).Label ?? name,
            Description = Known.GetValueOrDefault(name).Description ?? "Weitere Tabelle der Datenbank.",
            Count = (long)Backup.Query(connection, $"SELECT COUNT(*) AS n FROM \"{name}\"")[0]["n"]!,
            Columns = Columns(connection, name)
        }).ToArray();
        return new BackupInspection { Files = files, Tables = tables };
    }

    private static string Read(ZipArchiveEntry entry)
    {
        using var reader = new StreamReader(entry.Open());
        return reader.ReadToEnd();
    }

    private static InspectionColumn[] Columns(Microsoft.Data.Sqlite.SqliteConnection connection, string table)
    {
        var references = Backup.Query(connection, "SELECT \"from\", \"table\", \"to\" FROM pragma_foreign_key_list(@table)", ("@table", table))
            .ToDictionary(x => x.Text("from"), x => $"{x.Text("table")}.{x.Text("to")}");
        return Backup.Query(connection, "SELECT name, type, pk, \"notnull\" FROM pragma_table_info(@table)", ("@table", table)).Select(x => new InspectionColumn
        {
            Name = x.Text("name"),
            Type = x.Text("type"),
            PrimaryKey = x.Long("pk") > 0,
            Required = x.Long("notnull") > 0,
            Reference = references.GetValueOrDefault(x.Text("name"), "")
        }).ToArray();
    }

    /// <summary>One page of a table: null as "∅", long texts cut, blobs as their size.</summary>
    public static InspectionPage Page(Backup backup, string table, int offset)
    {
        if (!Backup.TableNames(backup.Connection).Contains(table)) throw new InvalidDataException($"Die Tabelle {table} gibt es in diesem Backup nicht.");
        var rows = Backup.Query(backup.Connection, $"SELECT * FROM \"{table}\" LIMIT @size OFFSET @offset", ("@size", PageSize), ("@offset", Math.Max(0, offset)))
            .Select(row => row.Values.Select(value => value switch
            {
                null => "∅",
                byte[] bytes => $"{bytes.Length:N0} Bytes",
                string { Length: > 16000 } text => text[..16000] + " …",
                _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
            }).ToArray()).ToArray();
        return new InspectionPage { Table = table, Offset = offset, PageSize = PageSize, Rows = rows };
    }
}
