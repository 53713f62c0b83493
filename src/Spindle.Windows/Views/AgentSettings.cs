/*
 * Builds the agent settings panel from the shared AgentConnector's state and a list of signed-in
 * agent sessions fetched from the account API. Render rebuilds the whole content each time the
 * connector raises Changed, but reuses one signedIn stack that LoadAgentsAsync fills on its own,
 * so the session list survives re-renders. Attaching to the visual tree subscribes to Changed,
 * refreshes the connector, then loads sessions; detaching unsubscribes. Connect, sign-in-again and
 * sign-out actions reload the session list when they finish.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Spindle.Core;
using Spindle.Windows.Desktop;

namespace Spindle.Windows.Views;

/// <summary>Agent settings: how an MCP client signs in, the custom-connector address to add where that doesn't
/// work, and which agents already hold a grant.</summary>
public sealed class AgentSettings : UserControl
{
    private readonly MainWindow owner;
    private readonly AgentConnector connector;
    /// <summary>
    /// Kept across renders; only LoadAgentsAsync replaces its children, and Render just moves it
    /// into the freshly built section.
    /// </summary>
    private readonly StackPanel signedIn = Ui.Stack(0, []);

    public AgentSettings(MainWindow owner)
    {
        this.owner = owner;
        connector = owner.AgentConnector;
        // Renders at once from the connector's current state, before any refresh has run.
        Render();

        AttachedToVisualTree += async (_, _) =>
        {
            // Subscribing on attach and removing on detach means repeated attach and detach cycles
            // never stack handlers.
            connector.Changed += Render;
            await connector.RefreshAsync();
            await LoadAgentsAsync();
        };
        DetachedFromVisualTree += (_, _) => connector.Changed -= Render;
    }

    private void Render()
    {
        // An Avalonia control can have only one parent, so signedIn is taken out of the previous
        // render's section before the new one adds it.
        if (signedIn.Parent is Panel parent) parent.Children.Remove(signedIn);

        // Without a connector URL only a sign-in footer shows, and signedIn stays detached until a
        // later render.
        if (connector.Url is not { } url)
        {
            Content = SettingsView.Footer("Sign in to connect agents.");
            return;
        }

        Content = Ui.Stack(0,
            SettingsView.Section("Connect an agent",
                Connect(AgentConnector.Agent.Claude, url),
                Connect(AgentConnector.Agent.Codex, url),
                SettingsView.Footer("Agents can read your time, describe entries, start and stop the timer, and "
                    + "propose time that waits for you to review. Each signs in through your browser, where you "
                    + "choose the workspace and whether it may change things.")),
            SettingsView.Section("Claude, ChatGPT and other apps",
                SettingsView.Card("IconLink", url.AbsoluteUri, null,
                    Copy(url.AbsoluteUri, "Copy address", "Address copied."),
                    null),
                SettingsView.Footer(
                    "Add this address as a custom connector: in Claude under Settings › Connectors, in ChatGPT as a "
                    + "custom connector with developer mode on.")),
            SettingsView.Section("Signed-in agents",
                signedIn,
                SettingsView.Footer("Signing an agent out stops it at once. They're also listed under Account, "
                    + "with your devices.")),
            SettingsView.Section("Evidence",
                SettingsView.Footer("Agents see your agent activity only while “Sync agent activity to your "
                    + "account” is on in General: when you prompted agents, in which repository and on which "
                    + "branches. Prompts and commits never leave this PC.")));
    }

    private Control Connect(AgentConnector.Agent agent, Uri url)
    {
        var name = AgentConnector.Label(agent);
        var commands = AgentConnector.Commands(agent, url);
        var connected = connector.Connected.Contains(agent);
        // Holds the step only when the running operation belongs to this agent; another agent's
        // operation gives null here but still disables this agent's connect button.
        var working = connector.Working is { } current && current.Agent == agent ? current.Step : (AgentConnector.Step?)null;

        Control action;
        // While this agent is working, the card offers only Cancel and drops the copy button.
        if (working is not null)
        {
            action = Ui.Named(Ui.Button("Cancel", connector.Cancel), "Cancel" + agent);
        }
        else
        {
            var connect = Ui.Named(Ui.Button(
                connected ? "Sign in again" : "Connect",
                async () =>
                {
                    // The connected flag is captured when the card is built, so the button's
                    // action matches the label it shows.
                    if (connected) await connector.SignInAgainAsync(agent);
                    else await connector.ConnectAsync(agent);
                    await LoadAgentsAsync();
                },
                owner.Notify, "primary"),
                "Connect" + agent);
            // Allows one connector operation at a time across all agents.
            connect.IsEnabled = connector.Working is null;

            action = Ui.Row(8, Copy(commands, "Copy commands", "Commands copied. Paste them in a terminal."), connect);
        }

        var body = Ui.Classed(new SelectableTextBlock { Text = commands, TextWrapping = TextWrapping.Wrap, FontSize = 12 }, "mono");
        Ui.Res(body, TextBlock.ForegroundProperty, "TextSecondaryBrush");

        if (working is { } step)
        {
            // Adding shows "Adding to" plus the agent name; any other step asks the user to finish
            // in the browser.
            var status = Ui.Wrapped(
                step == AgentConnector.Step.Adding ? "Adding to " + name + "…" : "Finish signing in in your browser.", "caption");

            return SettingsView.Card("IconBot", name, connected ? "Added" : null, action, Ui.Stack(6, body, status));
        }

        // A result is shown only when the connector's last outcome belongs to this agent, styled
        // secondary on success and critical on failure.
        return SettingsView.Card("IconBot", name, connected ? "Added" : null, action,
            Ui.Stack(6, body, connector.Last is { } outcome && outcome.Agent == agent
                ? Ui.Named(Ui.Wrapped(outcome.Message, "caption", outcome.Ok ? "secondary" : "critical"), "Outcome" + agent)
                : null));
    }

    private Button Copy(string text, string label, string? notice)
    {
        return Ui.Button(label, async () =>
        {
            // The clipboard is reached through the top-level window, which exists only while the
            // control is attached.
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
            owner.Notify(notice, Shell.NoticeKind.Success);
        }, owner.Notify);
    }

    private async Task LoadAgentsAsync()
    {
        // With no API client the current list is left untouched.
        if (owner.Api is not { } api) return;

        try
        {
            // Sessions without agent access are dropped, and the rest are ordered most recently
            // active first.
            var sessions = (await api.GetAsync<AgentSession[]>("/api/me/sessions"))
                .Where(s => s.Agent is not null)
                .OrderByDescending(s => s.LastActiveAt)
                .ToList();

            // Cleared only after the fetch succeeds, so the old list stays visible while the
            // request runs.
            signedIn.Children.Clear();

            if (sessions.Count == 0)
            {
                signedIn.Children.Add(SettingsView.Card(null, "No agent has signed in yet.", null, null, null));
                return;
            }

            foreach (var session in sessions)
            {
                // Never null here because the query kept only sessions with agent access.
                var access = session.Agent!;

                signedIn.Children.Add(SettingsView.Card("IconBot", session.DeviceName ?? "Agent",
                    $"{access.WorkspaceName} · {(access.CanWrite ? "Read and write" : "Read only")} · "
                    + $"Last used {AccountSettings.Relative(session.LastActiveAt)}",
                    Ui.Button("Sign out", async () =>
                    {
                        // Deletes this session's id, then reloads the whole list rather than
                        // removing one card.
                        await api.DeleteAsync("/api/me/sessions/" + session.Id);
                        await LoadAgentsAsync();
                    }, owner.Notify),
                    null));
            }
        }
        catch (Exception)
        {
            // A failed fetch replaces the list with an error footer instead of leaving stale
            // cards.
            signedIn.Children.Clear();
            signedIn.Children.Add(SettingsView.Footer("Couldn't load your agents."));
        }
    }

    /// <summary>
    /// Shape of each entry returned by the sessions endpoint; Agent is null for sessions that
    /// aren't agents.
    /// </summary>
    public sealed record AgentSession
    {
        public Guid Id { get; init; }
        public string? DeviceName { get; init; }
        public DateTimeOffset LastActiveAt { get; init; }
        public AgentAccess? Agent { get; init; }
    }

    public sealed record AgentAccess
    {
        /// <summary>
        /// Defaults to empty when the response leaves it out.
        /// </summary>
        public string WorkspaceName { get; init; } = "";
        public bool CanWrite { get; init; }
    }
}
