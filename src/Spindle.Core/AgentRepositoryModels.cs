namespace Spindle.Core;

/// <summary>A repository as agents' logs name it: its identity (its git origin, or a hash of its path) and its name.</summary>
public sealed record AgentRepositoryDto
{
    public required string Identity { get; init; }
    public required string Name { get; init; }
}

/// <summary>Routes a repository's branches that match <see cref="Pattern"/> to another project.</summary>
public sealed record BranchRuleDto
{
    /// <summary>
    /// Pattern is matched against branch names. The project and the task it routes to are each
    /// optional.
    /// </summary>
    public required string Pattern { get; init; }
    public Guid? ProjectId { get; init; }
    public Guid? TaskId { get; init; }
}
