/*
 * Builds side-by-side comparison rows for a two-column view, one row per field or text line, each
 * flagged when the sides differ. Fields pairs entries by key, and Lines aligns two texts by their
 * longest common subsequence of lines.
 */
using System.Text.Json.Nodes;

namespace SelroVia.Core;

public enum NoteTextRelation { None, Equal, LeftContainsRight, RightContainsLeft }

public sealed record DiffRow(string Label, string Left, string Right, bool Changed)
{
    public string LeftBackground => Changed ? "#FFF0E8" : "Transparent";
    public string RightBackground => Changed ? "#E8F4EA" : "Transparent";
}

public static class ReadableDiff
{
    public static IReadOnlyList<DiffRow> Fields(ReadableEntry left, ReadableEntry right)
        => left.Fields.Keys.Union(right.Fields.Keys)
            .Select(key =>
            {
                var l = left.Fields.GetValueOrDefault(key, "—");
                var r = right.Fields.GetValueOrDefault(key, "—");
                // Changed compares the raw values, with null for a missing key, so a key present
                // on only one side counts as changed even when its value is the "—" placeholder.
                return new DiffRow(key, l, r, left.Fields.GetValueOrDefault(key) != right.Fields.GetValueOrDefault(key));
            })
            .ToArray();

    public static IReadOnlyList<DiffRow> Lines(string left, string right)
    {
        // Normalizing CRLF first stops line-ending differences from making otherwise equal lines
        // mismatch.
        var l = left.Replace("\r\n", "\n").Split('\n');
        var r = right.Replace("\r\n", "\n").Split('\n');
        var rows = new List<DiffRow>();
        // Beyond a million cells the quadratic table is skipped, and lines are paired by position
        // with the shorter side padded with empty strings.
        if ((long)l.Length * r.Length > 1_000_000)
        {
            for (var i = 0; i < Math.Max(l.Length, r.Length); i++)
            {
                var a = i < l.Length ? l[i] : "";
                var b = i < r.Length ? r[i] : "";
                rows.Add(new("", a, b, i >= l.Length || i >= r.Length || a != b));
            }
            return rows;
        }
        // table[i, j] holds the common-subsequence length of l from i and r from j; the extra row
        // and column of zeros end the recurrence.
        var table = new int[l.Length + 1, r.Length + 1];
        for (var i = l.Length - 1; i >= 0; i--)
            for (var j = r.Length - 1; j >= 0; j--)
                table[i, j] = l[i] == r[j] ? table[i + 1, j + 1] + 1 : Math.Max(table[i + 1, j], table[i, j + 1]);
        int a0 = 0, b0 = 0;
        while (a0 < l.Length || b0 < r.Length)
        {
            if (a0 < l.Length && b0 < r.Length && l[a0] == r[b0])
                rows.Add(new("", l[a0++], r[b0++], false));
            else
            {
                var removed = new List<string>();
                var added = new List<string>();
                while (a0 < l.Length || b0 < r.Length)
                {
                    if (a0 < l.Length && b0 < r.Length && l[a0] == r[b0]) break;
                    // On a tie the left line is removed first. Tracing left a,b,c against right
                    // a,x,c gives removed b, then added x, then c matches.
                    if (a0 < l.Length && (b0 == r.Length || table[a0 + 1, b0] >= table[a0, b0 + 1])) removed.Add(l[a0++]);
                    else added.Add(r[b0++]);
                }
                // Removed and added lines of one run share rows, so b and x appear on a single
                // changed row.
                for (var i = 0; i < Math.Max(removed.Count, added.Count); i++)
                    rows.Add(new("", i < removed.Count ? removed[i] : "", i < added.Count ? added[i] : "", true));
            }
        }
        return rows;
    }

}
