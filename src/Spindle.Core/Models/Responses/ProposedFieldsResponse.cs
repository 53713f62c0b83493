namespace Spindle.Core;


/// <summary>
/// A summary of the fields an agent proposes for an entry.
/// </summary>
public sealed record ProposedFieldsResponse {
    /// <summary>
    /// The moment the proposed entry would begin.
    /// </summary>
    public DateTimeOffset? Start { get; init; }

    /// <summary>
    /// The moment the proposed entry would end.
    /// </summary>
    public DateTimeOffset? Stop { get; init; }

    /// <summary>
    /// The recorded description of the proposed entry.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// The project and task and the shares that comprise the proposed entry's work snapshot,
    /// or <see langword="null"/> if it has none.
    /// </summary>
    public ProposedWorkResponse? Work { get; init; }
}


/// <summary>
/// A summary of the project, task, billability, and shares an agent proposes for an entry.
/// </summary>
public sealed record ProposedWorkResponse {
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
