using System.Text.Json;
using Spindle.Core;

namespace Spindle.Windows;

/// <summary>
/// Keeps the refresh token in the credentials file beside preferences.json, readable by this user only
/// where the system allows it, so the next start goes straight in.
/// </summary>
public sealed class SessionStore(string file) : ISessionStore
{
    public async Task<StoredSession?> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A missing file gives null, and so does a file that isn't valid JSON, so a damaged
            // file means signing in again rather than a failed start.
            return File.Exists(file)
                ? JsonSerializer.Deserialize<StoredSession>(await File.ReadAllTextAsync(file, cancellationToken))
                : null;
        }
        catch (JsonException) { return null; }
    }

    public async Task SaveAsync(StoredSession session, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(session), cancellationToken);
        // Unix file modes aren't supported on Windows. Elsewhere the file is narrowed to owner
        // read and write after it is written.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // File.Delete doesn't throw when the file is already gone, so clearing twice is fine.
        File.Delete(file);
        return Task.CompletedTask;
    }
}
