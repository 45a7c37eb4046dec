namespace SelroVia.Core;

/// <summary>Counters of automatic merging for one category; Total is derived from the sum.</summary>
public sealed record AutomaticCounts
{
    /// <summary>
    /// Total applies the same sum to each category.
    /// </summary>
    public int LeftOnly { get; init; }
    public int Common { get; init; }
    public int RightOnly { get; init; }

    /// <summary>Automatic total.</summary>
    public int Total => LeftOnly + Common + RightOnly;
}

/// <summary>Counters of automatic merging, in total and per category.</summary>
public sealed record AutomaticMergeStats
{
    /// <summary>
    /// Total is computed, not stored, so it always equals LeftOnly + Common + RightOnly; for
    /// example, 3, 5 and 2 give 10. No code here makes the Categories counters add up to these.
    /// </summary>
    public int LeftOnly { get; init; }
    public int Common { get; init; }
    public int RightOnly { get; init; }

    /// <summary>Automatic total.</summary>
    public int Total => LeftOnly + Common + RightOnly;

    /// <summary>Counters per category; an empty dictionary when none are given.</summary>
    public Dictionary<string, AutomaticCounts> Categories { get; init; } = new();
}
