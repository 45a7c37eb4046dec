namespace SelroVia.Core;

/// <summary>Otomatik birleştirme sayacı kümesi; `total` toplamdan türetilir.</summary>
public sealed record AutomaticCounts
{
    /// <summary>
    /// Total applies the same sum to each category.
    /// </summary>
    public int LeftOnly { get; init; }
    public int Common { get; init; }
    public int RightOnly { get; init; }

    /// <summary>Otomatik toplamı.</summary>
    public int Total => LeftOnly + Common + RightOnly;
}

/// <summary>Otomatik birleştirme sayaçları ve kategori ayrımı.</summary>
public sealed record AutomaticMergeStats
{
    /// <summary>
    /// Total is computed, not stored, so it always equals LeftOnly + Common + RightOnly; for
    /// example, 3, 5 and 2 give 10. No code here makes the Categories counters add up to these.
    /// </summary>
    public int LeftOnly { get; init; }
    public int Common { get; init; }
    public int RightOnly { get; init; }

    /// <summary>Otomatik toplamı.</summary>
    public int Total => LeftOnly + Common + RightOnly;

    /// <summary>Kategori sayaçları; verilmezse boş sözlük.</summary>
    public Dictionary<string, AutomaticCounts> Categories { get; init; } = new();
}
