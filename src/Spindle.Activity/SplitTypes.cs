using System;
using System.Collections.Generic;

namespace Spindle.Activity;

/// <summary>
/// The factories set exactly one side: a project, or, for time that no project claims, the
/// repository it came from.
/// </summary>
public sealed record SplitTarget(Guid? ProjectId, AgentRepository? Repository)
{
    public static SplitTarget Project(Guid projectId) => new(projectId, null);
    public static SplitTarget Unlinked(AgentRepository repository) => new(null, repository);
}
public sealed record SplitSuggestionPart(SplitTarget Target, IReadOnlyList<AgentRepository> Repositories, long Attention, long Unattributed, int Percent)
{
    public Guid? TaskId { get; init; }

    /// <summary>Whether the part names a project, so it can be taken as it is.</summary>
    public bool HasTarget => Target.ProjectId is not null;
}
public sealed record SplitStretch(SplitTarget Target, long Start, long End);
public sealed record SplitPiece(SplitTarget Target, long Start, long End, AgentRepository Repository)
{
    public Guid? TaskId { get; init; }
}
public readonly record struct SplitPrompt(SplitTarget Target, long At);

/// <summary>Where a stretch of attention is placed: a project and, when a branch rule names one, its task.</summary>
public sealed record SplitPlacement(Guid ProjectId, Guid? TaskId);
