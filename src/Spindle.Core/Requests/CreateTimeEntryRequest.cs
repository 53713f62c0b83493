/*
 * Carries the inputs for creating a time entry as an immutable record; every member is init-only,
 * and the nullable ones let a caller leave a value unset.
 */
using System.ComponentModel.DataAnnotations;

namespace Spindle.Core;
public sealed record CreateTimeEntryRequest
{
    public Guid? Id { get; init; }
    public string? Description { get; init; }
    public Guid? ProjectId { get; init; }
    public Guid? TaskId { get; init; }
    public Guid[] TagIds { get; init; }
    public bool? IsBillable { get; init; }
    public TimeShareRequest[] Shares { get; init; }
    public bool? DescribeParts { get; init; }
    public DateTimeOffset? Start { get; init; }
    public DateTimeOffset? Stop { get; init; }
}
