using Spindle.Platform;

namespace Spindle.Windows.Desktop;

/// <summary>
/// Connects Claude Code and Codex from the tray itself, by running the agents'
/// own commands rather than editing their configuration files. Whatever else an agent has
/// registered there is left exactly as it was.
///
/// Connecting takes a few steps, each handed to the agent: register Spindle with it, and
/// sign in when the server has asked for it. <see cref="Working"/> says what is happening at the
/// moment; <see cref="Last"/> says how the last attempt went, which is what the tray shows.
/// </summary>
public sealed class AgentConnector
{
    /// <summary>
    /// Label and Program treat every value other than Claude as Codex.
    /// </summary>
    public enum Agent { Claude, Codex }

    /// <summary>
    /// Which part of connecting an agent is going on. It's shown to the person at the time.
    /// </summary>
    public enum Step { Adding, SigningIn }

    /// <summary>
    /// How a connection attempt ended. <see cref="Message"/> is meant for the person: plain,
    /// and saying what they can do about it.
    /// </summary>
    public sealed record Outcome(Agent Agent, bool Ok, string Message);

    private Func<Uri?> server;
    private CancellationTokenSource? cancel;

    public AgentConnector(Func<Uri?> server)
    {
        this.server = server;
        // The set stays empty until the first RefreshAsync.
        Connected = new HashSet<Agent>();
    }

    /// <summary>What changed, so the menu and window redraw.</summary>
    public event Action? Changed;

    /// <summary>The agents currently registered with this server, as of the last look.</summary>
    public IReadOnlySet<Agent> Connected { get; private set; }

    /// <summary>Which agent is being connected and where it has got to, or null.</summary>
    public (Agent Agent, Step Step)? Working { get; private set; }

    /// <summary>How the last connection attempt went, or null.</summary>
    public Outcome? Last { get; private set; }

    /// <summary>The Streamable HTTP endpoint the agents connect to, or null without a server.</summary>
    public Uri? Url =>
        server() is { } origin ? AgentConnections.McpUrl(origin) : null;

    public static string Label(Agent agent) => agent switch
    {
        Agent.Claude => "Claude Code",
        _ => "Codex"
    };

    /// <summary>The program behind an <see cref="Agent"/>, as it is on PATH.</summary>
    private static string Program(Agent agent) => agent switch
    {
        Agent.Claude => "claude",
        _ => "codex"
    };

    /// <summary>Adds Spindle to the agent's own configuration.</summary>
    public static AgentCommand Add(Agent agent, Uri url) => agent switch
    {
        Agent.Claude => new(Program(agent), ["mcp", "add", "--transport", "http",
            "--scope", "user", "spindle", url.AbsoluteUri]),
        _ => new(Program(agent), ["mcp", "add", "spindle", "--url", url.AbsoluteUri])
    };

    /// <summary>Removes Spindle from the agent's own configuration.</summary>
    public static AgentCommand Remove(Agent agent) => agent switch
    {
        // Scoped the same way it was added.
        Agent.Claude => new(Program(agent), ["mcp", "remove", "--scope", "user", "spindle"]),
        _ => new(Program(agent), ["mcp", "remove", "spindle"])
    };

    public static AgentCommand Login(Agent agent) => new(Program(agent), ["mcp", "login", "spindle"]);

    /// <summary>
    /// The same steps, as text to copy into a terminal for someone who would rather do it
    /// themselves, in the order they have to run.
    /// </summary>
    public static string Commands(Agent agent, Uri url) => agent switch
    {
        Agent.Claude => $"{Add(agent, url)}\n{Login(agent)}",
        _ => Add(agent, url).ToString()
    };

    /// <summary>Asks the agents again what is registered now.</summary>
    public async Task RefreshAsync()
    {
        // Without a server nothing is looked at, and Connected keeps its old value.
        if (Url is not { } url)
            return;

        // The configuration files are read off the calling thread.
        var set = await Task.Run(() =>
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var connections = new HashSet<Agent>();

            if (AgentConnections.Claude(home, url))
                connections.Add(Agent.Claude);
            if (AgentConnections.Codex(
                    AgentConnections.CodexHome(home, Environment.GetEnvironmentVariable("CODEX_HOME")), url))
                connections.Add(Agent.Codex);

            return connections;
        });

        // The set is replaced whole rather than edited, so a reader never sees a half-filled set.
        Connected = set;
        Changed?.Invoke();
    }

    /// <summary>
    /// Registers Spindle with the agent and, if that did not also complete the connection,
    /// works with the agent towards a finished one.
    /// </summary>
    public Task ConnectAsync(Agent agent) => RunAsync(agent, async token =>
    {
        var url = Url!;

        // Codex signs in as part of adding the server, so adding it is the sign-in.
        if (agent == Agent.Codex)
        {
            // Codex's add may wait on a sign-in, hence SigningIn from the start and ten minutes
            // rather than thirty seconds.
            Show(agent, Step.SigningIn);
            var addCodex = await AgentCommandRunner.RunAsync(
                    Add(agent, url), TimeSpan.FromMinutes(10), console: false, token);

            return SignedIn(agent, addCodex);
        }

        Show(agent, Step.Adding);
        var add = await AgentCommandRunner.RunAsync(Add(agent, url), TimeSpan.FromSeconds(30), cancellation: token);

        // Already registered is not something to surface as a failure: it means a remembered
        // connection, and reconnecting must work for that.
        if (add.Output.Contains("already exists", StringComparison.OrdinalIgnoreCase))
        {
            // The remove's own result is ignored; the second add's result decides.
            await AgentCommandRunner.RunAsync(Remove(agent), TimeSpan.FromSeconds(30), cancellation: token);

            add = await AgentCommandRunner.RunAsync(Add(agent, url), TimeSpan.FromSeconds(30), cancellation: token);
        }

        if (Failure(agent, add) is { } failure)
            return failure;

        // Refreshing before signing in lets the agent show as registered while the sign-in waits.
        await RefreshAsync();

        return await SignInAsync(agent, token);
    });

    /// <summary>
    /// Opens the agent's own sign-in again, for a connection that stopped working.
    /// </summary>
    public Task SignInAgainAsync(Agent agent) => RunAsync(agent, token => SignInAsync(agent, token));

    /// <summary>Stops working towards a connection, if the agent is still waiting for it.</summary>
    public void Cancel() => cancel?.Cancel();

    /// <summary>
    /// Owns the state both connecting and reconnecting go through, so the menu and window see
    /// one thing and a second attempt can't start under a first.
    /// </summary>
    private async Task RunAsync(
        Agent agent, Func<CancellationToken, Task<Outcome>> work)
    {
        // A call made while another is working, or without a server, is dropped with no outcome.
        // Both kinds of work call Show before their first await, which sets Working before this
        // method yields. That has to stay so, or a second call could get past this check.
        if (Working is not null || Url is null)
            return;

        // Last is cleared so the previous attempt's outcome isn't shown while this one runs.
        Last = null;

        // The field and the local are the same source. The field is nulled before the using
        // disposes it, so a later Cancel finds null.
        using var source = cancel = new CancellationTokenSource();
        Outcome outcome;
        try { outcome = await work(source.Token); }
        catch (Exception e)
        {
            // Any exception becomes a failed outcome with its message, so Working is always
            // cleared below.
            outcome = new(agent, false, e.Message);
        }

        cancel = null;
        Working = null;
        Last = outcome;
        Changed?.Invoke();

        // Changed fires once here for the outcome and again from RefreshAsync.
        await RefreshAsync();
    }

    private void Show(Agent agent, Step step)
    {
        Working = (agent, step);
        Changed?.Invoke();
    }

    private async Task<Outcome> SignInAsync(Agent agent, CancellationToken token)
    {
        Show(agent, Step.SigningIn);
        // Claude Code keeps its own window open while it waits for the browser, so it is
        // handed the console rather than a quiet one.
        var log = await AgentCommandRunner.RunAsync(Login(agent), TimeSpan.FromMinutes(10),
            console: agent == Agent.Claude, cancellation: token);

        // A plain failure of Claude's login gets directions to its own /mcp screen instead of its
        // output.
        if (agent == Agent.Claude && log.ExitCode != 0 && !log.NotFound
            && !log.TimedOut && !log.Cancelled)
            return new(agent, false, "Claude Code didn't finish signing in. You can also run " +
                "/mcp in Claude Code, choose spindle, then Authenticate.");

        return SignedIn(agent, log);
    }

    private static Outcome SignedIn(Agent agent, AgentCommandRunner.Result result)
    {
        // Here a cancel or timeout means the person didn't finish signing in, not that the agent
        // failed to answer.
        if (result.Cancelled || result.TimedOut)
            return new(agent, false, "Not signed in. Connect again when you're ready, or sign in from " + Label(agent) + ".");

        return Failure(agent, result) ?? new(agent, true,
            "Connected. Start a new session in " + Label(agent) + " to use Spindle.");
    }

    /// <summary>A command that was turned away, with the reason spelled out for the person.</summary>
    private static Outcome? Failure(Agent agent, AgentCommandRunner.Result result)
    {
        if (result.NotFound)
            return new(agent, false, Label(agent) + " isn't installed, or its command isn't on the PATH. Copy the commands instead.");

        if (result.Cancelled || result.TimedOut)
            return new(agent, false, Label(agent) + " didn't answer. Copy the commands instead.");

        if (result.ExitCode == 0)
            return null;

        // The tail is where an agent says what went wrong.
        var message = AgentConnections.PlainText(result.Output);

        // Only the last 300 characters are kept, so a 1,000-character message shows characters 700
        // to 999. A shorter one is shown whole.
        return new(agent, false, message.Length == 0 ? Label(agent) + " didn't connect." : message[Math.Max(0, message.Length - 300)..]);
    }
}
