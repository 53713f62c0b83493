namespace Spindle.Activity;

/// <summary>
/// A maximal run of agent activity in one repo, from its first prompt to its
/// last.
/// </summary>
/// <param name="Repository">The repository every prompt in the run targets.</param>
/// <param name="Start">Ms-since-epoch timestamp of the run's first prompt.</param>
/// <param name="End">Ms-since-epoch timestamp of the run's last prompt.</param>
public sealed record AttentionSegment(AgentRepository Repository, long Start, long End)
{
    /// <summary>
    /// <paramref name="End" /> minus <paramref name="Start" />, in ms.
    /// </summary>
    public long Duration => End - Start;

    /// <summary>
    /// Ms-since-epoch timestamp of each of the run's prompts, ascending.
    /// </summary>
    public IReadOnlyList<long> Prompts { get; init; } = Array.Empty<long>();

    /// <summary>
    /// Branches the agent moved through during the run.
    /// </summary>
    public IReadOnlyList<string> Branches { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Whether <paramref name="other" /> describes the same run: same repo, same timestamps, and equal prompt and branch lists.
    /// </summary>
    public bool Equals(AttentionSegment? other) =>
        other is not null && Repository == other.Repository && Start == other.Start && End == other.End
        && Prompts.SequenceEqual(other.Prompts) && Branches.SequenceEqual(other.Branches);

    /// <summary>
    /// Hashes only the list counts, so equal segments, whose lists match element by element, always
    /// hash alike; two segments that differ only in their lists' contents share a hash and are told
    /// apart by Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Repository, Start, End, Prompts.Count, Branches.Count);
}
