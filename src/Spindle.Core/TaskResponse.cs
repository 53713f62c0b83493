using System;

namespace Spindle.Core;

/// <summary>
/// Value equality covers every property, so a different TrackedSeconds makes otherwise matching
/// responses unequal.
/// </summary>
public sealed record TaskResponse
{
    public Guid Id { get; init; }
    public Guid ProjectId { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// Nullable, unlike TrackedSeconds, so an absent estimate differs from zero.
    /// </summary>
    public long? EstimateSeconds { get; init; }

    /// <summary>
    /// Marked as complete or not?
    /// </summary>
    public bool IsDone { get; init; }

    /// <summary>
    /// Total time spent on this task, as determined by whoever processed this task.
    /// </summary>
    /// <remarks>
    /// Acquiring the actual value of this is server-specific and often an expensive operation.
    /// </remarks>
    public long TrackedSeconds { get; init; }

    /// <summary>
    /// If non-null, the ID of a timesheet preview/agreement that matches
    /// the information in this task and contains the <see cref="TrackedSeconds"/>
    /// amount of time spent.
    /// </summary>
    public Guid? AgreementId { get; init; }
}
