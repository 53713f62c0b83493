namespace Spindle.Core;

public sealed record TaskRequest
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Nullable, so a missing estimate stays distinct from zero seconds.
    /// </summary>
    public long? EstimateSeconds { get; init; }

    /// <summary>
    /// When creating or updating tasks on the server, should the
    /// specified task's "completed" flag be toggled?
    /// </summary>
    public bool IsDone { get; init; }
}
