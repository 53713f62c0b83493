namespace Spindle.Activity;

/// <summary>A repository agents worked in, and how long their attention was there, in ms.</summary>
public sealed record RepositoryFinding(AgentRepository Repository, long Attention);

/// <summary>
/// What agent work says of tracked entries: how many have a split to offer,
/// and how much of their time, in ms, would go to other projects than the
/// entry's and to repositories with no project.
/// </summary>
public sealed record ElsewhereFinding(int Entries, long OtherProjects, long Unlinked);

/// <summary>What a stretch of agent activity shows, as the first look at the logs reports it.</summary>
public static class ActivityFindings
{
    /// <summary>A stopped time entry.</summary>
    public sealed record Entry(long Start, long Stop, Guid? ProjectId, bool Split);

    /// <summary>
    /// The unsplit entries with a split suggestion, and the entry time their
    /// suggestions give to other projects and to unlinked repositories.
    /// </summary>
    public static ElsewhereFinding Elsewhere(IEnumerable<Entry> entries, IReadOnlyList<AttentionSegment> attention,
        Func<AttentionSegment, SplitPlacement?> place)
    {
        // Entries are counted only when a suggestion exists; each part's share is split by its
        // project as the loop below shows.
        int count = 0;
        long other = 0, unlinked = 0;
        // Entries already split have nothing left to suggest, so they add to neither the count nor
        // the times.
        foreach (var entry in entries.Where(e => !e.Split))
        {
            if (SplitSuggestion.Suggest(entry.Start, entry.Stop, attention, entry.ProjectId, place) is not { } suggestion) continue;
            count++;
            foreach (var part in suggestion.Parts)
            {
                // Integer share, truncated: a 3,600,000 ms entry with a 33% part gives 1,188,000
                // ms. A part for the entry's own project goes into neither total.
                var share = (entry.Stop - entry.Start) * part.Percent / 100;
                if (part.Target.ProjectId is null) unlinked += share;
                else if (part.Target.ProjectId != entry.ProjectId) other += share;
            }
        }
        return new ElsewhereFinding(count, other, unlinked);
    }

    /// <summary>The repositories in the attention, the most attended first.</summary>
    public static IReadOnlyList<RepositoryFinding> Repositories(IReadOnlyList<AttentionSegment> attention) =>
        [.. attention.Where(s => s.Repository is not null).GroupBy(s => s.Repository.Identity)
            .Select(g => new RepositoryFinding(g.First().Repository, g.Sum(s => s.Duration)))
            .OrderByDescending(f => f.Attention).ThenBy(f => f.Repository.Name, StringComparer.CurrentCultureIgnoreCase)];
}
