namespace Spindle.Activity;

/// <summary>The server's note on a refused batch.</summary>
public sealed class AgentActivityUploadRejected(string message) : Exception(message);
