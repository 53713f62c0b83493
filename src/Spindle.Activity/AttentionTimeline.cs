namespace Spindle.Activity;

/// <summary>
/// Folds the prompts agents were given into attention: in each repository,
/// runs of prompts no further apart than <see cref="Gap"/>, each from its
/// first prompt to its last.
/// </summary>
public static class AttentionTimeline
{
    /// <summary>
    /// The longest pause between two prompts in one repository that keeps
    /// them in one run (15 min); a read looks back this far before its window.
    /// </summary>
    public const long Gap = 15 * 60_000;

    /// <summary>
    /// The runs within [<paramref name="from"/>, <paramref name="to"/>), in
    /// order of start. A run that began before the window starts with it, and
    /// keeps only the prompts inside it.
    /// </summary>
    public static IReadOnlyList<AttentionSegment> Build(IEnumerable<AgentTouch> touches, long from, long to)
    {
        var segments = new List<AttentionSegment>();
        foreach (var repository in touches.GroupBy(t => t.Repository))
        {
            var run = new List<AgentTouch>();
            // Sorting by time makes run[^1] the latest prompt, so the gap test compares each
            // prompt only with the one before it.
            foreach (var touch in repository.OrderBy(t => t.At))
            {
                // Only a gap strictly longer than Gap starts a new run, so prompts exactly 15 min
                // apart stay in one run.
                if (run.Count > 0 && touch.At - run[^1].At > Gap) Close();
                run.Add(touch);
            }
            // A group is never empty, so run holds at least one prompt here and run[0] in Close is
            // always there.
            Close();

            void Close()
            {
                var prompts = run.Select(t => t.At).Where(at => at >= from && at < to).ToList();
                // Clamping to the window gives end <= start for a run wholly outside it.
                long start = Math.Max(run[0].At, from), end = Math.Min(run[^1].At, to);
                // A run with one prompt inside the window has start == end and is kept for that
                // prompt; a run with no prompt inside and no span inside is dropped.
                if (prompts.Count > 0 || end > start)
                    segments.Add(new AttentionSegment(repository.Key, start, end)
                    {
                        Prompts = prompts,
                        Branches = [.. run.SelectMany(t => t.Branches ?? []).Distinct().Order(StringComparer.Ordinal)],
                    });
                // The list is reused for the next run, so it must start empty.
                run.Clear();
            }
        }
        // Runs starting together are ordered by repository identity, so the order does not depend
        // on grouping.
        return [.. segments.OrderBy(s => s.Start).ThenBy(s => s.Repository?.Identity, StringComparer.Ordinal)];
    }
}
