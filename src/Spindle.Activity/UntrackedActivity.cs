namespace Spindle.Activity;

/// <summary>
/// Start and End are Unix milliseconds. The range is half-open, so an instant at End falls outside
/// it.
/// </summary>
public readonly record struct TimeRange(long Start, long End)
{
    public long Duration => End - Start;

    /// <summary>
    /// Ranges that only touch give a zero-length range rather than null, so callers drop those by
    /// checking Duration &gt; 0.
    /// </summary>
    public TimeRange? Intersect(TimeRange other)
    {
        var start = Math.Max(Start, other.Start);
        var end = Math.Min(End, other.End);
        return end >= start ? new TimeRange(start, end) : null;
    }

    public bool Contains(long at) => at >= Start && at < End;
}

/// <summary>
/// A stretch of attention that no covered work accounts for, with the projects
/// it went to and the attention that went to none.
/// </summary>
public sealed record UntrackedStretch(
    TimeRange Range,
    IReadOnlyList<Guid> Projects,
    long Unlinked)
{
    public bool Equals(UntrackedStretch? other) =>
        other is not null &&
        Range == other.Range &&
        Projects.SequenceEqual(other.Projects) &&
        Unlinked == other.Unlinked;

    public override int GetHashCode() => HashCode.Combine(Range, Projects.Count, Unlinked);
}

/// <summary>An uncovered run of attention in one repository.</summary>
public sealed record UntrackedRun(AgentRepository Repository, TimeRange Range);

public static class UntrackedActivity
{
    /// <summary>
    /// Agent time separates short tasks. Separate commits do not, because several
    /// projects have checkpointing hooks that commit while work continues.
    /// </summary>
    public const long JoinGap = 20 * 60 * 1000;

    /// <summary>
    /// Stretches shorter than Shortest are dropped. A repository's pieces are joined across gaps of
    /// up to RunGap.
    /// </summary>
    public const long Shortest = 5 * 60 * 1000;
    public const long RunGap = 5 * 60 * 1000;

    /// <summary>
    /// How close a stretch's end must come to the moment it is judged against to
    /// count as running up to it.
    /// </summary>
    public const long Reach = 5 * 60 * 1000;

    /// <summary>
    /// How much attention there must have been for a stretch still under way to be
    /// reported rather than held back as not having anything to show yet.
    /// </summary>
    public const long OngoingAttention = 15 * 60 * 1000;

    /// <summary>
    /// The range is clipped at now, so nothing after now counts. A range that ends at or before its
    /// start yields no stretches.
    /// </summary>
    public static List<TimeRange> Stretches(
        IEnumerable<AttentionSegment> attention, IEnumerable<TimeRange> covered,
        TimeRange range, long now)
    {
        var end = Math.Min(range.End, now);
        if (end <= range.Start) return [];

        var bounds = new TimeRange(range.Start, end);
        // Merge also sorts the blocks by start, which Subtract depends on.
        var blocks = Merge(covered.Select(c => c.Intersect(bounds)).OfType<TimeRange>(), 0);
        var reach = new List<TimeRange>();

        foreach (var segment in attention)
        {
            if (new TimeRange(segment.Start, segment.End).Intersect(bounds) is not { Duration: > 0 } run) continue;

            reach.AddRange(Subtract(blocks, run));
        }

        // Joined across short gaps, but never over time that is tracked.
        return Merge(reach, JoinGap).SelectMany(s => Subtract(blocks, s)).Where(s => s.Duration >= Shortest).ToList();
    }

    /// <summary>
    /// The attention runs in a stretch, grouped by repository, with the covered
    /// blocks taken out and each repository's pieces merged across short gaps.
    /// </summary>
    public static List<UntrackedRun> Runs(
        IEnumerable<AttentionSegment> attention, IEnumerable<TimeRange> covered, TimeRange stretch)
    {
        var blocks = Merge(covered.Select(c => c.Intersect(stretch)).OfType<TimeRange>(), 0);
        var reach = new Dictionary<string, (AgentRepository Repository, List<TimeRange> Reach)>(StringComparer.Ordinal);

        foreach (var segment in attention)
        {
            if (new TimeRange(segment.Start, segment.End).Intersect(stretch) is not { Duration: > 0 } run) continue;

            // Segments without a repository share one key. That bucket's Repository can be null,
            // which the sort below allows for.
            var repository = segment.Repository?.Identity ?? "";
            if (!reach.TryGetValue(repository, out var bucket))
                reach[repository] = bucket = (segment.Repository!, []);

            bucket.Reach.AddRange(Subtract(blocks, run));
        }

        return reach.Values.SelectMany(r =>
            Merge(r.Reach, RunGap).Select(range => new UntrackedRun(r.Repository, range)))
            .OrderBy(r => r.Range.Start).ThenBy(r => r.Repository?.Name ?? "", StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Input order does not matter. With gap 5, [0,10) and [15,20) become [0,20); with gap 4 they
    /// stay apart.
    /// </summary>
    public static List<TimeRange> Merge(IEnumerable<TimeRange> ranges, long gap)
    {
        var result = new List<TimeRange>();
        foreach (var range in ranges.OrderBy(r => r.Start))
        {
            // Equal boundaries are equal times.
            if (result.Count > 0 && range.Start - result[^1].End <= gap)
                result[^1] = new TimeRange(result[^1].Start, Math.Max(result[^1].End, range.End));
            else result.Add(range);
        }
        return result;
    }

    /// <summary>The range less the covered blocks: whatever of it is uncovered.</summary>
    public static List<TimeRange> Subtract(IReadOnlyList<TimeRange> blocks, TimeRange range)
    {
        var result = new List<TimeRange>();
        var at = range.Start;
        foreach (var block in blocks.Where(b => b.End > range.Start && b.Start < range.End))
        {
            if (block.End <= at) continue;
            if (block.Start > at) result.Add(new TimeRange(at, block.Start));
            at = Math.Max(at, block.End);
        }
        if (at < range.End) result.Add(new TimeRange(at, range.End));
        return result.Where(r => r.Duration > 0).ToList();
    }

    public static List<UntrackedStretch> Stretches(
        IReadOnlyList<AttentionSegment> attention, IReadOnlyList<TimeRange> covered,
        TimeRange range, long now, Func<AgentRepository, Guid?> project)
        => Stretches(attention, covered, range, now, Placing(project));

    /// <summary>
    /// A segment that place maps to null counts as unlinked attention rather than going to any
    /// project.
    /// </summary>
    public static List<UntrackedStretch> Stretches(
        IReadOnlyList<AttentionSegment> attention, IReadOnlyList<TimeRange> covered,
        TimeRange range, long now, Func<AttentionSegment, Guid?> place)
    {
        return Stretches(attention, covered, range, now).Select(stretch =>
        {
            var (placed, unlinked) = Attended(attention, covered, stretch, place);
            // Order each row's projects at the moment the rows are built: by their
            // attention, ties by id. Dictionary enumeration order is unspecified.
            var projects = placed.OrderByDescending(a => a.Value)
                .ThenBy(a => a.Key.ToString(), StringComparer.Ordinal).Select(a => a.Key).ToList();
            return new UntrackedStretch(stretch, projects, unlinked);
        }).ToList();
    }

    internal static (Dictionary<Guid, long> Placed, long Unlinked) Attended(
        IReadOnlyList<AttentionSegment> attention, IReadOnlyList<TimeRange> covered,
        TimeRange range, Func<AttentionSegment, Guid?> place)
    {
        var blocks = Merge(covered.Select(c => c.Intersect(range)).OfType<TimeRange>(), 0);
        var placed = new Dictionary<Guid, long>();
        long unlinked = 0;
        foreach (var segment in attention)
        {
            if (new TimeRange(segment.Start, segment.End).Intersect(range) is not { Duration: > 0 } run) continue;
            // Only the part of the segment outside covered blocks counts toward a project or
            // toward the unlinked total.
            var attributed = Subtract(blocks, run).Sum(r => r.Duration);
            if (segment.Repository is { } repository && place(segment) is { } id)
                placed[id] = placed.GetValueOrDefault(id) + attributed;
            else unlinked += attributed;
        }
        return (placed, unlinked);
    }

    /// <summary>
    /// How far the surfaced stretch, wherever it starts, can be brought back.
    /// </summary>
    public static UntrackedStretch? EarlierStart(
        long start, IReadOnlyList<AttentionSegment> attention, IReadOnlyList<TimeRange> covered,
        long notBefore, Func<AgentRepository, Guid?> project)
        => EarlierStart(start, attention, covered, notBefore, Placing(project));

    /// <summary>
    /// Now is set to start, so nothing past start is counted. The stretch must end within Reach of
    /// start.
    /// </summary>
    public static UntrackedStretch? EarlierStart(
        long start, IReadOnlyList<AttentionSegment> attention, IReadOnlyList<TimeRange> covered,
        long notBefore, Func<AttentionSegment, Guid?> place)
    {
        if (notBefore >= start) return null;

        // Only the stretch next to it counts: one earlier still, with attention
        // in between, is further back than where this one begins.
        var before = Stretches(attention, covered, new TimeRange(notBefore, start), start, place)
            .LastOrDefault();
        if (before is null || start - before.Range.End > Reach) return null;

        // The start is floored to a whole minute but never moved before notBefore. For example,
        // 10:12:40 becomes 10:12:00.
        var reaching = Math.Max(notBefore, WholeMinute(before.Range.Start));
        // A move of less than a minute is not offered.
        return start - reaching < 60000L ? null : before with { Range = new TimeRange(reaching, before.Range.End) };
    }

    /// <summary>
    /// Work still in progress, taken before Spindle has an entry for it: attention
    /// running past the last tracked end through to now, lasting long enough to be a
    /// choice of work rather than something just beginning.
    /// </summary>
    public static UntrackedStretch? Ongoing(
        IReadOnlyList<AttentionSegment> attention, IReadOnlyList<TimeRange> covered,
        long notBefore, long now, Func<AgentRepository, Guid?> project, long least = OngoingAttention)
        => Ongoing(attention, covered, notBefore, now, Placing(project), least);

    /// <summary>
    /// A stretch is only offered when its end is within Reach of now and its leading project has at
    /// least least of attention.
    /// </summary>
    public static UntrackedStretch? Ongoing(
        IReadOnlyList<AttentionSegment> attention, IReadOnlyList<TimeRange> covered,
        long notBefore, long now, Func<AttentionSegment, Guid?> place, long least = OngoingAttention)
    {
        if (notBefore >= now) return null;
        if (Stretches(attention, covered, new TimeRange(notBefore, now), now, place).LastOrDefault() is not { } last)
            return null;
        if (now - last.Range.End > Reach || last.Projects.Count == 0) return null;

        // The leading project needs enough attention of its own.
        if (Attended(attention, covered, last.Range, place).Placed.GetValueOrDefault(last.Projects[0]) < least)
            return null;

        // The same floor the committed lead-in is given.
        var from = Math.Max(notBefore, WholeMinute(last.Range.Start));
        return last with { Range = new TimeRange(from, last.Range.End) };
    }

    /// <summary>
    /// Places a segment by its repository's project; a segment with no repository
    /// has none.
    /// </summary>
    static Func<AttentionSegment, Guid?> Placing(Func<AgentRepository, Guid?> project)
        => segment => segment.Repository is { } repository ? project(repository) : null;

    /// <summary>
    /// Math.Floor rounds negative times toward earlier. For example, 125000 becomes 120000 and
    /// -30000 becomes -60000.
    /// </summary>
    static long WholeMinute(long at) => (long)Math.Floor(at / 60000.0) * 60000L;
}
