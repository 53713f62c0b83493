using System.Text.RegularExpressions;

namespace Spindle.Activity;

/// <summary>A project a repository's work can be placed in.</summary>
public sealed record LinkableProject(Guid Id, string Name);

/// <summary>Sends a repository's work on the branches a pattern matches to a project, and a task when it names one.</summary>
public sealed record BranchRule(string Pattern, Guid? ProjectId, Guid? TaskId)
{
    /// <summary>Whether a branch matches a pattern: <c>*</c> stands for any characters, and case does not count.</summary>
    public static bool Match(string pattern, string branch) =>
        pattern.Length > 0 && Regex.IsMatch(branch, "^" + string.Join(".*", pattern.Split('*').Select(Regex.Escape)) + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
}

/// <summary>
/// Where each repository's work goes: the project chosen for it, else the one
/// learned from past entries, else a project of the repository's name, and
/// nowhere where no project was chosen on purpose. A repository's branch rules
/// send a session whose branches all match one elsewhere; the first such rule
/// wins. Only the given projects are ever placed in.
/// </summary>
public sealed class RepositoryLinks(IReadOnlyDictionary<string, Guid> chosen, IReadOnlyDictionary<string, Guid> learned,
    IReadOnlyDictionary<string, IReadOnlyList<BranchRule>> rules, IReadOnlySet<string> noProject)
{
    /// <summary>A time entry as learning reads it; a running one has no stop.</summary>
    public sealed record Entry(long Start, long? Stop, Guid? ProjectId, bool Split);

    /// <summary>
    /// For each repository, the project of the unsplit entries its attention
    /// overlapped most; a running entry counts up to <paramref name="now"/>.
    /// </summary>
    public static Dictionary<string, Guid> Learn(IReadOnlyList<Entry> entries, IReadOnlyList<AttentionSegment> attention, long now)
    {
        // Milliseconds of overlap, summed per repository identity and project.
        var overlap = new Dictionary<(string Identity, Guid Project), long>();
        foreach (var entry in entries.Where(e => !e.Split))
            foreach (var segment in attention)
            {
                // Entries with no project and segments with no repository add nothing.
                if (entry.ProjectId is not { } project || segment.Repository is not { } repository) continue;
                // A running entry ends at now: segment 10–30, entry from 20 with no stop, now 25
                // gives 5.
                var shared = Math.Min(segment.End, entry.Stop ?? now) - Math.Max(segment.Start, entry.Start);
                if (shared > 0) overlap[(repository.Identity, project)] = overlap.GetValueOrDefault((repository.Identity, project)) + shared;
            }
        // Equal overlaps go to the smaller project id, so the result does not depend on dictionary
        // order.
        return overlap.GroupBy(o => o.Key.Identity).ToDictionary(g => g.Key,
            g => g.OrderByDescending(o => o.Value).ThenBy(o => o.Key.Project).First().Key.Project);
    }

    /// <summary>The project a repository's work goes to, without its branch rules.</summary>
    public Guid? ProjectFor(AgentRepository repository, IReadOnlyList<LinkableProject> projects)
    {
        var identity = repository.Identity;
        // noProject outranks both the chosen and the learned project.
        if (noProject.Contains(identity)) return null;
        var name = Plain(repository.Name);
        Guid? id = chosen.TryGetValue(identity, out var chose) ? chose
            : learned.TryGetValue(identity, out var learnt) ? learnt
            : projects.FirstOrDefault(p => name.Length > 0 && Plain(p.Name) == name)?.Id;
        // A chosen or learned id that is not among projects gives null; the later sources are not
        // tried.
        return projects.Any(p => p.Id == id) ? id : null;
    }

    /// <summary>Where a segment's work goes: by the first branch rule that all its branches match, otherwise by its repository.</summary>
    public SplitPlacement? Place(AttentionSegment segment, IReadOnlyList<LinkableProject> projects)
    {
        if (segment.Repository is not { } repository || noProject.Contains(repository.Identity)) return null;
        // A segment with no branches is kept from the rules, since All over no branches would
        // match every rule.
        if (segment.Branches.Count > 0 && rules.GetValueOrDefault(repository.Identity) is { } list
            && list.FirstOrDefault(r => segment.Branches.All(b => BranchRule.Match(r.Pattern, b))) is { ProjectId: { } ruled } rule
            && projects.Any(p => p.Id == ruled))
            return new SplitPlacement(ruled, rule.TaskId);
        return ProjectFor(repository, projects) is { } id ? new SplitPlacement(id, null) : null;
    }

    /// <summary>A name with only its letters and digits, in lower case, so "spindle-web" and "Spindle Web" agree.</summary>
    private static string Plain(string name) => string.Concat(name.Where(char.IsLetterOrDigit)).ToLowerInvariant();
}
