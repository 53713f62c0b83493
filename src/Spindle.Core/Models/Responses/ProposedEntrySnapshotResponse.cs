namespace Spindle.Core;


/// <summary>
/// An authoritative snapshot of a fully-mutable entry an agent proposes to change.
/// </summary>
public sealed record ProposedEntrySnapshotResponse {
    /// <summary>
    /// The moment the proposed entry would begin.
    /// </summary>
    public DateTimeOffset Start { get; init; }

    /// <summary>
    /// The moment the proposed entry would end, or <see langword="null"/> if it is running.
    /// </summary>
    public DateTimeOffset? Stop { get; init; }

    /// <summary>
    /// The recorded description of the proposed entry, possibly empty.
    /// </summary>
    public string Description { get; init; } = "";

    /// <summary>
    /// The project the proposed entry is attributed to, or <see langword="null"/> if none.
    /// </summary>
    public Guid? ProjectId { get; init; }

    /// <summary>
    /// The task the proposed entry is attributed to, or <see langword="null"/> if none.
    /// </summary>
    public Guid? TaskId { get; init; }

    /// <summary>
    /// Whether the proposed entry is billable.
    /// </summary>
    public bool IsBillable { get; init; }

    /// <summary>
    /// The shares the proposed entry was attributed across, in an unspecified order.
    /// </summary>
    public TimeShareResponse[] Shares { get; init; } = Array.Empty<TimeShareResponse>();
}
