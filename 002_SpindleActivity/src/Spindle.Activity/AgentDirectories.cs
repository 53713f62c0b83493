namespace Spindle.Activity;

public enum AgentSource { Claude, Codex, Copilot }

public enum SplitStrength { Strong, Weak }

/// <summary>How an agent's sessions fold into the repositories work is followed in.</summary>
public enum AgentLogGrouping
{
    /// <summary>One repository per session, the working directory it ran in.</summary>
    Log,

    /// <summary>One repository per project a session ran in, whatever it was made to work on.</summary>
    ProjectSession,
}
