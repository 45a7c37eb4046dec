/*
 * Gathers the fields of all bridge event kinds into one flat record; members left unset keep their
 * defaults of null, zero, false or an empty Type.
 */
using System.Text.Json;

namespace SelroVia.Core;

/// <summary>One event line, as the bridge writes it to its standard output.</summary>
public sealed record BridgeEvent
{
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string Type { get; init; } = "";
    public string? Message { get; init; }
    public int Progress { get; init; }
    public string? Side { get; init; }
    public BackupStats? Stats { get; init; }
    public string? Key { get; init; }
    public string? Category { get; init; }
    /// <summary>
    /// When unset, Left and Right are default JsonElement values whose ValueKind is Undefined, so
    /// check it before reading them.
    /// </summary>
    public JsonElement Left { get; init; }
    public JsonElement Right { get; init; }
    public string[]? ChangedFields { get; init; }
    public string? Output { get; init; }
    public bool? Equal { get; init; }
    public bool CanKeepBoth { get; init; }
    public string? KeepBothHint { get; init; }
    public string? KeepBothGroup { get; init; }
    public int KeepBothCapacity { get; init; }
    /// <summary>
    /// Nested events of this same record type, so one event can carry several conflicts.
    /// </summary>
    public BridgeEvent[]? Conflicts { get; init; }
    public KeepBothProposal? KeepBothProposal { get; init; }
    public int ConflictCount { get; init; }
    public Dictionary<string, int>? ConflictCounts { get; init; }
    public AutomaticMergeStats? AutomaticMerge { get; init; }
    public BackupInspection? Inspection { get; init; }
    public InspectionPage? TableData { get; init; }
}
