/*
 * Immutable records describing a suggested time entry and how its time is split into percentage
 * shares across projects and tasks; share requests may leave billability unset, while share
 * responses always carry a definite flag.
 */
namespace Spindle.Core;

public sealed record TimeEntrySuggestion
{
    public string Description { get; init; } = "";
    public Guid? ProjectId { get; init; }
    public Guid? TaskId { get; init; }
    public Guid[] TagIds { get; init; } = [];
    public bool IsBillable { get; init; }
    public TimeShareResponse[] Shares { get; init; } = [];
}

public sealed record TimeShareRequest
{
    public Guid? ProjectId { get; init; }
    public Guid? TaskId { get; init; }
    /// <summary>
    /// Null means billability is not given; the matching response property is non-nullable.
    /// </summary>
    public bool? IsBillable { get; init; }
    public int Percent { get; init; }
    public string? Description { get; init; }
}

public sealed record TimeShareResponse
{
    public Guid? ProjectId { get; init; }
    public Guid? TaskId { get; init; }
    public bool IsBillable { get; init; }
    public int Percent { get; init; }
    public string? Description { get; init; }
}
