/*
 * Runs the desk headless over sample agent logs in its home folder. WriteLogs puts Claude and
 * Copilot in a web repository and Codex in api, with times on today's UTC date. The first test
 * restarts after writing the logs, so onboarding finds the sessions and repositories and links api
 * to a project of the same name. The second test turns on sync and watches the test server's
 * store: each session is uploaded once, and after a restart only the log that grew. The third test
 * reorders branch rules in the editor and checks the order saved on the link.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Spindle.Activity;
using Spindle.Windows.Views;

namespace Spindle.Tests;

/// <summary>The agents' logs as the program reads, links and uploads them, from sample logs under the desk's home.</summary>
public sealed class AgentLogsTests
{
    /// <summary>
    /// Today's UTC midnight rather than a fixed date, because the desk reads the logs on real
    /// dates.
    /// </summary>
    static readonly DateTimeOffset Day = new(DateTimeOffset.UtcNow.UtcDateTime.Date, TimeSpan.Zero);

    static string At(int minute) => Day.AddMinutes(minute).ToString("O");

    /// <summary>
    /// Appends rather than overwrites, so a later call grows an existing log, as the upload test
    /// needs.
    /// </summary>
    internal static void Log(string home, string relative, params object[] lines)
    {
        var path = Path.Combine(home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllLines(path, lines.Select(l => JsonSerializer.Serialize(l)));
    }

    /// <summary>Claude and Copilot at work in web, Codex in api, each a git repository with an origin.</summary>
    static void WriteLogs(string home)
    {
        string Repository(string name)
        {
            var path = Path.Combine(home, "code", name);
            Directory.CreateDirectory(Path.Combine(path, ".git"));
            File.WriteAllText(Path.Combine(path, ".git", "config"), $"[remote \"origin\"]\n\turl = git@github.com:acme/{name}.git\n");
            return path;
        }
        string web = Repository("web"), api = Repository("api");
        // Two user prompts in one Claude session, four minutes apart.
        Log(home, ".claude/projects/-code-web/s1.jsonl",
            new { type = "user", sessionId = "s1", timestamp = At(10), cwd = web, message = new { role = "user", content = "Add the login page" } },
            new { type = "user", sessionId = "s1", timestamp = At(14), cwd = web, message = new { role = "user", content = "And the logout" } });
        // A Codex log straight under sessions, with no date folders and no branch.
        Log(home, ".codex/sessions/rollout-c1.jsonl",
            new { timestamp = At(20), type = "session_meta", payload = new { id = "c1", cwd = api } },
            new { timestamp = At(20), type = "event_msg", payload = new { type = "task_started" } });
        Log(home, ".copilot/session-state/p1/events.jsonl",
            new { type = "session.start", timestamp = At(30), data = new { sessionId = "p1", context = new { cwd = web } } },
            new { type = "user.message", timestamp = At(30), data = new { content = "Tidy the styles" } });
    }

    static void Click(Desk desk, string name) => desk.Find<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task TheFirstStartWithLogsReadsEachAgentAndLinksTheRepositoriesFound()
    {
        await using var desk = await Desk.SignedInAsync();
        var project = await desk.Window.CreateProjectAsync("api");
        // Set before the restart so the Copilot log is read as well; the assertion below expects
        // all three sources.
        desk.Window.SavePreferences(desk.Window.Preferences with { ReadCopilotLogs = true });
        // The logs are written after sign-in, so only the restart's onboarding can find them.
        WriteLogs(desk.Home);

        await desk.RestartAsync();
        // Found is set only once the scan has finished.
        await Desk.Until(() => desk.Find<AgentLogsOnboarding>("AgentLogsOnboarding")?.Found is not null);
        var onboarding = desk.Find<AgentLogsOnboarding>("AgentLogsOnboarding")!;
        Assert.Equal([AgentSource.Claude, AgentSource.Codex, AgentSource.Copilot],
            desk.Window.Splits.Day(DateOnly.FromDateTime(Day.UtcDateTime))!.Sessions.Select(s => s.Source).Order());
        Assert.Equal(["web", "api"], onboarding.Found!.Repositories.Select(r => r.Repository.Name));

        // api's project is guessed from its name, and linking sends it to the account.
        Click(desk, "OnboardingNext");
        // The account ends with a single link, api's, to the project created above.
        Click(desk, "OnboardingLink");
        await Desk.Until(() => onboarding.Current == AgentLogsOnboarding.Step.Review);
        var link = Assert.Single(await desk.Window.Api!.GetRepositoryLinksAsync(TestContext.Current.CancellationToken));
        Assert.Equal(("origin:github.com/acme/api", project.Id), (link.Identity, link.ProjectId));
    }

    [AvaloniaFact]
    public async Task SessionsAreUploadedOnceAndAfterARestartOnlyALogThatGrew()
    {
        await using var desk = await Desk.SignedInAsync();
        WriteLogs(desk.Home);
        // A live reference to the server's stored sessions for the one user, so the waits see
        // uploads as they arrive.
        var held = desk.Server.Services.GetRequiredService<SpindleServer.Store>().Users.Single().AgentSessions;

        // Sync is turned on without titles, and one tick makes the upload happen now instead of on
        // a timer.
        await desk.Window.ActivitySync.ChangeAsync(sync: true, titles: false);
        await desk.Window.ActivitySync.TickAsync(DateTimeOffset.UtcNow);
        await Desk.Until(() => held.Count == 2);
        // Keys take the form source/session; Copilot is absent because this test never turns on
        // ReadCopilotLogs.
        Assert.Equal(["claude/claude:s1", "codex/codex:c1"], held.Keys.Order());

        // Emptied so anything held afterwards can only come from uploads after the restart.
        held.Clear();
        // One more Codex line at minute 40 grows only that log.
        Log(desk.Home, ".codex/sessions/rollout-c1.jsonl", new { timestamp = At(40), type = "event_msg", payload = new { type = "task_started" } });
        await desk.RestartAsync();
        await desk.Window.ActivitySync.TickAsync(DateTimeOffset.UtcNow);
        await Desk.Until(() => held.Count > 0);
        // The unchanged Claude log isn't sent again after the restart.
        Assert.Equal(["codex/codex:c1"], held.Keys);
    }

    [AvaloniaFact]
    public async Task BranchRulesMovedUpAreSavedWithTheLinkInThatOrder()
    {
        await using var desk = await Desk.SignedInAsync();
        var site = await desk.Window.CreateProjectAsync("Site");
        var client = await desk.Window.CreateProjectAsync("Client");
        // The returned task is dropped; the test waits for the editor's Add button instead.
        _ = BranchRulesEditor.ShowAsync(desk.Window, new AgentRepository("origin:github.com/acme/web", "web"), site.Id);
        await Desk.Until(() => desk.Find<Button>("BranchRuleAdd") is not null);
        var editor = desk.Find<BranchRulesEditor>("BranchRulesEditor")!;
        // Queried again on each call, because rows are rebuilt as rules are added or moved.
        IEnumerable<Button> Ups() => desk.Window.GetVisualDescendants().OfType<Button>().Where(b => b.Name == "BranchRuleUp");

        Click(desk, "BranchRuleAdd");
        // One click leaves two rows, so the editor opens with a single draft.
        await Desk.Until(() => Ups().Count() == 2);
        (editor.Drafts[0].Pattern, editor.Drafts[0].ProjectId) = ("acme/*", client.Id);
        (editor.Drafts[1].Pattern, editor.Drafts[1].ProjectId) = ("acme/login", site.Id);
        Ups().Last().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await editor.SaveAsync();

        var link = Assert.Single(await desk.Window.Api!.GetRepositoryLinksAsync(TestContext.Current.CancellationToken));
        Assert.Equal([("acme/login", site.Id), ("acme/*", client.Id)], link.BranchRules.Select(r => (r.Pattern, r.ProjectId!.Value)));
    }
}
