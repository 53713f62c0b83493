namespace Spindle.Core;

/// <summary>A repository an agent has noticed and offers for linking to a
/// project.</summary>
public sealed record RepositoryLinkRequest
{
    /// <summary>The offered repository.</summary>
    public required AgentRepositoryDto Repository { get; init; }

    /// <summary>The project to link to; null when NoProject assigns the
    /// repository to no project at all.</summary>
    public Guid? ProjectId { get; init; }

    /// <summary>True when the offer deliberately assigns the repository to no
    /// project.</summary>
    public bool NoProject { get; init; }

    /// <summary>The branch rules offered along with the repository.</summary>
    public BranchRuleDto[] BranchRules { get; init; } = [];
}

/// <summary>The response to a repository offer: the repository as the server records
/// it, with the resulting branch rules alongside.</summary>
public sealed record RepositoryLinkResponse
{
    /// <summary>The repository identity — its git origin, or a hash of its path.</summary>
    public required string Identity { get; init; }

    /// <summary>The repository's name on the server.</summary>
    public required string Name { get; init; }

    /// <summary>The project the repository is linked to; null when it is not
    /// assigned to one.</summary>
    public Guid? ProjectId { get; init; }

    /// <summary>The workspace carrying the repository.</summary>
    public Guid? WorkspaceId { get; init; }

    /// <summary>The branch rules the server has for the repository.</summary>
    public BranchRuleDto[] BranchRules { get; init; } = [];
}

/// <summary>One part of a split suggestion: where it belongs, the
/// repositories that produced its edits there (0..n), the edit seconds
/// attributed to it and those attributable to no repository, and the billing
/// weight the part is suggested to carry.</summary>
public sealed record SplitSuggestionPartResponse
{
    /// <summary>The target the part places its time in.</summary>
    public required SplitTargetResponse Target { get; init; }

    /// <summary>The repositories that produced the edits there — 0..n.</summary>
    public AgentRepositoryDto[] Repositories { get; init; } = [];

    /// <summary>Edit seconds attributed to this part in the window.</summary>
    public long AttentionSeconds { get; init; }

    /// <summary>Window edits attributable to no repository.</summary>
    public long UnattributedSeconds { get; init; }

    /// <summary>The billing weight.</summary>
    public int Percent { get; init; }
}

/// <summary>A stretch of a split that still spans two targets and awaits a
/// supervisor's decision. Start and End span the stretch.</summary>
public sealed record SplitStretchResponse
{
    /// <summary>The work the stretch really belongs to.</summary>
    public required SplitTargetResponse Target { get; init; }

    /// <summary>Where the stretch begins.</summary>
    public required DateTimeOffset Start { get; init; }

    /// <summary>Where the stretch ends.</summary>
    public required DateTimeOffset End { get; init; }
}

/// <summary>A proposed decomposition of one tracked entry into parts: the
/// parts, how well the tracked edits explain the entry's span (Coverage,
/// 0..1), and any stretches that still span two targets.</summary>
public sealed record SplitSuggestionResponse
{
    /// <summary>The id of the entry the proposal decomposes.</summary>
    public Guid EntryId { get; init; }

    /// <summary>The parts the entry splits into.</summary>
    public SplitSuggestionPartResponse[] Parts { get; init; } = [];

    /// <summary>How well the tracked edits explain the entry's span, 0..1.</summary>
    public decimal Coverage { get; init; }

    /// <summary>Stretches that span two targets.</summary>
    public SplitStretchResponse[] Stretches { get; init; } = [];
}
