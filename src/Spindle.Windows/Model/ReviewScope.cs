namespace Spindle.Windows.Model;

// What a review covers: one local day, or the full week containing
// it, as UserTime counts weeks.
public sealed record ReviewScope(DateOnly[] Days)
{
    /// <summary>
    /// Any scope of more than one day counts as a week, including LastSevenDays.
    /// </summary>
    public bool IsWeek => Days.Length > 1;

    public static ReviewScope Day(DateOnly day) => new([day]);

    public static ReviewScope Week(DateOnly day, UserTime time) => new(time.Week(day));

    // The last seven days ending at `day`, inclusive.
    public static ReviewScope LastSevenDays(DateOnly day)
        => new(Enumerable.Range(0, 7).Select(i => day.AddDays(i - 6)).ToArray());

    /// <summary>
    /// Records compare arrays by reference, so days are compared by value here. The hash uses only
    /// the length and first day, which equal scopes always share.
    /// </summary>
    public bool Equals(ReviewScope? other) => other is not null && Days.SequenceEqual(other.Days);
    public override int GetHashCode() => HashCode.Combine(Days.Length, Days.FirstOrDefault());
}
