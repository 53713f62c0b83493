using System.Diagnostics;
using Spindle.Platform;

namespace Spindle.Windows.Desktop;

/// <summary>
/// Runs the installed agents' own commands (<c>claude</c>, <c>codex</c>) so the tray app
/// can connect them itself. Kept away from the UI and away from the agents' configuration
/// files; those belong to <see cref="AgentConnections"/>, which is plain file handling and
/// is tested without a process anywhere to be seen.
///
/// Both agents show where another step is needed - Claude Code its own list of MCP servers,
/// Codex the browser - but tell us nothing themselves, so the connector confirms the result
/// afterwards.
///
/// An agent on PATH may be something Windows can't run directly: <c>claude.EXE</c> is a
/// launcher, and a Codex installed with npm is a batch script. <see cref="AgentCommand.Find"/>
/// settles which extensions get tried and <see cref="AgentCommand.StartWith"/> turns a hit
/// into something Windows will agree to start, whatever the argument after it.
/// </summary>
public static class AgentCommandRunner
{
    /// <summary>
    /// ExitCode is -1 whenever the agent never reported one of its own.
    /// </summary>
    public sealed record Result(
        int ExitCode, string Output,
        bool NotFound = false, bool TimedOut = false, bool Cancelled = false);

    /// <summary>
    /// Runs the agent and reports what it did. Never throws: a missing agent, a timeout and a
    /// refusal all come back as a <see cref="Result"/> with the reason spelled out.
    /// </summary>
    /// <param name="console">
    /// Give the agent the user's own console, for agents that open their own connection - the
    /// browser for a sign-in. Nothing is captured; <see cref="Result.ExitCode"/> is whatever
    /// the agent reports.
    /// </param>
    public static async Task<Result> RunAsync(
        AgentCommand command, TimeSpan timeout, bool console = false,
        CancellationToken cancellation = default)
    {
        var program = AgentCommand.Find(command.Program, AgentCommand.SearchPath(), OperatingSystem.IsWindows());
        if (program is null)
            return new Result(-1, "", NotFound: true);

        string file, arguments;
        try
        {
            (file, arguments) = command.StartWith(program,
                // A console window that closes as soon as the command ends takes its verdict
                // with it. On failure, hold the window open long enough to be read.
                console && OperatingSystem.IsWindows() ? """ || (pause & exit /b 1)""" : null);
        }
        catch (ArgumentException e)
        {
            return new Result(-1, e.Message);
        }

        // With the console, the agent's streams are left alone so the user can see and answer
        // it. Without it, standard input is closed: no agent reads a line from it, and one left
        // open makes a confused agent wait forever instead of giving up.
        var start = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = !console,
            RedirectStandardInput = !console,
            RedirectStandardOutput = !console,
            RedirectStandardError = !console,
        };

        using var process = new Process { StartInfo = start };
        // A failed start comes back as a Result too, keeping the promise never to throw.
        try { process.Start(); }
        catch (Exception e) { return new Result(-1, e.Message); }

        // These start out as already-finished empty strings so the final await also works with the
        // console, where nothing is read.
        var output = Task.FromResult(""); var errors = Task.FromResult("");
        if (!console)
        {
            // An agent that decides to read from standard input gets end-of-file straight away.
            process.StandardInput.Close();

            // Read to the very end rather than racing exit notification. Each stream is then
            // either finished or will finish the instant the process exits, so nothing the
            // agent printed last can be lost.
            output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            // These reads are not tied to the limit, because each stream ends on its own once the
            // process exits or is killed.
            errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        }

        // A timed-out command is killed rather than left running against the user's config.
        // The caller's cancellation cuts the same wait short.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        limit.CancelAfter(timeout);
        try { await process.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            // The started file may only be a launcher or script with the agent running as its
            // child, so the whole tree goes. The process may already have exited by now, which
            // throws InvalidOperationException and is ignored.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }

            // The linked source fires for both the timeout and the caller, so the caller's own
            // token decides which flag is set. If both have fired, it counts as Cancelled.
            return new Result(-1, "", TimedOut: !cancellation.IsCancellationRequested,
                Cancelled: cancellation.IsCancellationRequested);
        }

        // Trim drops the joining newline when a stream is empty, so two empty streams give "".
        return new Result(process.ExitCode, $"{await output}\n{await errors}".Trim());
    }
}
