namespace Spindle.Core;

/// <summary>A proposal that was answered: saved, applied or discarded, and the entry it ended in.</summary>
public sealed record ProposalOutcomeResponse
{
    public Guid Id { get; init; }
    /// <summary>
    /// Empty unless set. The type does not limit which states can appear here.
    /// </summary>
    public string State { get; init; } = "";
    public Guid? EntryId { get; init; }
}

/// <summary>Returned by applying a proposal: the entry as it now is.</summary>
public sealed record AppliedAgentProposalResponse
{
    /// <summary>
    /// Required, so a response without the entry cannot be built.
    /// </summary>
    public required TimeEntryResponse Entry { get; init; }
}
