using System;
using System.Linq;

namespace Spindle.Core;

/// <summary>
/// A time entry as the server returns it. Record equality compares TagIds and Shares by array
/// reference, so two copies with equal contents are not equal. Fewer than two shares means one
/// destination, carried by ProjectId, TaskId and IsBillable. SplitMath.Divide relies on this.
/// </summary>
public sealed record TimeEntryResponse
{
    public Guid Id { get; init; }
    public Guid WorkspaceId { get; init; }

    /// <summary>
    /// Optional comment about this time entry.
    /// </summary>
    public string Description { get; init; } = "";

    /// <summary>
    /// If non-null, the <see cref="ProjectResponse.Id"/> to associate
    /// this time entry with in "reporting" and in calculating time remaining.
    /// </summary>
    /// <remarks>
    /// Consumers should differentiate from this returning <see langword="null"/>
    /// because a server does not support project assignment in time entries vs.
    /// the server <em>does</em> support it, but the value happens to be unset.
    /// </remarks>
    public Guid? ProjectId { get; init; }

    /// <summary>
    /// If non-null, the <see cref="TaskResponse.Id"/> to associate
    /// this time entry with in "reporting" and in calculating time remaining.
    /// </summary>
    /// <remarks>
    /// Consumers should differentiate from this returning <see langword="null"/>
    /// because a server does not support task assignment in time entries vs.
    /// the server <em>does</em> support it, but the value happens to be unset.
    /// 
    /// As of this writing, all servers that support task assignments currently
    /// require other invariants about this property. Namely, they require the
    /// value of this property to be set <em>only</em> when the value of
    /// <see cref="ProjectId"/> is non-null, for one.
    /// </remarks>
    public Guid? TaskId { get; init; }

    /// <summary>
    /// Tag IDs associated with this time entry for "reporting."
    /// </summary>
    public Guid[] TagIds { get; init; } = [];

    /// <summary>
    /// Count this time entry as "billable" time for "reporting?"
    /// </summary>
    public bool IsBillable { get; init; }

    /// <summary>
    /// Time this time entry was started.
    /// All times are expected to be UTC.
    /// </summary>
    public DateTimeOffset Start { get; init; }

    /// <summary>
    /// Time this time entry was stopped (for finished time entries)
    /// or <see langword="null"/> for the single, maximum one running
    /// per user per workspace.
    /// All times are expected to be UTC.
    /// </summary>
    public DateTimeOffset? Stop { get; init; }

    /// <summary>
    /// Breakdown of how much time this time entry represents intended to
    /// be spent on different projects right now.
    /// </summary>
    /// <remarks>
    /// Not all servers support this arbitrary share-spliting and that
    /// is also entirely optional for servers that do support it. A server MUST
    /// represent one-project-per-time-entry by an empty array here OR by an array
    /// with one element its <see cref="TimeShareResponse.Percent"/> of
    /// <c>100</c>.
    /// </remarks>
    public TimeShareResponse[] Shares { get; init; } = [];

    /// <summary>
    /// "Most recent" version identifier for this time entry.
    /// This is expected to be used to detect modifications done
    /// behind the client's back to avoid accidental overwrites of
    /// intentional changes. Simple servers may just use the
    /// <see cref="Guid.ToString()"/> representation of another <see cref="Guid"/>
    /// distinct from the one returned in <see cref="Id"/>.
    /// </summary>
    public string Version { get; init; } = "";
}
