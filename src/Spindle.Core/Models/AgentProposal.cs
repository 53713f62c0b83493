/*
 * Immutable response records for agent proposals: a wrapper pairs pending proposals with outcome
 * records, and each proposal carries its workspace, an optional entry id and snapshot, proposed
 * fields, a reason and its timing.
 */
namespace Spindle.Core;

public sealed record AgentProposalsResponse
{
    public AgentProposalResponse[] Pending { get; init; } = Array.Empty<AgentProposalResponse>();
    public ProposalOutcomeResponse[] Outcomes { get; init; } = Array.Empty<ProposalOutcomeResponse>();
}

public sealed record AgentProposalResponse
{
    public Guid Id { get; init; }
    public Guid WorkspaceId { get; init; }
    public Guid? EntryId { get; init; }
    public ProposedEntrySnapshotResponse? Original { get; init; }
    public ProposedFieldsResponse Fields { get; init; } = new();
    public string Reason { get; init; } = "";
    /// <summary>
    /// Client is the only string here with no initializer, so it stays null unless set at
    /// construction.
    /// </summary>
    public string Client { get; init; }
    public DateTimeOffset ProposedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// Both message arrays default to empty rather than null.
    /// </summary>
    public string[] Blocking { get; init; } = Array.Empty<string>();
    public string[] Warnings { get; init; } = Array.Empty<string>();
}
