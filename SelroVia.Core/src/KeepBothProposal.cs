namespace SelroVia.Core;

/// <summary>İki tarafı da koruma önerisi ciriti.</summary>
public sealed record KeepBothProposal
{
    /// <summary>Öneri kullanılabilir mi?</summary>
    public bool Available { get; init; }
    /// <summary>Öneri özeti.</summary>
    public string Summary { get; init; } = "";
    /// <summary>Yapılacak eşleme girdileri.</summary>
    public ProposalEntry[] Entries { get; init; } = System.Array.Empty<ProposalEntry>();
    /// <summary>Dolu yuvalar.</summary>
    public int[] OccupiedSlots { get; init; } = System.Array.Empty<int>();
    /// <summary>Boş yuvalar.</summary>
    public int[] FreeSlots { get; init; } = System.Array.Empty<int>();
    /// <summary>Eşleşen varolan yuva, yoksa null.</summary>
    public int? ExistingSlot { get; init; }
}
