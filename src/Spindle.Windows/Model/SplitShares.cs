using Spindle.Core;

namespace Spindle.Windows.Model;

/// <summary>
/// Percent shares for a split — shared by the split caption's divider editor and
/// the detail pane's boundary input.
/// </summary>
public static class SplitShares
{
    public const int MaxParts = 6;
    public const int MinPercent = 1;

    /// Spread <paramref name="total"/> over the positive <paramref name="weights"/> by largest
    /// remainder, each slice then lifted to at least <paramref name="minimum"/>; with no positive
    /// weight the total is split as evenly as it gets.
    public static int[] Apportion(IReadOnlyList<int> weights, int total, int minimum = 0)
    {
        // An empty weight list gives an empty result, whatever the total.
        if (weights.Count == 0) return [];
        // The minimum is set aside first and added back at the end, so each slice ends at least at
        // it and the slices still sum to the total.
        var free = total - minimum * weights.Count;
        var clamped = weights.Select(w => Math.Max(0, w)).ToArray();
        var weightSum = clamped.Sum();
        // If everything is 0, just split it as evenly as it gets.
        var shares = weightSum > 0 ? clamped : clamped.Select(_ => 1).ToArray();
        var divisor = weightSum > 0 ? weightSum : weights.Count;
        var shared = shares.Select(s => s * free / divisor).ToArray(); // floor of each slice
        var rests = shares.Select(s => s * free % divisor).ToArray(); // fractional remainder of each
        var leftover = free - shared.Sum();

        // Leftover units go one each to the largest remainders, ties to the earlier part.
        // Equal(3): 97 free splits 32/32/32 with remainders 1/1/1, so part 0 takes the spare unit,
        // giving 34/33/33 after the minimum.
        foreach (var i in Enumerable.Range(0, rests.Length).OrderByDescending(i => rests[i]).ThenBy(i => i))
        {
            if (leftover <= 0) break;
            shared[i]++;
            leftover--;
        }

        return shared.Select(r => r + minimum).ToArray();
    }

    /// Equal shares folding any remainder onto the earliest parts.
    public static int[] Equal(int count) => Apportion([.. Enumerable.Repeat(1, count)], 100, MinPercent);

    /// The parts' percents once the boundary after part <paramref name="index"/> moves to
    /// <paramref name="position"/>, snapped to <paramref name="step"/> and kept between its
    /// neighbouring boundaries; only the two parts beside the boundary change.
    public static int[] MoveBoundary(IReadOnlyList<int> percents, int index, double position, int step = 1)
    {
        // Position counts in cumulative percent from the left, so the boundary after part index
        // sits at before + percents[index]; index + 1 must be a valid part.
        var before = percents.Take(index).Sum();
        var pair = percents[index] + percents[index + 1];
        // Snapped to the nearest step, e.g. 37.4 with step 5 gives 35.
        var stepped = (int)Math.Round(position / step, MidpointRounding.AwayFromZero) * step;
        // Keeps both parts beside the boundary at 1 or more. For [30,40,30], moving boundary 0 to
        // 72 stops at 69, giving [69,1,30].
        var clamped = Math.Min(before + pair - 1, Math.Max(before + 1, stepped));
        var next = percents.ToArray();
        next[index] = clamped - before;
        next[index + 1] = pair - next[index];
        return next;
    }

    /// Parts apportioned with part <paramref name="index"/> set to <paramref name="value"/>,
    /// the rest sharing the remainder in their own proportion via <see cref="Apportion"/>. Clamped so
    /// every other part keeps at least a percent of its own.
    public static int[] Setting(IReadOnlyList<int> percents, int index, int value)
    {
        // Capped so the other Count - 1 parts can each keep 1%. With three parts, 99 becomes 98.
        var dragged = Math.Min(100 - (percents.Count - 1), Math.Max(MinPercent, value));
        // The other parts keep their proportions over what is left, each at least MinPercent.
        var rest = Apportion([.. percents.Where((_, i) => i != index)], 100 - dragged, MinPercent).ToList();
        // Back at its own position, so part order is unchanged.
        rest.Insert(index, dragged);
        return [.. rest];
    }

    /// <summary>
    /// Another part, each share scaled down so they keep the same shape: what the newcomer
    /// takes is divided between them <i>by</i> their own, ties following the earlier parts.
    /// </summary>
    public static int[] Adding(IReadOnlyList<int> percents)
    {
        // The newcomer takes an even share rounded: 50 beside one part, 33 beside two, 25 beside
        // three.
        var newcomer = (int)Math.Round(100.0 / (percents.Count + 1), MidpointRounding.AwayFromZero);
        var shared = Apportion(percents, 100 - newcomer, MinPercent);
        return [.. shared, newcomer];
    }

    /// <summary>
    /// The remaining parts, each share scaled up so the total stays 100 — no percent lost.
    /// An empty result isn't a split to save, so the caller folds it to non-split.
    /// </summary>
    public static int[] Removing(IReadOnlyList<int> percents, int index)
    {
        var remaining = percents.Where((_, i) => i != index).ToArray();
        // A lone remaining part takes all 100 with no minimum; removing the only part gives an
        // empty array.
        return Apportion(remaining, 100, remaining.Length > 1 ? MinPercent : 0);
    }

    /// A part's integer share of a total, for the share label — rounded, ties away from zero.
    public static int PercentOf(long seconds, long total) => total <= 0
        ? 0
        : (int)Math.Round(seconds * 100.0 / total, MidpointRounding.AwayFromZero);

    /// Minutes allocated to each share (Hamilton apportionment, via <see cref="SplitMath"/>):
    /// percents that don't add up to 100 or hold a non-positive share — as after a boundary drag that
    /// crossed another — give every part zero.
    public static long[] Minutes(long totalMinutes, IReadOnlyList<int> percents) =>
        percents.Sum() != 100 || !percents.All(p => p > 0)
            ? percents.Select(_ => 0L).ToArray()
            : SplitMath.Allocate(Math.Max(0, totalMinutes), percents);

    /// Each of `parts` carries a description — the split describes each one rather than sharing a
    /// single one.
    public static bool DescribesEach(IReadOnlyList<SplitPart> parts) => parts.Count > 1 && parts.Any(p => p.Description is not null);

    /// `parts`' descriptions joined in order into one string via `SplitMath.JoinDescriptions`.
    public static string JoinedDescriptions(IEnumerable<SplitPart> parts) => SplitMath.JoinDescriptions(parts.Select(p => p.Description));

    /// Each of `parts` gets its own description: the given one, trimmed, goes into the
    /// largest part's box (ties to the earliest), the rest get an empty one.
    public static SplitPart[] DescribingEach(IReadOnlyList<SplitPart> parts, string description)
    {
        // Strict > keeps the earliest part on a tie in Percent.
        var largest = Enumerable.Range(0, parts.Count).Aggregate(0, (best, i) => parts[i].Percent > parts[best].Percent ? i : best);
        // The others get "" rather than null, so DescribesEach still counts them as describing
        // each.
        return parts.Select((p, i) => p with { Description = i == largest ? description.Trim() : "" }).ToArray();
    }

    /// `parts` with one shared description across them: every part's own description
    /// cleared, and their descriptions joined into one line.
    public static (SplitPart[], string) SharingOneDescription(IReadOnlyList<SplitPart> parts)
    {
        // Joined before the descriptions are cleared on the next line.
        var joined = JoinedDescriptions(parts);
        return (parts.Select(p => p with { Description = null }).ToArray(), joined);
    }
}
