namespace Spindle.Windows.Model;

// How a reviewed item was decided.
public enum ReviewOutcome { Done, Skipped, Taken, Changed, Materialized, NotNow }

// One triaged item, in the order it was triaged. `Title` is the activity name
// at the time; `Changes` is what the decision wrote.
public sealed record ReviewDone(
    ReviewItem Item, ReviewOutcome Outcome, string Title,
    IReadOnlyList<SavedChange> Changes, int Order);

// A notice line for the review, with the ids of the items it concerns.
public sealed record ReviewNotice(string Text, IReadOnlyList<string> Ids, bool IsError = false);

// The current review session's own state: which day-group is selected, the
// notice line, and what has been triaged.
public sealed class ReviewSession
{
    public ReviewNotice? Notice { get; set; }
    /// <summary>
    /// Null when no group is selected.
    /// </summary>
    public string? Selected { get; set; }   // the selected group's day key
    public int SelectedIndex { get; set; }

    // Id → record of items already handled.
    public Dictionary<string, ReviewDone> Done { get; } = [];

    /// <summary>
    /// Counts marks from 1 in the order they happen.
    /// </summary>
    private int order;

    /// <summary>
    /// Keyed by item id. Marking the same item again replaces its record with a new, later order,
    /// so the latest decision wins.
    /// </summary>
    public void Mark(ReviewItem item, ReviewOutcome outcome, string title,
        IReadOnlyList<SavedChange>? changes = null)
        => Done[item.Id] = new ReviewDone(item, outcome, title, changes ?? [], ++order);
}
