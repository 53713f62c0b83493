using Spindle.Activity;

namespace Spindle.Windows.Model;

/// <summary>An untracked stretch on a given day, identified by its day and
/// minute.</summary>
public sealed record UntrackedBlock(DateOnly Day, UntrackedStretch Stretch, int Minute)
{
    /// <summary>
    /// Range holds Unix milliseconds, and the result is in UTC.
    /// </summary>
    public DateTimeOffset Start => DateTimeOffset.FromUnixTimeMilliseconds(Stretch.Range.Start);

    public DateTimeOffset End => DateTimeOffset.FromUnixTimeMilliseconds(Stretch.Range.End);

    /// <summary>
    /// The same day and minute always give the same Id.
    /// </summary>
    public string Id => $"{Day:yyyy-MM-dd}|{Minute}";
}
