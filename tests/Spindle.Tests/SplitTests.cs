/*
 * Tests how split suggestions arise from agent session logs and how the day review turns untracked
 * agent time into an entry. Prompts builds a repository folder with an origin remote and writes a
 * log of user prompts at given minutes of yesterday. WorkedAsync links two such repositories to
 * two projects. TrackAsync tracks a 70-minute entry on one project and waits for the desktop to
 * offer a split. The tests then take, keep or review that offer and check what the server stored.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Spindle.Activity;
using Spindle.Core;
using Spindle.Windows.Model;
using Spindle.Windows.Views;

namespace Spindle.Tests;

/// <summary>Split suggestions and the day review, from sample Claude logs in two linked repositories yesterday.</summary>
public sealed class SplitTests
{
    /// <summary>
    /// Midnight UTC yesterday, so the 70 minutes of prompts lie wholly within one past day.
    /// </summary>
    static readonly DateTimeOffset Day = new(DateTimeOffset.UtcNow.UtcDateTime.Date.AddDays(-1), TimeSpan.Zero);

    /// <summary>A Claude session in the repository, prompted at these minutes of the day.</summary>
    static void Prompts(string home, string name, params int[] minutes)
    {
        var path = Path.Combine(home, "code", name);
        Directory.CreateDirectory(Path.Combine(path, ".git"));
        // The origin remote is what identifies the repository when WorkedAsync links it to a
        // project.
        File.WriteAllText(Path.Combine(path, ".git", "config"), $"[remote \"origin\"]\n\turl = git@github.com:acme/{name}.git\n");
        AgentLogsTests.Log(home, $".claude/projects/-code-{name}/{name}.jsonl", [.. minutes.Select(m => (object)new
        {
            type = "user", sessionId = name, timestamp = Day.AddMinutes(m).ToString("O"), cwd = path,
            message = new { role = "user", content = "Go on" },
        })]);
    }

    /// <summary>web linked to Site and api to API; agents in web, then api, then web again.</summary>
    static async Task<(ProjectResponse Site, ProjectResponse Api)> WorkedAsync(Desk desk)
    {
        var window = desk.Window;
        window.SavePreferences(window.Preferences with { AgentLogsDecided = true });
        var site = await window.CreateProjectAsync("Site");
        var api = await window.CreateProjectAsync("API");
        await window.Splits.LinkAsync(new AgentRepository("origin:github.com/acme/web", "web"), site.Id);
        await window.Splits.LinkAsync(new AgentRepository("origin:github.com/acme/api", "api"), api.Id);
        // Prompts run in web from minute 0 to 20, in api from 25 to 45, and in web again from 50
        // to 70.
        Prompts(desk.Home, "web", 0, 5, 10, 15, 20, 50, 55, 60, 65, 70);
        Prompts(desk.Home, "api", 25, 30, 35, 40, 45);
        window.Splits.ForgetActivity();
        return (site, api);
    }

    static async Task<TimeEntryResponse> TrackAsync(Desk desk, Guid project)
    {
        await desk.Window.StartAsync(new CreateTimeEntryRequest { ProjectId = project, Start = Day });
        await desk.Window.StopAsync(Day.AddMinutes(70));
        // Stopping the timer leads the desktop to make an offer, and the offer's entry is the one
        // just stopped.
        await Desk.Until(() => desk.Window.Desktop.Offer is not null);
        return desk.Window.Desktop.Offer!.Entry;
    }

    static void Click(Desk desk, string name) => desk.Find<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task AStopOverTwoRepositoriesOffersTheirSharesAndTakingThemSavesTheSplit()
    {
        await using var desk = await Desk.SignedInAsync();
        var (site, api) = await WorkedAsync(desk);
        var entry = await TrackAsync(desk, site.Id);

        // 40 minutes in web and the 10 between the runs go to Site, 20 in api to API.
        Assert.Equal([(site.Id, 71), (api.Id, 29)], desk.Window.Desktop.Offer!.Suggestion.Parts.Select(p => (p.Target.ProjectId!.Value, p.Percent)));
        Click(desk, "TakeOffer");
        // The take button goes away once the offer is taken, and the stored entry then carries the
        // same shares.
        await Desk.Until(() => desk.Find<Button>("TakeOffer") is null);
        var saved = await desk.Window.Api!.GetTimeEntryAsync(desk.Window.WorkspaceId, entry.Id);
        Assert.Equal([(site.Id, 71), (api.Id, 29)], saved.Shares.Select(s => (s.ProjectId!.Value, s.Percent)));
    }

    [AvaloniaFact]
    public async Task ASplitKeptAsItIsIsNotSuggestedAgainAfterARestart()
    {
        await using var desk = await Desk.SignedInAsync();
        var (site, _) = await WorkedAsync(desk);
        var entry = await TrackAsync(desk, site.Id);

        // Keeping the offer leaves the entry unsplit. After the restart, the day's split data is
        // loaded again, and the entry must be marked dismissed with no new suggestion.
        await desk.Window.Desktop.KeepAsync(desk.Window.Desktop.Offer!);
        await desk.RestartAsync();
        await desk.Window.Splits.LoadAsync([DateOnly.FromDateTime(Day.UtcDateTime)]);
        Assert.True(desk.Window.Splits.IsDismissed(entry.Id));
        Assert.Null(desk.Window.Splits.Suggestion(desk.Window.Entries.Single(e => e.Id == entry.Id)));
    }

    [AvaloniaFact]
    public async Task TheDayReviewListsUntrackedAgentTimeAndTakingItAddsTheEntry()
    {
        await using var desk = await Desk.SignedInAsync();
        var (site, api) = await WorkedAsync(desk);
        var day = DateOnly.FromDateTime(Day.UtcDateTime);

        // The returned task is not awaited; the test instead waits for the review's take button to
        // appear.
        _ = desk.Window.OpenReviewAsync(ReviewScope.Day(day));
        await Desk.Until(() => desk.Find<Button>("ReviewTake") is not null);
        var review = desk.Find<DayReviewView>("DayReview")!;
        // With nothing tracked that day, the agent activity forms a single untracked item.
        Assert.IsType<ReviewItem.Untracked>(Assert.Single(review.Items));
        Click(desk, "ReviewTake");
        await Desk.Until(() => review.Handled.Count == 1);

        // Taking the item writes one entry from minute 0 to 70, with the same 71/29 shares a
        // stopped timer is offered.
        var added = Assert.Single(await desk.Window.Api!.GetTimeEntriesAsync(desk.Window.WorkspaceId, Day, Day.AddDays(1)));
        Assert.Equal((Day, Day.AddMinutes(70)), (added.Start, added.Stop!.Value));
        Assert.Equal([(site.Id, 71), (api.Id, 29)], added.Shares.Select(s => (s.ProjectId!.Value, s.Percent)));
    }

    [Fact]
    public void AnUntrackedStretchNeverRunsOverTrackedTime()
    {
        var work = new AttentionSegment(new AgentRepository("origin:github.com/acme/web", "web"), 0, 20 * 60_000);
        // Work from 0 to 20 minutes and tracked time from 2 to 18, inside an hour-long window,
        // yield no stretch. This holds even though two minutes at each end lie outside the tracked
        // range.
        Assert.Empty(UntrackedActivity.Stretches([work], [new TimeRange(2 * 60_000, 18 * 60_000)], new TimeRange(0, 60 * 60_000), 60 * 60_000));
    }
}
