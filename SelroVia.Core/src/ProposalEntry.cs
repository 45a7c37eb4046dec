/*
 * Holds a proposed entry as source and status text plus raw JSON data.
 */
using System.Text.Json;

namespace SelroVia.Core;

public sealed record ProposalEntry
{
    public string Source { get; init; } = "";
    public string Status { get; init; } = "";
    public JsonElement Data { get; init; }
}
