namespace Spindle.Core;

/// <summary>
/// One persisted change awaiting delivery to the server. Reuses the client's own DTOs rather
/// than introducing a parallel change representation.
/// </summary>
/// <param name="Baseline">
/// The server snapshot the user built <paramref name="Desired"/> against;
/// <see langword="null"/> for a create.
/// </param>
public sealed record PendingChange(
    Guid Id,
    PendingChangeKind Kind,
    Guid WorkspaceId,
    Guid EntryId,
    TimeEntryResponse? Baseline,
    TimeEntryResponse? Desired,
    string? Error = null);
