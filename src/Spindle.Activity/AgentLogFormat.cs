namespace Spindle.Activity;

/// <summary>What is known about one agent's logs: where they live, what their files are called, and how a file maps to a session.</summary>
public sealed record AgentLogFormat(AgentSource Source, string Id, string Label, string ShortLabel, string Folder, string FixtureFolder, string Logs, string Prefix, string? Name, int MinLevel, int MaxLevel, AgentLogGrouping Grouping, string? TitleIndex) {

    /// <summary>Every format, in the order sources are offered.</summary>
    public static IReadOnlyList<AgentLogFormat> All { get; } = [
        new(AgentSource.Claude,  "claude",  "Claude Code",        "Claude",  ".claude",  "claude",  "projects",
            "", null, MinLevel: 0, MaxLevel: int.MaxValue, AgentLogGrouping.ProjectSession, TitleIndex: null),
        new(AgentSource.Codex,   "codex",   "Codex",              "Codex",   ".codex",   "codex",   "sessions",   "rollout-", null, MinLevel: 0, MaxLevel: int.MaxValue, AgentLogGrouping.Log,            TitleIndex: "session_index.jsonl"),
        new(AgentSource.Copilot, "copilot", "GitHub Copilot CLI", "Copilot", ".copilot", "copilot", "session-state", "", "events.jsonl", MinLevel: 1, MaxLevel: 1, AgentLogGrouping.Log, TitleIndex: null),
    ];

    /// <summary>The format for a source.</summary>
    public static AgentLogFormat Of(AgentSource source) => All.First(f => f.Source == source);

    /// <summary>How the sources read in a sentence: "Claude Code, Codex and GitHub Copilot CLI".</summary>
    public static string Names => string.Join(", ", All.SkipLast(1).Select(f => f.Label)) + " and " + All[^1].Label;

    /// <summary>The folder this agent keeps its data in: for Codex, CODEX_HOME where it is set.</summary>
    public string Root(string home) =>
        Source == AgentSource.Codex && Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } codex ? codex : Path.Combine(home, Folder);

    /// <summary>The directory under <see cref="Root"/> that holds the logs.</summary>
    public string LogsPath(string home) => Path.Combine(Root(home), Logs);

    /// <summary>Whether a directory-relative path is the kind of file this format writes. The depth cap refuses files at levels this agent never writes its logs to.</summary>
    public bool IsLog(string relative) {
        // Backslashes are made forward slashes so depth and name are read the same on Windows.
        relative = relative.Replace('\\', '/');
        // Depth counts separators: a file directly in the logs folder is 0, "a/events.jsonl" is 1.
        var depth = relative.Count(c => c == '/');
        if (depth < MinLevel || depth > MaxLevel) return false;

        var file = relative[(relative.LastIndexOf('/') + 1)..];
        // A set Name must match exactly. Otherwise the file needs the prefix and ".jsonl"; an
        // empty prefix allows any ".jsonl".
        return Name is null ? file.StartsWith(Prefix, StringComparison.Ordinal) && file.EndsWith(".jsonl", StringComparison.Ordinal) : file == Name;
    }

    /// <summary>The session a log file belongs to: for project-grouped logs, the project folder and the session file's name without its extension; otherwise the log itself.</summary>
    public string Session(string relative) {
        relative = relative.Replace('\\', '/');
        // Every other grouping keys a session by its own file.
        if (Grouping != AgentLogGrouping.ProjectSession) return relative;

        // At most three parts: "p/s.jsonl" and "p/s/sub/x.jsonl" both give "p/s", so files under a
        // session's folder join that session.
        var parts = relative.Split('/', 3);
        // A file straight in the logs folder is its own session.
        if (parts.Length < 2) return relative;
        return parts[0] + "/" + (parts[1].EndsWith(".jsonl", StringComparison.Ordinal) ? parts[1][..^".jsonl".Length] : parts[1]);
    }

    /// <summary>The log files under a home directory. Reading does not follow links, so a log reached through one is never read through it.</summary>
    public IEnumerable<FileInfo> Files(string home) {
        var folder = LogsPath(home);
        if (!Directory.Exists(folder)) return [];

        var options = new EnumerationOptions {
            RecurseSubdirectories = true,
            IgnoreInaccessible    = true,
            AttributesToSkip      = FileAttributes.ReparsePoint,

            // The same cap IsLog applies.
            MaxRecursionDepth     = MaxLevel,
        };
        // Enumeration is lazy and each file is also checked by IsLog.
        return new DirectoryInfo(folder).EnumerateFiles("*.jsonl", options).Where(f => IsLog(Path.GetRelativePath(folder, f.FullName)));
    }
}

/// <summary>How an agent's logs map to sessions, and so how its sessions fold into the repositories work is followed in.</summary>
public enum AgentLogGrouping {

    /// <summary>Claude: a session is named by its project folder and session file; one repository per project a session ran in, whatever it was made to work on.</summary>
    ProjectSession,

    /// <summary>Codex and Copilot: every log stands on its own; one repository per session, the working directory it ran in.</summary>
    Log,
}
