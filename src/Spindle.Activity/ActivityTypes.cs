/*
 * Defines the records that make up an activity snapshot and maps a working directory to a
 * repository identity. Resolve walks up to the nearest .git entry and follows a worktree's gitdir
 * and commondir pointers to the shared git directory. It then reads the origin URL from that
 * directory's config, and OriginIdentity normalises it so clones of one remote match. Without a
 * usable origin, a hash of the root path stands in.
 */
namespace Spindle.Activity;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed record LocalAgentSession(string Id, AgentSource Source, string ParentId, string Cwd, string Title,
    IReadOnlyList<string> Branches, IReadOnlyList<AgentEvent> Events);

public sealed record AgentRun(string SessionId, AgentSource Source, AgentRepository Repository, long Start, long End);

public sealed record ActivitySnapshot(IReadOnlyList<LocalAgentSession> Sessions, IReadOnlyList<AttentionSegment> Attention,
    IReadOnlyList<AgentRun> Runs, IReadOnlyList<string> Errors)
{
    public static ActivitySnapshot Empty { get; } = new([], [], [], []);
}

public static class RepositoryResolver
{
    /// <summary>
    /// Returns null for a missing directory, a .git file without a gitdir: line, or an I/O, access
    /// or argument failure; the nearest .git entry wins, so a nested repository hides its parent.
    /// </summary>
    public static AgentRepository? Resolve(string cwd)
    {
        try
        {
            if (!Directory.Exists(cwd))
                return null;
            for (var d = new DirectoryInfo(Path.GetFullPath(cwd)); d != null; d = d.Parent)
            {
                var dot = Path.Combine(d.FullName, ".git");
                if (!Directory.Exists(dot) && !File.Exists(dot))
                    continue;
                var root = d.FullName;
                var gitDir = dot;
                if (File.Exists(dot))
                {
                    var pointer = ReadSmall(dot)?.Trim();
                    if (pointer?.StartsWith("gitdir:", StringComparison.Ordinal) != true)
                        return null;
                    // The pointer may be relative, so it is resolved against the folder holding
                    // the .git file; index 7 skips the gitdir: prefix.
                    gitDir = Path.GetFullPath(pointer[7..].Trim(), root);
                    var commonFile = ReadSmall(Path.Combine(gitDir, "commondir"));
                    if (commonFile != null)
                    {
                        // commondir locates the main git directory relative to the worktree's;
                        // root becomes its parent when it is named .git, so all worktrees of one
                        // repository share a name and path identity.
                        gitDir = Path.GetFullPath(commonFile.Trim(), gitDir);
                        root = Path.GetFileName(gitDir) == ".git"
                            ? Path.GetDirectoryName(gitDir)!
                            : gitDir;
                    }
                }

                var origin = OriginIdentity(Origin(ReadSmall(Path.Combine(gitDir, "config")) ?? ""));
                return new(origin ?? PathIdentity(root), Path.GetFileName(root));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return null;
    }

    /// <summary>
    /// Keeps 32 hex digits (16 of 32 hash bytes); only identical path strings give identical ids.
    /// </summary>
    public static string PathIdentity(string path) =>
        "path:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(path))).Substring(0, 32);

    public static string? OriginIdentity(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var url = value.Trim();
        string host, path;
        var scheme = url.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            if (url[..scheme].Equals("file", StringComparison.OrdinalIgnoreCase))
                return null;
            url = url[(scheme + 3) ..];
            var slash = url.IndexOf('/');
            if (slash < 0)
                return null;
            var authority = url[..slash];
            host = authority.Split('@')[^1].Split(':')[0];
            path = url[slash..];
        }
        else
        {
            var slash = url.IndexOf('/');
            var at = (slash < 0 ? url : url[..slash]).LastIndexOf('@');
            if (at >= 0)
                url = url[(at + 1) ..];
            var colon = url.IndexOf(':');
            // A colon at index 0 or 1 rejects an empty or one-letter host such as C:/repo, and a
            // slash before it marks a local path.
            if (colon <= 1 || url[..colon].Contains('/') || url[..colon].Contains('\\'))
                return null;
            host = url[..colon];
            path = url[(colon + 1) ..];
        }
        path = path.Split('?', '#')[0].Trim('/');
        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            path = path[..^4];
        var identity = ("origin:" + host + "/" + path).ToLowerInvariant();
        return host.Length > 0 && path.Length > 0 && identity.Length <= 300 && !identity.Any(char.IsWhiteSpace)
            ? identity
            : null;
    }

    /// <summary>
    /// Missing files and files over 1 MiB yield null.
    /// </summary>
    private static string? ReadSmall(string path) =>
        File.Exists(path) && new FileInfo(path).Length <= 1048576 ? File.ReadAllText(path) : null;

    private static string? Origin(string config)
    {
        var inOrigin = false;
        foreach (var raw in config.Split('\n'))
        {
            var line = raw.Trim();
            // Every header resets the flag, so only keys under exactly [remote "origin"] count and
            // its first url is returned.
            if (line.StartsWith('['))
            {
                inOrigin = line == "[remote \"origin\"]";
            }
            else if (inOrigin)
            {
                var equals = line.IndexOf('=');
                if (equals > 0 && line[..equals].Trim() == "url")
                    return line[(equals + 1) ..].Trim();
            }
        }
        return null;
    }
}
