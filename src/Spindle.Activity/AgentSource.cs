namespace Spindle.Activity;

/// <summary>
/// Members take the values 0, 1 and 2 in this order, so reordering them renumbers them.
/// </summary>
public enum AgentSource { Claude, Codex, Copilot }

/// <summary>How strongly the logs back a split: <see cref="Split"/> is a strong one, worth interrupting for; <see cref="Light"/> a weak one, backed only lightly.</summary>
public enum SplitStrength { Strong, Weak, Light = Weak, Split = Strong }
