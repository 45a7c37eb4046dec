/*
 * Reads a zip backup's manifest.json into a small BackupInfo summary, and defines immutable record
 * shapes for an inspection view: archive files, tables with their columns, and pages of row
 * strings. BackupInfo.Read opens the archive, checks the manifest's size and schema version, and
 * turns the optional date and device fields into German display text with fallbacks. The
 * inspection records only hold data and build their display labels from their own properties.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;

namespace SelroVia.Core;

public sealed record BackupInfo(string Path, string Device, string Date, int Schema)
{
    public string Name => System.IO.Path.GetFileName(Path);

    public static BackupInfo Read(string path)
    {
        // Trims whitespace and then surrounding double quotes, so a pasted quoted path still
        // opens; the resolved absolute path is what the record stores.
        path = System.IO.Path.GetFullPath(path.Trim().Trim('"'));
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.GetEntry("manifest.json")
            ?? throw new InvalidDataException("Das Backup enthält keine manifest.json.");

        // Rejects a manifest whose declared uncompressed length exceeds 1 MiB (1024 × 1024 bytes)
        // before any parsing.
        if (entry.Length > 1048576) throw new InvalidDataException("Die Backup-Beschreibung ist zu groß.");
        using (var stream = entry.Open())
        using (var document = JsonDocument.Parse(stream))
        {
            var backup = document.RootElement.GetProperty("userDataBackup");
            var schema = backup.GetProperty("schemaVersion").GetInt32();
            // Only schema 16 is accepted, and any other value throws; GetProperty and GetInt32
            // also throw if the field is missing or not an integer.
            if (schema != 16)
                throw new InvalidDataException($"Schema {schema} wird vom eingebundenen Go-Kern nicht unterstützt (benötigt: 16). Erstelle gegebenenfalls ein neues Backup mit einer aktuellen JW Library-Version.");

            var date = backup.TryGetProperty("lastModifiedDate", out var dateElement)
                ? dateElement.GetString() ?? ""
                : "";
            // A missing or unparseable date becomes "Datum unbekannt"; a parsed one is shifted to
            // the machine's local zone and formatted as day.month.year · hour:minute.
            var local = DateTimeOffset.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var timestamp)
                ? timestamp.ToLocalTime().ToString("dd.MM.yyyy · HH:mm", CultureInfo.GetCultureInfo("de-AT"))
                : "Datum unbekannt";
            var device = backup.TryGetProperty("deviceName", out var deviceElement)
                ? deviceElement.GetString()
                : null;
            // Null, empty or whitespace-only device names fall back to "Unbekanntes Gerät".
            return new BackupInfo(path, string.IsNullOrWhiteSpace(device) ? "Unbekanntes Gerät" : device!, local, schema);
        }
    }
}

public sealed record BackupInspection
{
    public InspectionFile[] Files { get; init; } = Array.Empty<InspectionFile>();
    public InspectionTable[] Tables { get; init; } = Array.Empty<InspectionTable>();
}

public sealed record InspectionFile
{
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public long CompressedSize { get; init; }
    public string Description { get; init; } = "";
    public string Text { get; init; } = "";
    /// <summary>
    /// N0 uses the current culture's group separator with no decimals, e.g. 1234567 gives
    /// "1,234,567" under en-US.
    /// </summary>
    public string SizeLabel => $"{Size:N0} Bytes · im Archiv {CompressedSize:N0} Bytes";
}

public sealed record InspectionColumn
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public bool PrimaryKey { get; init; }
    public bool Required { get; init; }
    public string Reference { get; init; } = "";
    /// <summary>
    /// Example: Type "INTEGER" with PrimaryKey and Required set gives "INTEGER · Schlüssel ·
    /// Pflichtfeld".
    /// </summary>
    public string Details => Type + (PrimaryKey ? " · Schlüssel" : "") + (Required ? " · Pflichtfeld" : "");
    public string ReferenceLabel => Reference.Length > 0 ? "→ " + Reference : "";
}

public sealed record InspectionTable
{
    public string Name { get; init; } = "";
    public string Label { get; init; } = "";
    public string Description { get; init; } = "";
    public long Count { get; init; }
    public InspectionColumn[] Columns { get; init; } = Array.Empty<InspectionColumn>();
    public string Summary => $"{Name} · {Count:N0} Einträge";
}

public sealed record InspectionPage
{
    public string Table { get; init; } = "";
    public int Offset { get; init; }
    public int PageSize { get; init; }
    public string[][] Rows { get; init; } = Array.Empty<string[]>();
}
