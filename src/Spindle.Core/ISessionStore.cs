namespace Spindle.Core;

/// <summary>
/// Keeps the logged in session between launches.
/// </summary>
public interface ISessionStore
{
    /// <summary>
    /// A null result means no session is stored to restore.
    /// </summary>
    Task<StoredSession?> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(StoredSession session, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
