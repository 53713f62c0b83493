namespace Spindle.Activity;

/// <summary>
/// A correctable split, read from how the work went on after it was worked
/// out. A quiet drift names the projects that stopped while the others kept
/// going; a joined drift names one outside project that took up work after
/// the split's stated end. <see cref="Detect(IReadOnlyList{Guid}, long, long, long, IReadOnlyList{AttentionSegment}, Func{AgentRepository, Guid?})"/>
/// names the drift; <see cref="ContinuingProjects"/> and <see cref="ContinuingPercents"/>
/// give the corrected split.
/// </summary>
public sealed record SplitDrift(IReadOnlyList<Guid> Quiet, Guid? Joined, long At)
{
    /// <summary>
    /// How long a project must go without work past its last piece before it
    /// counts as gone quiet (30 min).
    /// </summary>
    public const long QuietAfter = 1_800_000;

    /// <summary>
    /// How much work of the split's other projects must follow a candidate
    /// stop, within <see cref="QuietAfter"/>, before the stop is believed.
    /// </summary>
    public const long OthersActive = 10 * 60_000;

    /// <summary>
    /// How much work an outside project needs past the stated end to count as
    /// joined; also the grace after a stop past which the other projects must
    /// still show work.
    /// </summary>
    public const long JoinedAfter = 15 * 60_000;

    /// <summary>
    /// Whether the drift is projects going quiet rather than one joining.
    /// </summary>
    public bool IsQuiet => Joined is null;

    public override string ToString() =>
        IsQuiet ? $"quiet {string.Join(",", Quiet)} at {At}" : $"joined {Joined} at {At}";

    /// <summary>
    /// Compares Quiet element by element, so the same projects in another order make a different
    /// drift.
    /// </summary>
    public bool Equals(SplitDrift? other) =>
        other is not null && Quiet.SequenceEqual(other.Quiet) && Joined == other.Joined && At == other.At;

    /// <summary>
    /// Uses only Quiet's count, which stays consistent with the element-wise Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Quiet.Count, Joined, At);

    /// <summary>
    /// Decides, at <paramref name="now"/> — after the stated <paramref name="statedAt"/>
    /// end of a split of the [<paramref name="start"/>, now) stretch among
    /// <paramref name="parts"/> — whether there is a correctable drift, and
    /// which side crossed. Null while nothing past <paramref name="statedAt"/>
    /// contradicts its placements — the common case.
    /// </summary>
    public static SplitDrift? Detect(IReadOnlyList<Guid> parts, long start, long statedAt, long now,
        IReadOnlyList<AttentionSegment> attention, Func<AgentRepository, Guid?> project) =>
        Detect(parts, start, statedAt, now, attention, SplitSuggestion.Placing(project));

    /// <summary>
    /// As above, with the placement of each attention segment given directly.
    /// </summary>
    public static SplitDrift? Detect(IReadOnlyList<Guid> parts, long start, long statedAt, long now,
        IReadOnlyList<AttentionSegment> attention, Func<AttentionSegment, SplitPlacement> place)
    {
        // An empty or reversed window, or no parts, has nothing to correct.
        if (now <= start || parts.Count == 0) return null;
        // Clamps the stated end into [start, now]; a statedAt before start is read as start.
        var stated = Math.Min(Math.Max(statedAt, start), now);
        // Work placed on no project can neither go quiet nor join, so it is dropped here.
        var pieces = SplitSuggestion.PiecesWithin(start, now, attention, place)
            .Where(p => p.Target.ProjectId is not null)
            .Select(p => (Project: p.Target.ProjectId!.Value, p.Start, p.End))
            .ToList();
        // A project listed twice counts once, both as a candidate and in the all-quiet test below.
        var unique = parts.Distinct().ToList();
        var split = unique.ToHashSet();

        // Work of the given projects inside [from, to), as duration.
        long worked(IReadOnlySet<Guid> projects, long from, long to) =>
            pieces.Where(p => projects.Contains(p.Project))
                .Sum(p => Math.Max(0L, Math.Min(p.End, to) - Math.Max(p.Start, from)));

        // A part is quiet when it has had no work for QuietAfter while the
        // split's other projects kept working through that stretch, and still
        // worked past the JoinedAfter grace.
        var candidates = new List<(Guid Project, long Cut)>();
        foreach (var id in unique)
        {
            var mine = pieces.Where(p => p.Project == id).ToList();
            if (mine.Count == 0) continue;
            // Silence is measured from no earlier than the stated end. E.g. last work ends 10:00,
            // stated 10:20: the project counts as quiet only from 10:50.
            var last = Math.Max(mine.Max(p => p.End), stated);
            var others = split.Where(p => p != id).ToHashSet();
            // Needs 30 min of silence, at least 10 min of the others' work in that stretch, and
            // some of their work in its last 15 min.
            if (now - last >= QuietAfter
                && worked(others, last, last + QuietAfter) >= OthersActive
                && worked(others, last + JoinedAfter, last + QuietAfter) > 0)
                candidates.Add((id, last));
        }

        var detected = new List<SplitDrift>();
        // If every part went quiet there is no continuing split, so no quiet drift is reported.
        if (candidates.Count > 0 && candidates.Count < unique.Count)
            // The quiet cut is the last of the candidates' stops.
            if (Cut(candidates.Max(c => c.Cut), start, now) is { } q)
                detected.Add(new SplitDrift(candidates.Select(c => c.Project).ToList(), null, q));

        // An outside project that worked at least JoinedAfter past the stated
        // end joins the split; the earliest such start wins.
        if (split.Count < 6)
        {
            // Only work past the stated end counts, clipped to now.
            var joined = pieces.Where(p => !split.Contains(p.Project) && Math.Min(p.End, now) > Math.Max(p.Start, stated))
                .GroupBy(p => p.Project)
                .Select(g => (Project: g.Key,
                    Worked: g.Sum(p => Math.Min(p.End, now) - Math.Max(p.Start, stated)),
                    Start: g.Min(p => Math.Max(p.Start, stated))))
                .Where(g => g.Worked >= JoinedAfter)
                .OrderBy(g => g.Start).ThenByDescending(g => g.Worked)
                .FirstOrDefault();
            // With no qualifying project, FirstOrDefault yields a default tuple with Worked 0,
            // which this test rejects.
            if (joined.Worked > 0 && Cut(joined.Start, start, now) is { } at)
                detected.Add(new SplitDrift(Array.Empty<Guid>(), joined.Project, at));
        }

        // The earlier drift wins; on a tie the quiet one, added first, is kept because OrderBy is
        // stable.
        return detected.OrderBy(d => d.At).FirstOrDefault();
    }

    /// <summary>
    /// Rounds a cut to a whole minute, or null when rounding lands it at or
    /// past either end of the window — a cut at the boundary splits nothing.
    /// </summary>
    private static long? Cut(long at, long start, long end)
    {
        // 90_000 ms is 1.5 min, which rounds away from zero to 2 min, giving 120_000.
        var minute = (long)Math.Round(at / 60_000.0, MidpointRounding.AwayFromZero) * 60_000;
        return start < minute && minute < end ? minute : null;
    }

    /// <summary>
    /// The percentages for <see cref="ContinuingProjects"/>: for a quiet one,
    /// the remaining parts' shares scaled back to 100; for a joined one, the
    /// new project gets an even share and every existing part keeps at least 1.
    /// </summary>
    public int[] ContinuingPercents(IReadOnlyList<Guid?> parts, IReadOnlyList<int> percents) =>
        IsQuiet
            ? SplitSuggestion.Apportion(percents.Where((_, i) => parts[i] is not { } id || !Quiet.Contains(id))
                .Select(p => (long)p).ToList(), 100)
            : SplitSuggestion.Apportion(percents.Select(p => (long)p).ToList(),
                    100 - (int)Math.Round(100.0 / (percents.Count + 1), MidpointRounding.AwayFromZero) - percents.Count)
                .Select(p => p + 1)
                .Append((int)Math.Round(100.0 / (percents.Count + 1), MidpointRounding.AwayFromZero)).ToArray();

    /// <summary>
    /// The projects to verify the corrected split against: for a quiet one,
    /// everything it currently uses except the projects that stopped (which
    /// have nothing left to do); for a joined one, all of them plus the one
    /// that has been set on, not in it yet.
    /// </summary>
    public IReadOnlyList<Guid?> ContinuingProjects(IReadOnlyList<Guid?> parts) =>
        IsQuiet ? parts.Where(p => p is not { } id || !Quiet.Contains(id)).ToList()
            : parts.Append(Joined).ToArray();
}
