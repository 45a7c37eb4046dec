/*
 * Compares two note texts for equality or containment, and merges two notes into one text without
 * repeated paragraphs or lines. Merge first reduces both notes to plain text. If one note's
 * whitespace-collapsed form contains the other's, it keeps only that note. It then walks
 * paragraphs and lines in order and keeps each one the first time its collapsed key is seen.
 */
using System.Text.RegularExpressions;

namespace SelroVia.Core;

public static class NoteContainment
{
    public static NoteTextRelation Compare(string left, string right)
    {
        left = left.Replace("\r\n", "\n").Trim();
        right = right.Replace("\r\n", "\n").Trim();
        // Either side being empty after trimming yields None, even when both are empty.
        if (left.Length == 0 || right.Length == 0) return NoteTextRelation.None;
        if (left == right) return NoteTextRelation.Equal;
        if (left.Contains(right, StringComparison.Ordinal)) return NoteTextRelation.LeftContainsRight;
        if (right.Contains(left, StringComparison.Ordinal)) return NoteTextRelation.RightContainsLeft;
        return NoteTextRelation.None;
    }
}

public static class NoteTextMerger
{
    public static string Merge(string left, string right)
    {
        left = Plain(left);
        right = Plain(right);
        string leftKey = Key(left), rightKey = Key(right);
        var candidates = new[] { left, right };
        // Left is checked first, so when the two notes have equal keys only the left one is kept.
        if (rightKey.Length > 0 && leftKey.Contains(rightKey, StringComparison.Ordinal)) candidates = [left];
        else if (leftKey.Length > 0 && rightKey.Contains(leftKey, StringComparison.Ordinal)) candidates = [right];
        var paragraphs = new HashSet<string>(StringComparer.Ordinal);
        var lines = new HashSet<string>(StringComparer.Ordinal);
        var merged = new List<string>();
        foreach (var note in candidates)
            foreach (var paragraph in Regex.Split(note, @"\n[\t ]*\n+"))
            {
                var paragraphKey = Key(paragraph);
                if (paragraphKey.Length == 0 || !paragraphs.Add(paragraphKey)) continue;
                var kept = new List<string>();
                foreach (var rawLine in paragraph.Split('\n'))
                {
                    var line = rawLine.Trim();
                    var lineKey = Key(line);
                    // Line keys are shared across all paragraphs, so left "a\nb" and right "b\nc"
                    // merge to "a\nb\n\nc".
                    if (lineKey.Length > 0 && lines.Add(lineKey)) kept.Add(line);
                }
                if (kept.Count > 0) merged.Add(string.Join("\n", kept));
            }
        return string.Join("\n\n", merged);
    }

    private static string Plain(string text) => ReadableEntry.PlainText(text).Replace("\r\n", "\n").Replace('\r', '\n').Trim();
    /// <summary>
    /// Splitting on null separators breaks on any whitespace, so "a \t b\n" becomes "a b".
    /// </summary>
    private static string Key(string text) => string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
