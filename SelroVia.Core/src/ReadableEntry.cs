/*
 * Turns a JSON record of a user item, such as a note, bookmark, marking or playlist item, into a
 * display-ready entry with German labels. From reads the "model" object for title, body and
 * fields, and the optional "related" object for location, tag, media and mark. All fields go into
 * one dictionary, mostly through the local Add helper, which skips blank values. Text and Number
 * read properties tolerantly and return null for missing, null or invalid values. PlainText turns
 * simple HTML into line-broken text and is also used by NoteTextMerger.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelroVia.Core;

public sealed record ReadableEntry(
    string Title,
    string Kind,
    string Context,
    string Body,
    IReadOnlyDictionary<string, string> Fields,
    string Color,
    bool Exists)
{
    /// <summary>
    /// Indexed by book number minus one, so book 1 is the first name and book 66 the last; numbers
    /// outside 1 to 66 never reach this array.
    /// </summary>
    private static readonly string[] Books = (
        "1. Mose|2. Mose|3. Mose|4. Mose|5. Mose|Josua|Richter|Ruth|1. Samuel|2. Samuel|1. Könige|2. Könige|1. Chronika|2. Chronika|Esra|Nehemia|Esther|Hiob|Psalm|Sprüche|Prediger|Hohes Lied|Jesaja|Jeremia|Klagelieder|Hesekiel|Daniel|Hosea|Joel|Amos|Obadja|Jona|Micha|Nahum|Habakuk|Zephanja|Haggai|Sacharja|Maleachi|" +
        "Matthäus|Markus|Lukas|Johannes|Apostelgeschichte|Römer|1. Korinther|2. Korinther|Galater|Epheser|Philipper|Kolosser|1. Thessalonicher|2. Thessalonicher|1. Timotheus|2. Timotheus|Titus|Philemon|Hebräer|Jakobus|1. Petrus|2. Petrus|1. Johannes|2. Johannes|3. Johannes|Judas|Offenbarung").Split('|');

    public string Modified => Fields.GetValueOrDefault("Zuletzt geändert", "");

    /// <summary>
    /// Empty when no tags were added, which happens when the tags array is missing or empty.
    /// </summary>
    public string Tags => Fields.TryGetValue("Tags", out var value) ? $"Tags: {value}" : "";

    /// <summary>
    /// Accepts both collection names and record type names; anything unrecognised becomes the
    /// generic "Eintrag".
    /// </summary>
    public static string Category(string type) => type switch
    {
        "notes" or "Note" => "Notiz",
        "bookmarks" or "Bookmark" => "Lesezeichen",
        "inputFields" or "InputField" => "Eingabefeld",
        "markings" or "UserMarkBlockRange" => "Markierung",
        "tags" or "Tag" => "Tag",
        "playlists" or "PlaylistItem" or "PlaylistItemLocationMap" or "PlaylistItemIndependentMediaMap" => "Playlist",
        _ => "Eintrag"
    };

    public static ReadableEntry From(JsonElement tuple, string category)
    {
        var fields = new Dictionary<string, string>();
        if (tuple.ValueKind != JsonValueKind.Object ||
            !tuple.TryGetProperty("model", out var model) ||
            model.ValueKind != JsonValueKind.Object)
        {
            // A tuple without an object "model" yields a placeholder marked as not existing, with
            // the neutral fallback colour.
            return new ReadableEntry("Hier nicht vorhanden", Category(category), "", "", fields, "#E3E9E4", false);
        }
        // The model's own type takes precedence over the category passed in.
        var kind = Category(Text(model, "type") ?? category);
        // The last argument is never blank, so First always finds a value here.
        var title = First(Text(model, "title"), Text(model, "label"), Text(model, "name"), $"{kind} ohne Titel");
        var body = PlainText(Text(model, "content") ?? Text(model, "value") ?? Text(model, "snippet") ?? "");
        fields["Titel"] = title;
        Add("Zuletzt geändert", Text(model, "lastModified"), true);
        Add("Erstellt", Text(model, "created"), true);
        if (tuple.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Array)
            Add("Tags", string.Join(", ", tags.EnumerateArray().Select(x => x.GetString())), false);

        var context = "Ohne Publikationsbezug";
        var color = "#E3E9E4";
        JsonElement location = default;
        if (tuple.TryGetProperty("related", out var related) && related.ValueKind == JsonValueKind.Object)
        {
            related.TryGetProperty("location", out location);
            if (related.TryGetProperty("tag", out var tag) && tag.ValueKind == JsonValueKind.Object) Add("Playlist", Text(tag, "name"), false);
            if (related.TryGetProperty("independentMedia", out var media) && media.ValueKind == JsonValueKind.Object) Add("Mediendatei", Text(media, "originalFilename"), false);
            // A mark on the model itself is applied afterwards and overrides the colour and name
            // set here.
            if (related.TryGetProperty("userMark", out var relatedMark) && relatedMark.ValueKind == JsonValueKind.Object) SetMark(relatedMark);
        }
        if (location.ValueKind == JsonValueKind.Object)
        {
            var book = Number(location, "bookNumber"); var chapter = Number(location, "chapterNumber");
            // Book 19 with chapter 23 gives "Psalm 23"; a missing or zero chapter leaves just the
            // book name.
            context = book is > 0 and <= 66 ? Books[book.Value - 1] + (chapter > 0 ? $" {chapter}" : "") : First(Text(location, "title"), Text(location, "keySymbol"), "Publikation");
            fields["Bezug"] = context;
            Add("Publikation", Text(location, "keySymbol"), false);
            // The document number is only shown for locations without a book number.
            if (book is null or 0) Add("Dokumentnummer", Text(location, "documentId"), false);
        }
        // Slots are stored from zero, so slot 0 is shown as 1.
        if (Number(model, "slot") is int slot) fields["Lesezeichenplatz"] = (slot + 1).ToString(CultureInfo.InvariantCulture);
        Add("Textfeld", Text(model, "textTag"), false);
        if (model.TryGetProperty("userMark", out var mark) && mark.ValueKind == JsonValueKind.Object) SetMark(mark);
        if (model.TryGetProperty("blockRanges", out var ranges) && ranges.ValueKind == JsonValueKind.Array)
        {
            var lines = ranges.EnumerateArray().Select(range =>
            {
                var paragraph = Number(range, "identifier");
                var start = Number(range, "startToken");
                var end = Number(range, "endToken");
                // Tokens are shown counting from one: start 0 and end 4 give "Wörter 1–5", and if
                // either is missing the whole range is meant.
                return $"Absatz / Vers {paragraph}: {(start is null || end is null ? "ganzer Bereich" : $"Wörter {start + 1}–{end + 1}")}";
            });
            fields["Markierte Bereiche"] = string.Join("\n", lines);
            // Marked ranges replace any text body; the colour name comes from SetMark, which has
            // already run above.
            body = $"Markierung: {fields.GetValueOrDefault("Farbe", "ohne Farbangabe")}\n{fields["Markierte Bereiche"]}";
        }
        // Both duration keys write "Dauer", so durationTicks overwrites baseDurationTicks when
        // both are present.
        foreach (var (key, label) in new[] { ("startTrimOffsetTicks", "Schnittbeginn"), ("endTrimOffsetTicks", "Schnittende"), ("baseDurationTicks", "Dauer"), ("durationTicks", "Dauer") })
            if (Text(model, key) is string ticks && long.TryParse(ticks, out var parsed))
                fields[label] = TimeSpan.FromTicks(parsed).ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);
        if (Number(model, "endAction") is int end) fields["Aktion am Ende"] = $"Einstellung {end}";
        Add("Genauigkeit", Text(model, "accuracy"), false);
        Add("Medientyp", Text(model, "majorMultimediaType"), false);
        return new ReadableEntry(title, kind, context, body, fields, color, true);

        void Add(string label, string? value, bool date = false)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // Date values that fail to parse are kept as plain text rather than dropped.
            fields[label] = date && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate)
                ? parsedDate.ToLocalTime().ToString("dd.MM.yyyy · HH:mm", CultureInfo.GetCultureInfo("de-AT"))
                : PlainText(value);
        }

        void SetMark(JsonElement userMark)
        {
            // Index 0 means no colour; unknown indexes keep the neutral fallback colour and show
            // their number.
            var (name, hex) = Number(userMark, "colorIndex") switch { 1=>("Gelb","#F6E66A"), 2=>("Grün","#A7D58C"), 3=>("Blau","#91BFE5"), 4=>("Rosa","#EEAAC8"), 5=>("Orange","#F2BD79"), 6=>("Violett","#C5A3D8"), 0=>("Keine Farbe","#E3E9E4"), _=>($"Farbnummer {Number(userMark,"colorIndex")}","#E3E9E4") };
            color = hex; fields["Farbe"] = name; Add("Markierungsstil", Text(userMark, "styleIndex"), false);
        }
    }

    private static string First(params string?[] values) => values.First(x => !string.IsNullOrWhiteSpace(x))!;
    /// <summary>
    /// Accepts JSON numbers and numeric strings alike, since both go through Text; non-integers
    /// give null.
    /// </summary>
    private static int? Number(JsonElement obj, string key) => int.TryParse(Text(obj, key), out var value) ? value : null;
    private static string? Text(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out var value) || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return null;
        // An object with a "Valid" property is treated as a wrapper: false means no value,
        // otherwise the first other property supplies it.
        if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty("Valid", out var valid))
        {
            if (!valid.GetBoolean()) return null;
            value = value.EnumerateObject().First(x => x.Name != "Valid").Value;
        }
        return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }

    public static string PlainText(string text)
    {
        // Text without one of these tags is returned unchanged, so entities in plain text are not
        // decoded.
        if (!Regex.IsMatch(text, @"</?(?:p|br|div|span|b|i|u|strong|em|ul|ol|li)(?:\s|/?>)", RegexOptions.IgnoreCase)) return text;
        text = Regex.Replace(text, @"<br\s*/?>|</(?:p|div|li)\s*>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<li\b[^>]*>", "• ", RegexOptions.IgnoreCase);
        // After line breaks and bullets are inserted, every remaining tag is removed and entities
        // are decoded, so "<p>a</p><p>b</p>" becomes "a\nb".
        return System.Net.WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", "")).TrimEnd('\r', '\n');
    }
}
