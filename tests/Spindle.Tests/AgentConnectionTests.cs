/*
 * Tests whether Spindle's registration as an MCP server shows up in each agent's own
 * configuration, and the connect flow in settings. The first test writes .claude.json and
 * config.toml into a temporary home: an entry counts only under the name spindle and with the same
 * URL. The second test drives the headless desk with stub agent programs on PATH and HOME pointed
 * at the temporary home. It connects both agents and restarts, then checks the connected state
 * read back. Last, it empties PATH to get the missing-program message.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Spindle.Windows.Desktop;
using Spindle.Windows.Views;
using Spindle.Windows.Views.Shell;

namespace Spindle.Tests;

/// <summary>
/// The second test changes process-wide environment variables, so this collection runs without
/// parallel tests.
/// </summary>
[CollectionDefinition(nameof(AgentConnectionTests), DisableParallelization = true)]
[Collection(nameof(AgentConnectionTests))]
public sealed class AgentConnectionTests : IDisposable
{
    readonly string home = Directory.CreateTempSubdirectory("spindle-home").FullName;

    public void Dispose() => Directory.Delete(home, true);

    [Fact]
    public void EachAgentsConfigurationSaysWhetherSpindleIsRegisteredForThisServer()
    {
        var url = new Uri("http://127.0.0.1:5080/mcp");
        // An entry named "other" doesn't count, even with the same URL.
        File.WriteAllText(Path.Combine(home, ".claude.json"), """{ "mcpServers": { "other": { "url": "http://127.0.0.1:5080/mcp" } } }""");
        // Codex is given the same home, with its config.toml written directly in it.
        File.WriteAllText(Path.Combine(home, "config.toml"), "[mcp_servers.other]\nurl = \"http://127.0.0.1:5080/mcp\"\n");
        Assert.False(AgentConnections.Claude(home, url));
        Assert.False(AgentConnections.Codex(home, url));

        File.WriteAllText(Path.Combine(home, ".claude.json"), """{ "mcpServers": { "spindle": { "type": "http", "url": "http://127.0.0.1:5080/mcp" } } }""");
        File.AppendAllText(Path.Combine(home, "config.toml"), "\n[mcp_servers.spindle]\nurl = \"http://127.0.0.1:5080/mcp\"\n");
        Assert.True(AgentConnections.Claude(home, url));
        Assert.True(AgentConnections.Codex(home, url));
        // A different port means Spindle isn't registered for that server, even though an entry
        // exists.
        Assert.False(AgentConnections.Claude(home, new Uri("http://127.0.0.1:5999/mcp")));
        Assert.False(AgentConnections.Codex(home, new Uri("http://127.0.0.1:5999/mcp")));
    }

    [AvaloniaFact]
    public async Task BothAgentsConnectFromSettingsAndAMissingProgramSaysSo()
    {
        // Saved first, so the finally block can put back each variable, unset ones included.
        var saved = new[] { "PATH", "HOME", "CODEX_HOME" }.ToDictionary(n => n, Environment.GetEnvironmentVariable);
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "agents"))) stubs = Path.GetDirectoryName(stubs)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs", "agents") + Path.PathSeparator + saved["PATH"]);
        Environment.SetEnvironmentVariable("HOME", home);
        // Cleared for the test, so a value set on the machine can't carry into it.
        Environment.SetEnvironmentVariable("CODEX_HOME", null);
        try
        {
            await using var desk = await Desk.SignedInAsync();
            // Clicks the agent's Connect button, then waits until the connector is idle with a
            // result and the outcome text is shown, and returns that text.
            async Task<string> Connect(string agent)
            {
                desk.Find<Button>("Connect" + agent)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Desk.Until(() => desk.Window.AgentConnector is { Working: null, Last: not null }
                    && desk.Find<TextBlock>("Outcome" + agent) is not null);
                return desk.Find<TextBlock>("Outcome" + agent)!.Text!;
            }
            // Each step waits because views appear asynchronously: shell, then settings, then page
            // 2, where the Connect buttons live.
            async Task OpenAgents()
            {
                await Desk.Until(() => desk.Window.GetVisualDescendants().OfType<ShellView>().Any());
                await desk.Window.GetVisualDescendants().OfType<ShellView>().Single().NavigateAsync(Section.Settings);
                await Desk.Until(() => desk.Window.GetVisualDescendants().OfType<SettingsView>().Any());
                desk.Window.GetVisualDescendants().OfType<SettingsView>().Single().Show(2);
                await Desk.Until(() => desk.Find<Button>("ConnectClaude") is not null);
            }

            await OpenAgents();
            Assert.StartsWith("Connected.", await Connect("Claude"));
            Assert.StartsWith("Connected.", await Connect("Codex"));

            // A new start reads the agents' own configuration when the settings open.
            await desk.RestartAsync();
            await OpenAgents();
            // Compared as a set, so the order in which each agent is detected doesn't matter.
            await Desk.Until(() => desk.Window.AgentConnector.Connected.SetEquals([AgentConnector.Agent.Claude, AgentConnector.Agent.Codex]));

            // The home folder holds no agent programs, so Codex can't be found on PATH.
            Environment.SetEnvironmentVariable("PATH", home);
            Assert.Equal("Codex isn't installed, or its command isn't on the PATH. Copy the commands instead.", await Connect("Codex"));
        }
        finally
        {
            foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        }
    }
}
