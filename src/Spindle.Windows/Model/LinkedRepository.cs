using Spindle.Activity;
using Spindle.Core;
using Spindle.Platform;

namespace Spindle.Windows.Model;

/// <summary>A repository the agent sessions came from, the project it counts towards, and its branch rules.</summary>
public sealed record LinkedRepository(AgentRepository Repository, Guid? ProjectId, IReadOnlyList<BranchRule> Rules);
