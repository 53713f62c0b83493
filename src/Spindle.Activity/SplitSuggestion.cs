namespace Spindle.Activity;

/// <summary>
/// A split of a range into parts along attention boundaries.
/// </summary>
/// <param name="Parts">The parts in order of earliest attention.</param>
/// <param name="Coverage">The share of the range covered by attention, at most one.</param>
/// <param name="Stretches">The part timeline over the range, on a minute grid.</param>
public sealed record SplitSuggestion(
    IReadOnlyList<SplitSuggestionPart> Parts,
    double Coverage,
    IReadOnlyList<SplitStretch> Stretches)
{
    /// <summary>The smallest share of attention a part may keep.</summary>
    public const double MinimumShare = 0.10;

    /// <summary>The least attention a part may run for.</summary>
    public const long MinimumAttention = 600_000;

    /// <summary>The least time a stretch may run for.</summary>
    public const long MinimumStretch = 600_000;

    /// <summary>The coverage at which a cut is called strong.</summary>
    public const double StrongCoverage = 0.6;

    /// <summary>The prompts each part needs for a strong cut.</summary>
    public const int StrongPrompts = 2;

    /// <summary>The attention each part needs for a strong cut.</summary>
    public const long StrongPartDuration = 600_000;

    /// <summary>The start of the suggested range.</summary>
    public long Start { get; init; }

    /// <summary>The end of the suggested range.</summary>
    public long End { get; init; }

    /// <summary>The pieces that make up the cut, in order.</summary>
    public IReadOnlyList<SplitPiece> Pieces { get; init; } = Array.Empty<SplitPiece>();

    /// <summary>Stretches of the range that no piece covers, in order.</summary>
    public IReadOnlyList<(long Start, long End)> Open { get; init; } = Array.Empty<(long Start, long End)>();

    /// <summary>The prompt times within the range, in time order.</summary>
    public IReadOnlyList<SplitPrompt> Prompts { get; init; } = Array.Empty<SplitPrompt>();

    /// <summary>The fallback target for open pieces.</summary>
    public SplitTarget Fallback { get; init; } = null!;

    /// <summary>The number of prompts against each part.</summary>
    public IReadOnlyDictionary<SplitTarget, int> Touches
        => Prompts.GroupBy(p => p.Target).ToDictionary(g => g.Key, g => g.Count());

    /// <summary>
    /// Reports how strongly a cut holds up: strong when the cover is at least
    /// <see cref="StrongCoverage"/>, every part has at least
    /// <see cref="StrongPrompts"/> prompts against it, and each part ran at
    /// least <see cref="StrongPartDuration"/>. Anything less is weak.
    /// <see cref="Suggest"/> still returns the same cut either way.
    /// </summary>
    public SplitStrength Strength
    {
        get
        {
            // Touches builds a new dictionary on each read, so it is read once.
            var touches = this.Touches;
            // Unattributed time counts toward a part's duration, but a part with no prompts
            // against it is never strong.
            return this.Coverage >= StrongCoverage
                   && this.Parts.All(p =>
                       touches.GetValueOrDefault(p.Target) >= StrongPrompts
                       && p.Attention + p.Unattributed >= StrongPartDuration)
                ? SplitStrength.Strong
                : SplitStrength.Weak;
        }
    }

    /// <summary>
    /// Suggests a split of a range into two to six parts, or null when no clean
    /// cut exists. Parts are taken in order of earliest attention.
    /// <paramref name="project"/> resolves a recovered repository to its
    /// Spindle project, or null when there is none. Open pieces go to
    /// <paramref name="fallback"/>.
    /// </summary>
    public static SplitSuggestion? Suggest(
        long start, long end,
        IReadOnlyList<AttentionSegment> attention,
        Guid? fallback,
        Func<AgentRepository, Guid?> project) =>
        Suggest(start, end, attention, fallback, Placing(project));

    /// <summary>
    /// Suggests a cut with each segment placed by <paramref name="place"/>;
    /// segments placed nowhere count as unlinked attention on their repository.
    /// </summary>
    public static SplitSuggestion? Suggest(
        long start, long end,
        IReadOnlyList<AttentionSegment> attention,
        Guid? fallback,
        Func<AttentionSegment, SplitPlacement?> place)
    {
        // A reversed range becomes empty and yields null.
        end = Math.Max(start, end);
        if (end <= start) return null;

        var pieces = PiecesWithin(start, end, attention, place);

        // Too little attention in the range means the note cannot explain it.
        var covered = pieces.Sum(p => p.End - p.Start);
        // Pieces from repositories worked on in parallel may overlap and each counts, so covered
        // can exceed the range; coverage is capped at one below.
        if (covered < MinimumAttention) return null;

        // Tally per target, by distinct repository, keeping when the first
        // piece started.
        var tallies = new Dictionary<SplitTarget, Tally>();
        foreach (var piece in pieces)
        {
            if (!tallies.TryGetValue(piece.Target, out var tally))
                tallies[piece.Target] = tally = new Tally(piece.Start);

            tally.Attention += piece.End - piece.Start;
            // Repositories keep the order they were first seen, with no duplicates.
            if (!tally.Repositories.Contains(piece.Repository))
                tally.Repositories.Add(piece.Repository);

            tally.First = Math.Min(tally.First, piece.Start);
            // Tasks includes null for untasked pieces, so a part keeps a task only when every
            // piece names the same one.
            tally.Tasks.Add(piece.TaskId);
        }

        // Unattributed attention all goes to the fallback target, when there
        // is one.
        var uncovered = new List<(long Start, long End)>();
        // Pieces are in start order; taking the max keeps a piece nested inside another from
        // moving the cursor back. Pieces 0–10, 2–5, 12–20 in a range 0–25 leave gaps 10–12 and
        // 20–25.
        var cursor = start;
        foreach (var piece in pieces)
        {
            if (piece.Start > cursor) uncovered.Add((cursor, piece.Start));
            cursor = Math.Max(cursor, piece.End);
        }

        if (cursor < end) uncovered.Add((cursor, end));

        SplitTarget? fallbackTarget = fallback is { } id ? SplitTarget.Project(id) : null;
        if (fallbackTarget is not null && uncovered.Count > 0)
        {
            if (!tallies.TryGetValue(fallbackTarget, out var tally))
                tallies[fallbackTarget] = tally = new Tally(uncovered[0].Start);

            // The fallback target gets all uncovered time once, however many gaps there are.
            tally.Unattributed = uncovered.Sum(o => o.End - o.Start);
            tally.First = Math.Min(tally.First, uncovered[0].Start);
        }

        // total is at least covered, which is at least MinimumAttention, so the shares below never
        // divide by zero.
        double total = tallies.Values.Sum(t => t.Attention + t.Unattributed);

        // Keep the targets with at least a tenth of the cover.
        var kept = tallies
            .Where(t => (t.Value.Attention + t.Value.Unattributed) / total >= MinimumShare)
            .OrderBy(t => t.Value.First)
            .ToList();
        if (kept.Count is < 2 or > 6) return null;

        // Weights are whole seconds, rounded half away from zero; Apportion makes the percents sum
        // to exactly 100 over the kept parts.
        var percents = Apportion(kept
            .Select(t => (long)Math.Round((t.Value.Attention + t.Value.Unattributed) / 1000.0,
                MidpointRounding.AwayFromZero))
            .ToList(), 100);

        var parts = kept.Select((t, i) => new SplitSuggestionPart(
                t.Key, t.Value.Repositories,
                t.Value.Attention, t.Value.Unattributed, percents[i])
            { TaskId = t.Value.Tasks.Count == 1 ? t.Value.Tasks.Single() : null })
            .ToList();

        var stretches = StretchesOf(
            pieces.Select(p => (p.Target, p.Start, p.End))
                .Concat(uncovered.Select(o => (o.Start == start ? fallbackTarget! : null!, o.Start, o.End)))
                .OrderBy(t => t.Start)
                .ToList(),
            kept.Select(t => t.Key).ToHashSet(), kept.Where(t => t.Value.Attention > 0).Select(t => t.Key).ToHashSet(),
            start, end);

        var prompts = PromptsWithin(start, end, attention, place);

        return new SplitSuggestion(parts, Math.Min(1, (double)covered / (end - start)), stretches!)
        {
            Start = start,
            End = end,
            Pieces = pieces,
            Open = uncovered,
            Prompts = prompts,
            Fallback = fallbackTarget!
        };
    }

    /// <summary>
    /// Places a segment against the project its repository resolves to, with
    /// no task, or nowhere when it has no repository or no project.
    /// </summary>
    internal static Func<AttentionSegment, SplitPlacement?> Placing(Func<AgentRepository, Guid?> project) =>
        segment => segment.Repository is { } repository && project(repository) is { } projectId
            ? new SplitPlacement(projectId, null)
            : null;

    /// <summary>
    /// Prompts that fall within the range, each against its segment's target,
    /// in time order. Prompts on a segment with no repository are ignored,
    /// matching <see cref="PiecesWithin"/>.
    /// </summary>
    internal static List<SplitPrompt> PromptsWithin(long start, long end,
        IReadOnlyList<AttentionSegment> attention,
        Func<AttentionSegment, SplitPlacement?> place)
    {
        var targets = new Targets(place);
        var prompts = new List<SplitPrompt>();

        foreach (var segment in attention)
        {
            // Prompts are taken over [start, end), as the range is elsewhere.
            var within = segment.Prompts
                .Where(at => at >= start && at < end)
                .ToList();
            if (within.Count == 0) continue;

            // Of is null only for a segment with no repository; unplaced segments come back as
            // unlinked targets and keep their prompts.
            if (targets.Of(segment) is not { } target) continue;

            prompts.AddRange(within
                .Select(at => new SplitPrompt(target.Target, at)));
        }

        // The sort is stable, so prompts at the same instant keep segment order.
        return prompts.OrderBy(p => p.At).ToList();
    }

    /// <summary>
    /// The pieces of attention inside a range, with each repository resolved
    /// to its Spindle project by <paramref name="project"/>.
    /// </summary>
    internal static List<SplitPiece> PiecesWithin(long start, long end,
        IReadOnlyList<AttentionSegment> attention,
        Func<AgentRepository, Guid?> project) => PiecesWithin(start, end, attention, Placing(project));

    /// <summary>
    /// The segments of the timeline inside a range, each placed against
    /// Spindle's tasks, trimmed to the range and dropped when empty. Segments
    /// with no target are left out.
    /// </summary>
    internal static List<SplitPiece> PiecesWithin(long start, long end,
        IReadOnlyList<AttentionSegment> attention,
        Func<AttentionSegment, SplitPlacement?> place)
    {
        var targets = new Targets(place);
        // Bridging looks only at the next segment, so segments must be in start order; placed
        // lines up with ordered by index.
        var ordered = attention.OrderBy(s => s.Start).ToList();
        var placed = ordered.Select(targets.Of).ToList();

        var pieces = new List<SplitPiece>();
        for (var i = 0; i < ordered.Count; i++)
        {
            var segment = ordered[i];
            if (placed[i] is not { } here) continue;

            var (target, taskId) = here;
            if (target is null) continue;

            // Each segment is trimmed to the range; one wholly outside gives no piece.
            var s = Math.Max(segment.Start, start);
            var e = Math.Min(segment.End, end);
            if (e > s) pieces.Add(new SplitPiece(target, s, e, segment.Repository) { TaskId = taskId });

            // A gap before a next segment with the same target is bridged with
            // a piece of that target, keeping the task only when both sides
            // share it.
            if (i + 1 < ordered.Count && placed[i + 1] is { } next
                && next.Target is { } nextTarget
                && nextTarget == target
                && segment.End < ordered[i + 1].Start)
            {
                var gs = Math.Max(segment.End, start);
                var ge = Math.Min(ordered[i + 1].Start, end);
                if (ge > gs) pieces.Add(new SplitPiece(target, gs, ge, segment.Repository)
                    { TaskId = taskId == next.TaskId ? taskId : null });
            }
        }

        return pieces.OrderBy(p => p.Start).ToList();
    }

    /// <summary>
    /// Folds a timeline into one stretch per kept part, merging runs of no
    /// kept part and runs shorter than <see cref="MinimumStretch"/> into a
    /// neighbour. The bounds between stretches are rounded to the minute.
    /// Returns null when the runs do not end up as distinct kept parts that
    /// include every required one, or when rounding collapses a stretch.
    /// </summary>
    private static List<SplitStretch>? StretchesOf(List<(SplitTarget? Target, long Start, long End)> timeline,
        HashSet<SplitTarget> kept, HashSet<SplitTarget> required, long start, long end)
    {
        // Runs of targets that were not kept lose their target, to be merged away.
        var runs = timeline
            .Select(t => (Target: t.Target is not null && kept.Contains(t.Target) ? t.Target : null!, t.Start, t.End))
            .ToList();
        // Adjacent runs of one target are joined first, so a target broken only by its own pieces
        // counts as one run.
        Merge();

        while (runs.Count > 1)
        {
            var small = Enumerable.Range(0, runs.Count)
                .Where(i => runs[i].Target is null || runs[i].End - runs[i].Start < MinimumStretch)
                .ToList();
            if (small.Count == 0) break;

            // Runs with no target are merged away first, then the shortest; equal lengths go to
            // the earlier run.
            var i = small.OrderBy(i => runs[i].Target is not null ? 1 : 0)
                .ThenBy(i => runs[i].End - runs[i].Start).First();
            // A run merges into the one before it, or into the next when it is first.
            var into = i > 0 ? i - 1 : i + 1;
            runs[into] = into < i
                ? runs[into] with { End = runs[i].End }
                : runs[into] with { Start = runs[i].Start };
            runs.RemoveAt(i);
            // Absorbing a run can bring two runs of one target side by side, so they are joined
            // again.
            Merge();
        }

        var parts = runs.Where(r => r.Target is not null).Select(r => r.Target).ToList();
        // Null when one run is left, a run with no target is left, a target holds two separate
        // runs, or a part with real attention was merged away.
        if (runs.Count < 2 || parts.Count != runs.Count || parts.Distinct().Count() != parts.Count
            || !required.IsSubsetOf(parts))
            return null;

        // The outer bounds are exactly start and end; inner bounds round to the nearest minute, so
        // 90_000 ms becomes 120_000.
        var bounds = new List<long> { start };
        bounds.AddRange(runs.Skip(1).Select(r
            => Math.Clamp((long)Math.Round(r.Start / 60_000.0, MidpointRounding.AwayFromZero)
                          * 60_000, start, end)));
        bounds.Add(end);
        // Two bounds rounding to one minute, or an inner bound clamped onto start or end, would
        // give an empty stretch.
        if (bounds.Zip(bounds.Skip(1)).Any(pair => pair.First >= pair.Second))
            return null;

        // Stretches use the bounds, not the raw run times, so they tile the range with no gaps.
        return runs.Select((r, i) => new SplitStretch(r.Target, bounds[i], bounds[i + 1])).ToList();

        void Merge()
        {
            var merged = new List<(SplitTarget Target, long Start, long End)>();
            foreach (var run in runs)
            {
                if (merged.Count > 0 && merged[^1].Target == run.Target)
                    merged[^1] = merged[^1] with { End = run.End };
                else merged.Add(run);
            }

            runs = merged;
        }
    }

    /// <summary>
    /// Apportions a whole total over weights by largest fractional remainder,
    /// taking negative weights as zero and all weights as equal when none is
    /// positive. Ties in the remainder go to the earlier index.
    /// </summary>
    internal static int[] Apportion(IReadOnlyList<long> weights, int total)
    {
        if (weights.Count == 0) return Array.Empty<int>();

        var floored = weights.Select(w => Math.Max(0, w)).ToList();
        var sum = floored.Sum();
        // When no weight is positive every index weighs one.
        var shares = sum > 0 ? floored : floored.Select(_ => 1L).ToList();
        var divisor = sum > 0 ? sum : weights.Count;

        // Floor of each exact share; the remainder is kept to hand out the rest.
        var portions = shares.Select(s => (int)(s * total / divisor)).ToArray();
        var rests = shares.Select(s => s * total % divisor).ToList();

        var leftover = total - portions.Sum();
        // Each floor loses less than one, so leftover is below the count and each index gets at
        // most one more: weights 1, 1, 1 give 33 each, then the leftover 1 goes to index 0, for
        // 34, 33, 33.
        foreach (var index in Enumerable.Range(0, rests.Count)
                     .OrderByDescending(i => rests[i])
                     .ThenBy(i => i)
                     .Take(leftover))
        {
            portions[index]++;
        }

        return portions;
    }

    /// <summary>
    /// Mutable tallies for one target across a range.
    /// </summary>
    private sealed class Tally
    {
        public Tally(long first)
        {
            First = first;
            Repositories = [];
            Tasks = [];
        }

        public long Attention;
        public long Unattributed;
        public long First;
        public readonly List<AgentRepository> Repositories;
        public readonly HashSet<Guid?> Tasks;
    }

    /// <summary>
    /// Resolves a segment's repository to its target and, when the placement
    /// names one, the task it fell against, at most once per repository and
    /// set of branches.
    /// </summary>
    private sealed class Targets(Func<AttentionSegment, SplitPlacement?> place)
    {
        /// <summary>
        /// Placement is asked once per repository and branch list, so segments at different times
        /// with the same ones share a result; place must depend only on those.
        /// </summary>
        private readonly Dictionary<(AgentRepository, string), (SplitTarget Target, Guid? TaskId)?> found = [];

        public (SplitTarget Target, Guid? TaskId)? Of(AttentionSegment segment)
        {
            if (segment.Repository is not { } repository) return null;

            // Branch lists come sorted from AttentionTimeline, so equal sets give equal keys.
            var key = (repository, string.Join('\n', segment.Branches));
            if (!found.TryGetValue(key, out var here))
            {
                var placed = place(segment);
                // Unplaced attention becomes its repository's unlinked target, so it still forms a
                // part of its own.
                found[key] = here = (placed is null ? SplitTarget.Unlinked(repository) : SplitTarget.Project(placed.ProjectId),
                    placed?.TaskId);
            }

            return here;
        }
    }
}
