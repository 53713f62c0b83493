namespace Spindle.Windows.Desktop;

/// <summary>One of an agent's own commands: the program as it is named on PATH, and its arguments.</summary>
public sealed record AgentCommand(string Program, string[] Arguments)
{
    /// <summary>The folders PATH names, in order.</summary>
    public static string[] SearchPath() =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The file a program name stands for in the first folder that has it; on Windows with the
    /// extensions Windows runs (an exe launcher, or a batch script from npm).
    /// </summary>
    public static string? Find(string program, IEnumerable<string> folders, bool windows)
    {
        // Folders are the outer loop, so a .cmd in an earlier folder wins over an .exe in a later
        // one. Off Windows only the bare name is tried.
        string[] extensions = windows ? [".exe", ".cmd", ".bat"] : [""];
        return folders
            .SelectMany(folder => extensions.Select(extension => Path.Combine(folder, program + extension)))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// What to start for the program found: a batch script goes through cmd.exe, which also takes
    /// <paramref name="after"/>; anything else is started itself.
    /// </summary>
    public (string File, string Arguments) StartWith(string program, string? after)
    {
        var batch = Path.GetExtension(program).ToLowerInvariant() is ".cmd" or ".bat";
        // cmd.exe would read these characters itself, so a batch command carrying one is refused
        // rather than started.
        if (batch && Arguments.Any(a => a.IndexOfAny(['"', '&', '|', '<', '>', '^', '%']) >= 0))
            throw new ArgumentException("An argument holds a character the command line can't pass on: " + string.Join(' ', Arguments));
        // Only a batch script or a trailing after needs cmd.exe.
        if (!batch && after is null) return (program, Joined(Arguments));
        // after is appended with no separator, so it must bring its own leading space.
        return ("cmd.exe", $"/c \"{Quoted(program)} {Joined(Arguments)}{after}\"");
    }

    public override string ToString() => Program + " " + Joined(Arguments);

    private static string Joined(IEnumerable<string> arguments) => string.Join(' ', arguments.Select(Quoted));

    /// <summary>
    /// Empty or spaced arguments are quoted and inner quotes escaped: a b becomes "a b", x"y
    /// becomes "x\"y", and an empty one stays as "".
    /// </summary>
    private static string Quoted(string argument) =>
        argument.Length > 0 && !argument.Any(c => char.IsWhiteSpace(c) || c == '"') ? argument : "\"" + argument.Replace("\"", "\\\"") + "\"";
}
