/*
 * Checks how agent logs are read, split and linked, using a temporary home folder that Dispose
 * deletes with its contents. The reading tests create bare git repositories whose config names an
 * origin. They write JSON-lines logs in the Claude, Codex and Copilot folder layouts and read one
 * day through AgentActivityService. The other tests build touches into an AttentionTimeline, turn
 * it into a SplitSuggestion, and check how RepositoryLinks places segments when branch rules
 * apply.
 */
using System.Text.Json;
using Spindle.Activity;

namespace Spindle.Tests;

public sealed class ActivityTests : IDisposable
{
    /// <summary>
    /// A fixed UTC day keeps the results independent of the clock; Ms and At put each event at
    /// 10:00 plus the given minute.
    /// </summary>
    static readonly DateTimeOffset Day = new(2026, 3, 2, 0, 0, 0, TimeSpan.Zero);
    readonly string home = Directory.CreateTempSubdirectory("spindle-home").FullName;

    public void Dispose() => Directory.Delete(home, true);

    /// <summary>
    /// For example, Ms(5) is the Unix milliseconds of 10:05 UTC on Day; the asserted Start, End and
    /// prompt values are compared with these numbers.
    /// </summary>
    static long Ms(int minute) => Day.AddHours(10).AddMinutes(minute).ToUnixTimeMilliseconds();

    /// <summary>
    /// The same instant as Ms, in round-trip ISO 8601 form, as the log lines carry it.
    /// </summary>
    static string At(int minute) => DateTimeOffset.FromUnixTimeMilliseconds(Ms(minute)).ToString("O");

    /// <summary>
    /// Only .git/config is written, with an SSH origin URL; the identity
    /// "origin:github.com/acme/{name}" expected below is derived from that URL.
    /// </summary>
    string Repository(string name)
    {
        var path = Path.Combine(home, "code", name);
        Directory.CreateDirectory(Path.Combine(path, ".git"));
        File.WriteAllText(Path.Combine(path, ".git", "config"), $"[remote \"origin\"]\n\turl = git@github.com:acme/{name}.git\n");
        return path;
    }

    /// <summary>
    /// A string is written exactly as given, so a test can insert a broken line; any other object
    /// is serialized to one JSON line.
    /// </summary>
    void Log(string relative, params object[] lines)
    {
        var path = Path.Combine(home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, lines.Select(l => l as string ?? JsonSerializer.Serialize(l)));
    }

    static object Claude(int minute, string cwd, string content = "Add the login page") =>
        new { type = "user", sessionId = "s1", timestamp = At(minute), cwd, gitBranch = "main", message = new { role = "user", content } };

    [Fact]
    public async Task ReadsClaudeCodexAndCopilotLogsIntoSessionsWithRepositoriesAndTimes()
    {
        string web = Repository("web"), api = Repository("api");
        // The assistant line at minute 2 sets the end of the run, so claude:s1 is expected to span
        // Ms(0) to Ms(2).
        Log(".claude/projects/-code-web/s1.jsonl", Claude(0, web),
            new { type = "assistant", sessionId = "s1", timestamp = At(2), cwd = web, message = new { content = new[] { new { type = "tool_use", name = "Edit" } } } });
        Log(".codex/sessions/2026/03/02/rollout-c1.jsonl",
            new { timestamp = At(10), type = "session_meta", payload = new { id = "c1", cwd = api, git = new { branch = "fix" } } },
            new { timestamp = At(10), type = "event_msg", payload = new { type = "task_started" } },
            new { timestamp = At(12), type = "response_item", payload = new { type = "message", role = "assistant" } });
        Log(".copilot/session-state/p1/events.jsonl",
            new { type = "session.start", timestamp = At(20), data = new { sessionId = "p1", context = new { cwd = web, branch = "main" } } },
            new { type = "user.message", timestamp = At(20), data = new { content = "Tidy the styles" } },
            new { type = "assistant.message", timestamp = At(21), data = new { content = "Done" } });

        var snapshot = await new AgentActivityService(home).ReadAsync(Day, Day.AddDays(1));

        // Session IDs come back prefixed with their source, and runs are expected in time order.
        Assert.Equal([("claude:s1", "origin:github.com/acme/web", Ms(0), Ms(2)), ("codex:c1", "origin:github.com/acme/api", Ms(10), Ms(12)),
                ("copilot:p1", "origin:github.com/acme/web", Ms(20), Ms(21))],
            snapshot.Runs.Select(r => (r.SessionId, r.Repository.Identity, r.Start, r.End)));
        // Each agent gives one prompt time, at minutes 0, 10 and 20; Order makes the check
        // independent of the order of the attention list.
        Assert.Equal([Ms(0), Ms(10), Ms(20)], snapshot.Attention.SelectMany(a => a.Prompts).Order());
    }

    [Fact]
    public async Task SkipsAMalformedLine()
    {
        var web = Repository("web");
        // The middle line is cut-off JSON; the read must drop it and still keep the two good
        // events, at minutes 0 and 5, in one session.
        Log(".claude/projects/-code-web/s1.jsonl", Claude(0, web), "{\"type\":\"user\",\"sessionId\":", Claude(5, web, "And the logout"));

        var snapshot = await new AgentActivityService(home).ReadAsync(Day, Day.AddDays(1));

        Assert.Equal([Ms(0), Ms(5)], Assert.Single(snapshot.Sessions).Events.Select(e => e.At));
    }

    static readonly AgentRepository Web = new("origin:github.com/acme/web", "web"), Api = new("origin:github.com/acme/api", "api");
    /// <summary>
    /// The Guids are new on each run, so the tests compare them only with each other.
    /// </summary>
    static readonly Guid Site = Guid.NewGuid(), Backend = Guid.NewGuid(), Client = Guid.NewGuid(), Chore = Guid.NewGuid();
    static readonly LinkableProject[] Projects = [new(Site, "Site"), new(Backend, "Backend"), new(Client, "Client")];

    /// <summary>
    /// Links web to Site and api to Backend; the second dictionary and the set are left empty, and
    /// the branch rules are optional.
    /// </summary>
    static RepositoryLinks Links(Dictionary<string, IReadOnlyList<BranchRule>>? rules = null) =>
        new(new Dictionary<string, Guid> { [Web.Identity] = Site, [Api.Identity] = Backend }, new Dictionary<string, Guid>(), rules ?? [], new HashSet<string>());

    [Fact]
    public void SplitsAnEntryOverTwoLinkedRepositoriesByTheirShares()
    {
        // Twelve touches five minutes apart, at minutes 0 to 55: the first seven (0 to 30) are in
        // web and the last five (35 to 55) in api.
        var touches = Enumerable.Range(0, 12).Select(i => new AgentTouch(Ms(5 * i), "s1", i < 7 ? Web : Api));
        var links = Links();

        // Site is the entry's current project, and each segment is placed through the links; 40 of
        // 60 minutes gives 67 percent, and 20 of 60 gives 33.
        var suggestion = SplitSuggestion.Suggest(Ms(0), Ms(60), AttentionTimeline.Build(touches, Ms(0), Ms(60)), Site, s => links.Place(s, Projects));

        // Site: 30 min in web and the 10 min nothing accounts for; Backend: 20 min in api.
        Assert.Equal([(Site, 67), (Backend, 33)], suggestion!.Parts.Select(p => (p.Target.ProjectId!.Value, p.Percent)));
        // Two projects with real shares give Split strength.
        Assert.Equal(SplitStrength.Split, suggestion.Strength);
    }

    [Fact]
    public void BranchRuleSendsMatchingBranchesElsewhereAndTheFirstMatchWins()
    {
        // Web's rules, in order: "ACME-*" to Client with Chore, then "acme-12" to Backend.
        var links = Links(new() { [Web.Identity] = [new("ACME-*", Client, Chore), new("acme-12", Backend, null)] });

        // A segment in web from 0 to 1, carrying the given branches.
        SplitPlacement? On(params string[] branches) => links.Place(new AttentionSegment(Web, 0, 1) { Branches = branches }, Projects);

        // "acme-12" matches both rules, but the first rule wins; its upper-case pattern still
        // matches the lower-case branch.
        Assert.Equal(new SplitPlacement(Client, Chore), On("acme-12"));
        // When a segment also saw a branch no rule covers, it stays with the repository's linked
        // project.
        Assert.Equal(new SplitPlacement(Site, null), On("acme-12", "main"));
        Assert.Equal(new SplitPlacement(Site, null), On("main"));
    }
}
