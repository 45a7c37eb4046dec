namespace SelroVia.Core;

/// <summary>Proposal for keeping both sides.</summary>
public sealed record KeepBothProposal
{
    /// <summary>Whether the proposal can be used.</summary>
    public bool Available { get; init; }
    /// <summary>Summary of the proposal.</summary>
    public string Summary { get; init; } = "";
    /// <summary>Entries to be written.</summary>
    public ProposalEntry[] Entries { get; init; } = Array.Empty<ProposalEntry>();
    /// <summary>Occupied slots.</summary>
    public int[] OccupiedSlots { get; init; } = Array.Empty<int>();
    /// <summary>Free slots.</summary>
    public int[] FreeSlots { get; init; } = Array.Empty<int>();
    /// <summary>The matching existing slot, or null.</summary>
    public int? ExistingSlot { get; init; }
}
