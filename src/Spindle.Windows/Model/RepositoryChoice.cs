using Spindle.Activity;

namespace Spindle.Windows.Model;

/// <summary>Which Spindle project a repository's sessions count towards: one already there, a new one, or none.</summary>
public readonly record struct RepositoryChoice(Guid? ProjectId, bool NoProject, IReadOnlyList<BranchRule> Rules)
{
    /// <summary>Left without choosing: keep the default, counting towards nothing.</summary>
    public static RepositoryChoice None { get; } = new(null, true, null!);

    /// <summary>Stopped being asked: keep nothing changed on the server and only remember that this one isn't wanted.</summary>
    public static RepositoryChoice Forgotten { get; } = new(null, false, null!);
}
