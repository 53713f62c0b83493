namespace Spindle.Core;

/// <summary>
/// What the sync hub sends a workspace's other connections after a write: which workspace, what
/// kind of thing changed ("entry", "project", "client", "tag") and its id.
/// </summary>
public sealed record SyncChange(Guid WorkspaceId, string Kind, Guid? Id);
