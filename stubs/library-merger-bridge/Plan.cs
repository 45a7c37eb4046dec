// Part of the stand-in for the outside merge engine (see Program.cs): matching and decisions.
using System.Text.Json;
using System.Text.Json.Nodes;
using SelroVia.Core;

namespace SelroVia.Bridge;

/// <summary>An entry of one category on the left, the right or both sides.</summary>
public sealed record Pair(string Category, Entry? Left, Entry? Right)
{
    public string Key => $"{Category}:{(Left ?? Right)!.Key}";
    public bool IsCommon => Left != null && Right != null && Left.Signature == Right.Signature;
    public bool IsConflict => Left != null && Right != null && !IsCommon;
    public string? Choice { get; set; }
    public NoteTextEdits? Edits { get; set; }
}

/// <summary>Matches both backups and holds every decision until the output is written.</summary>
public sealed class Plan
{
    private readonly Dictionary<string, int[]> freeSlots = [];
    private readonly Dictionary<string, int> bothInGroup = [];

    public Plan(Backup left, Backup right)
    {
        Left = left;
        Right = right;
        Pairs = Backup.Categories.SelectMany(category => left.Entries[category].Keys.Union(right.Entries[category].Keys)
            .Select(key => new Pair(category, left.Entries[category].GetValueOrDefault(key), right.Entries[category].GetValueOrDefault(key)))).ToList();
        // A bookmark's free slots are those that neither backup uses in its publication.
        foreach (var group in Pairs.Where(x => x.Category == "bookmarks").GroupBy(x => (x.Left ?? x.Right)!.Group))
        {
            var occupied = group.SelectMany(x => new[] { x.Left, x.Right }).OfType<Entry>().Select(x => (int)x.Row.Long("Slot")!.Value).ToHashSet();
            freeSlots[group.Key] = Enumerable.Range(0, 10).Where(x => !occupied.Contains(x)).ToArray();
        }
    }

    public Backup Left { get; }
    public Backup Right { get; }
    public List<Pair> Pairs { get; }

    public BridgeEvent Analysis()
    {
        var categories = Backup.Categories.ToDictionary(x => x, x => new AutomaticCounts
        {
            LeftOnly = Pairs.Count(p => p.Category == x && p.Right == null),
            Common = Pairs.Count(p => p.Category == x && p.IsCommon),
            RightOnly = Pairs.Count(p => p.Category == x && p.Left == null)
        });
        var conflicts = Backup.Categories.ToDictionary(x => x, x => Pairs.Count(p => p.Category == x && p.IsConflict));
        return new BridgeEvent
        {
            Type = "result",
            ConflictCount = conflicts.Values.Sum(),
            ConflictCounts = conflicts,
            AutomaticMerge = new AutomaticMergeStats { LeftOnly = categories.Values.Sum(x => x.LeftOnly), Common = categories.Values.Sum(x => x.Common), RightOnly = categories.Values.Sum(x => x.RightOnly), Categories = categories }
        };
    }

    /// <summary>The slot where the right bookmark already stands on the left, apart from its slot.</summary>
    public static int? ExistingSlot(Pair pair, Backup left)
    {
        static string WithoutSlot(Entry entry) { var copy = entry.Tuple.DeepClone(); copy["model"]!.AsObject().Remove("slot"); return copy.ToJsonString(); }
        var right = WithoutSlot(pair.Right!);
        return left.Entries["bookmarks"].Values.Where(x => x.Group == pair.Right!.Group && WithoutSlot(x) == right).Select(x => (int?)x.Row.Long("Slot")).FirstOrDefault();
    }

    private int[] RemainingSlots(string group) => freeSlots.GetValueOrDefault(group, []).Skip(bothInGroup.GetValueOrDefault(group)).ToArray();

    public bool CanKeepBoth(Pair pair) => pair.Category switch
    {
        "inputFields" => false,
        "bookmarks" => RemainingSlots(pair.Right!.Group).Length > 0 || ExistingSlot(pair, Left) != null,
        _ => true
    };

    /// <summary>Decides by the category policies; the conflicts left over go to review, in list order.</summary>
    public List<Pair> ApplyPolicies(Dictionary<string, string> policies)
    {
        foreach (var pair in Pairs.Where(x => x.IsConflict))
            pair.Choice = policies.GetValueOrDefault(pair.Category) switch
            {
                "chooseLeft" => "leftSide",
                "chooseRight" => "rightSide",
                "chooseBoth" when CanKeepBoth(pair) => Both(pair),
                "chooseNewest" when pair.Category == "notes" => Newer(pair.Right!) > Newer(pair.Left!) ? "rightSide" : "leftSide",
                _ => null
            };
        return Pairs.Where(x => x.IsConflict && x.Choice == null).ToList();

        static DateTimeOffset Newer(Entry entry) => DateTimeOffset.TryParse(entry.Row.Text("LastModified"), out var date) ? date : DateTimeOffset.MinValue;
    }

    private string Both(Pair pair)
    {
        if (pair.Category == "bookmarks") bothInGroup[pair.Right!.Group] = bothInGroup.GetValueOrDefault(pair.Right.Group) + 1;
        return "both";
    }

    public void Resolve(List<Pair> review, Dictionary<string, string> choices, Dictionary<string, NoteTextEdits> edits)
    {
        foreach (var pair in review)
        {
            var choice = choices.GetValueOrDefault(pair.Key);
            pair.Choice = choice is "leftSide" or "rightSide" or "both" ? choice : throw new InvalidDataException($"Für {pair.Key} fehlt eine Entscheidung.");
            pair.Edits = edits.GetValueOrDefault(pair.Key);
        }
    }

    /// <summary>Hands out the free slots of a publication to its "both" bookmarks in list order.</summary>
    public Dictionary<Pair, int?> BookmarkSlots()
    {
        var used = new Dictionary<string, int>();
        var slots = new Dictionary<Pair, int?>();
        foreach (var pair in Pairs.Where(x => x.Category == "bookmarks" && x.Choice == "both"))
        {
            var index = used.GetValueOrDefault(pair.Right!.Group);
            used[pair.Right.Group] = index + 1;
            var free = freeSlots[pair.Right.Group];
            slots[pair] = ExistingSlot(pair, Left) != null ? null : index < free.Length ? free[index] : throw new InvalidDataException("Für ein weiteres Lesezeichen ist kein Platz frei.");
        }
        return slots;
    }

    public BridgeEvent Item(Pair pair)
    {
        var item = new BridgeEvent
        {
            Type = "conflict",
            Key = pair.Key,
            Category = pair.Category,
            Left = pair.Left == null ? default : JsonSerializer.SerializeToElement(pair.Left.Tuple),
            Right = pair.Right == null ? default : JsonSerializer.SerializeToElement(pair.Right.Tuple)
        };
        if (!pair.IsConflict) return item;
        var canKeepBoth = CanKeepBoth(pair);
        ProposalEntry Proposed(string source, string status, JsonNode tuple) => new() { Source = source, Status = status, Data = JsonSerializer.SerializeToElement(tuple) };
        switch (pair.Category)
        {
            case "notes":
                var merged = pair.Left!.Tuple.DeepClone();
                merged["model"]!["content"] = NoteTextMerger.Merge(pair.Left.Row.Text("Content"), pair.Right!.Row.Text("Content"));
                return item with { CanKeepBoth = true, KeepBothHint = "Beide Texte werden zu einer Notiz zusammengeführt.", KeepBothProposal = new() { Available = true, Summary = "Beide Notiztexte werden zu einer Notiz zusammengeführt; doppelte Absätze erscheinen einmal.", Entries = [Proposed("both", "Zusammengeführt", merged)] } };
            case "inputFields":
                return item with { KeepBothHint = "Ein Eingabefeld hat nur einen Wert. Wähle die linke oder die rechte Version." };
            case "bookmarks":
                var group = pair.Right!.Group;
                var remaining = RemainingSlots(group);
                var existing = ExistingSlot(pair, Left);
                var moved = pair.Right.Tuple.DeepClone();
                if ((existing ?? remaining.FirstOrDefault(-1)) is var slot and >= 0) moved["model"]!["slot"] = slot;
                var occupied = Enumerable.Range(0, 10).Except(freeSlots[group]).ToArray();
                return item with
                {
                    CanKeepBoth = canKeepBoth,
                    KeepBothHint = canKeepBoth ? "Der rechte Eintrag kommt auf einen freien Lesezeichenplatz derselben Publikation." : "Alle 10 Lesezeichenplätze dieser Publikation sind belegt.",
                    KeepBothGroup = group,
                    KeepBothCapacity = remaining.Length,
                    KeepBothProposal = new() { Available = canKeepBoth, Summary = $"{remaining.Length} freie Lesezeichenplätze", Entries = [Proposed("left", "Bleibt auf seinem Platz", pair.Left!.Tuple), Proposed("right", "Auf einen freien Platz", moved)], OccupiedSlots = occupied, FreeSlots = remaining, ExistingSlot = existing }
                };
            default:
                var what = pair.Category == "markings" ? "Beide Markierungen bleiben erhalten; die rechte erhält eine neue Kennung." : "Beide Einträge bleiben in der Playlist.";
                return item with { CanKeepBoth = true, KeepBothHint = what, KeepBothProposal = new() { Available = true, Summary = what, Entries = [Proposed("left", "Bleibt erhalten", pair.Left!.Tuple), Proposed("right", pair.Category == "markings" ? "Mit neuer Kennung" : "Als weiterer Eintrag", pair.Right!.Tuple)] } };
        }
    }
}
