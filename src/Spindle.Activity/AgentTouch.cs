namespace Spindle.Activity;

/// <summary>
/// One sampled state of an agent: when it was seen, the session whose
/// transcript it belongs to (if resolved), the repository it is working in
/// and, optionally, the branches it touched.
/// </summary>
public readonly record struct AgentTouch(long At, string? SessionId, AgentRepository Repository, IReadOnlyList<string>? Branches = null);
