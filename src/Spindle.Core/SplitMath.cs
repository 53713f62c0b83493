namespace Spindle.Core;

/// <summary>
/// One portion of an entry's time: how much of it, and where that portion belongs. A
/// single-destination entry yields one allocation that covers all of it.
/// </summary>
public sealed record TimeAllocation(Guid? ProjectId, Guid? TaskId, bool IsBillable, long Seconds);

/// <summary>
/// Divides time among split destinations. Pure functions. Allocation is exact: no second
/// is invented or lost to rounding.
/// </summary>
public static class SplitMath
{
    /// <summary>
    /// Divides <paramref name="seconds"/> in the proportions of <paramref name="percents"/>
    /// (whole percents, summing to 100), largest remainders taking the leftover seconds.
    /// Carried out in whole hundreds of seconds and a remainder.
    /// </summary>
    public static long[] Allocate(long seconds, IReadOnlyList<int> percents)
    {
        // Negative time is refused. Zero seconds gives every destination 0.
        ArgumentOutOfRangeException.ThrowIfNegative(seconds);
        // With no destinations the result is empty, however many seconds there are.
        if (percents.Count == 0)
        {
            return [];
        }

        // A zero or negative share is refused, as is any total other than 100 (for example 50/40).
        if (percents.Any(p => p <= 0) || percents.Sum() != 100)
        {
            throw new ArgumentException(
                "Split percentages must be positive and add up to 100.", nameof(percents));
        }

        // seconds * percent / 100, carried out as whole hundreds and a remainder so the
        // intermediate stays small however long the entry runs.
        var values = new long[percents.Count];
        var remainders = new long[percents.Count];
        long allocated = 0;
        for (var i = 0; i < percents.Count; i++)
        {
            var hundreds = Math.DivRem(seconds, 100, out var secondsLeft);
            // secondsLeft is under 100 and the percent at most 100, so the product stays under
            // 10000. Each remainder is in 0..99. Example: 1001 s at 33/33/34 gives 330, 330, 340
            // with remainders 33, 33, 34.
            values[i] = hundreds * percents[i] + Math.DivRem(secondsLeft * percents[i], 100, out remainders[i]);
            allocated += values[i];
        }

        // Hand the seconds the division could not place to the largest remainders,
        // lowest destination first among equals.
        var leftover = seconds - allocated;
        // The remainders sum to leftover × 100, and each is under 100. So leftover is under the
        // number of destinations, and no index is taken twice. Continuing the example, leftover is
        // 1 and goes to index 2, giving 330, 330, 341, which sums to 1001.
        foreach (var index in Enumerable.Range(0, values.Length)
            .OrderByDescending(i => remainders[i])
            .ThenBy(i => i)
            .Take((int)leftover))
        {
            values[index]++;
        }

        return values;
    }

    /// <summary>
    /// How <paramref name="seconds"/> of <paramref name="entry"/> divides among its
    /// destinations: a single allocation when nothing is divided.
    /// </summary>
    public static IReadOnlyList<TimeAllocation> Divide(TimeEntryResponse entry, long seconds)
    {
        // No shares, or a single one, means a single destination. The entry's own ProjectId,
        // TaskId and IsBillable are used, and a lone share's fields are ignored.
        if (entry.Shares.Length < 2)
        {
            return [new TimeAllocation(entry.ProjectId, entry.TaskId, entry.IsBillable, seconds)];
        }

        // Values follow share order, so index i belongs to Shares[i]. Allocate throws if the
        // shares' percents are not positive or don't add to 100.
        var values = Allocate(seconds, entry.Shares.Select(s => s.Percent).ToArray());
        return entry.Shares
            .Select((share, i) => new TimeAllocation(
                share.ProjectId, share.TaskId, share.IsBillable, values[i]))
            .ToArray();
    }

    /// <summary>Whether an entry's shares carry their own descriptions at all.</summary>
    public static bool DescribesParts(TimeEntryResponse entry) =>
        entry.Shares.Length > 1 && entry.Shares.Any(s => s.Description is not null);

    /// <summary>
    /// The descriptions given, joined: the non-empty ones, trimmed, taken in order, and
    /// separated by <c>"; "</c>.
    /// </summary>
    public static string JoinDescriptions(IEnumerable<string?> descriptions) =>
        string.Join(
            "; ",
            descriptions
                .Select(d => d?.Trim())
                .Where(d => !string.IsNullOrEmpty(d)));

    /// <summary>
    /// What to send for an entry whose description is being changed. A single destination
    /// carries no part description. With several, the parts are described as the caller
    /// chose, or, when no choice was made, as the existing entry already describes them
    /// while its description is unchanged; described parts make the description the join
    /// of theirs.
    /// </summary>
    public static (TimeShareResponse[] Shares, string Description) Described(
        TimeShareResponse[] shares, string description, bool? describeParts, TimeEntryResponse? existing)
    {
        // Trimmed first, so both the comparison with existing.Description and the returned text
        // use the trimmed form.
        description = description.Trim();
        if (shares.Length < 2)
        {
            // A single destination never carries a part description. The entry's description is
            // sent as given.
            return ([.. shares.Select(s => s with { Description = null })], description);
        }

        // Whether the entry being changed describes its parts, and how: the caller's
        // choice, or - since none was made - whatever the entry already does, as long as
        // its description is unchanged.
        var kept = describeParts is not null || existing is null || !DescribesParts(existing)
            || description != existing.Description
            ? null
            : existing.Shares
                .GroupBy(s => (s.ProjectId, s.TaskId))
                .ToDictionary(g => g.Key, g => g.First().Description);

        // true keeps the caller's part text trimmed, turning null into "", which still counts as
        // described. false clears it. With no choice, each share copies the existing share with
        // the same project and task (the first one, if several match). A pair the existing entry
        // lacks gets "".
        var result = shares.Select(s => s with
        {
            Description = describeParts switch
            {
                true => s.Description?.Trim() ?? "",
                false => null,
                null => kept is null ? null : kept.GetValueOrDefault((s.ProjectId, s.TaskId))?.Trim() ?? "",
            },
        })
            .ToArray();

        // Once any share is described, even as "", the description becomes the join of the parts
        // and replaces the one given. Parts "Fix login", "" and "Review" give "Fix login; Review".
        // If every part is empty, the description is "".
        return result.Any(s => s.Description is not null)
            ? (result, JoinDescriptions(result.Select(s => s.Description)))
            : (result, description);
    }
}
