/*
 * Immutable record of an optional project, task, billable flag and tags, which default to empty.
 */
namespace Spindle.Windows.Views;

public sealed record EntryDraft
{
    public Guid? ProjectId { get; init; }
    public Guid? TaskId { get; init; }
    public Guid[] TagIds { get; init; } = [];
    public bool? IsBillable { get; init; }
}
