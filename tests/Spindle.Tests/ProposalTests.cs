/*
 * Tests the window's handling of agent proposals, from first sight to saving, undoing and
 * discarding. ProposeAsync posts a proposal to the server with the signed-in user's bearer token.
 * Review starts the review without awaiting it, and ClickAsync waits until a named button is
 * enabled before clicking it. OnServerAsync reads the entries stored around Start, and the
 * window's Proposals state is polled to see what each action did.
 */
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Spindle.Core;

namespace Spindle.Tests;

public sealed class ProposalTests
{
    /// <summary>
    /// Start is read once when the class is first used and shared by both tests, three hours back
    /// so that the proposed times lie in the past.
    /// </summary>
    private static readonly DateTimeOffset Start = DateTimeOffset.UtcNow.AddHours(-3);

    /// <summary>An agent's proposal, sent the way the server's MCP endpoint takes it.</summary>
    private static async Task ProposeAsync(Desk desk, Guid? entryId, ProposedFieldsResponse fields)
    {
        using var http = new HttpClient { BaseAddress = new Uri(desk.Url) };
        // The window's own access token authorises the post, so the proposal belongs to the
        // signed-in user's workspace.
        http.DefaultRequestHeaders.Authorization = new("Bearer", await desk.Window.Api!.GetAccessTokenAsync());
        (await http.PostAsJsonAsync("/stand-in/agent-proposals",
            new SpindleServer.NewProposal(desk.Window.WorkspaceId, entryId, fields, "Seen in the logs", "Claude Code"))).EnsureSuccessStatusCode();
    }

    private static async Task ClickAsync(Desk desk, string name)
    {
        // Buttons can exist before they are enabled; clicking a disabled one would do nothing.
        await Desk.Until(() => desk.Find<Button>(name) is { IsEnabled: true });
        desk.Find<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// The review is not awaited, because it waits for the user to act on the proposals.
    /// </summary>
    private static void Review(Desk desk) => _ = desk.Window.ReviewProposalsAsync();

    /// <summary>
    /// One day either side of Start covers every entry these tests create.
    /// </summary>
    private static async Task<TimeEntryResponse[]> OnServerAsync(Desk desk)
        => await desk.Window.Api!.GetTimeEntriesAsync(desk.Window.WorkspaceId, Start.AddDays(-1), Start.AddDays(1));

    [AvaloniaFact]
    public async Task AProposalArrivesIsAcceptedUndoneAndDiscarded()
    {
        await using var desk = await Desk.SignedInAsync();
        await ProposeAsync(desk, null, new() { Start = Start, Stop = Start.AddHours(1), Description = "Release notes" });
        await Desk.Until(() => desk.Find<Control>("ProposalBanner") is not null);
        Review(desk);

        await ClickAsync(desk, "ProposalAccept");
        await Desk.Until(() => desk.Window.Proposals.Saved.Count == 1);
        // Accepting stores the entry on the server as well as in Saved.
        Assert.Equal(["Release notes"], (await OnServerAsync(desk)).Select(e => e.Description));

        await ClickAsync(desk, "ProposalUndo");
        await Desk.Until(() => desk.Window.Proposals.Pending.Length == 1);
        // Undo removes the entry from the server and puts the proposal back as pending.
        Assert.Empty(await OnServerAsync(desk));

        await ClickAsync(desk, "ProposalDiscard");
        await Desk.Until(() => desk.Window.Proposals.Pending.Length == 0 && desk.Find<Control>("ProposalBanner") is null);
    }

    [AvaloniaFact]
    public async Task ABlockedProposalShowsWhyAndIsLeftOutOfAddAll()
    {
        await using var desk = await Desk.SignedInAsync();
        var project = await desk.Window.CreateProjectAsync("Mobile app");
        var entry = await desk.Window.CreateEntryAsync(new() { Description = "Bug triage", Start = Start, Stop = Start.AddHours(1) });
        // This proposal overlaps "Bug triage" (30 minutes after Start until 2 hours after it), so
        // it is blocked.
        await ProposeAsync(desk, null, new() { Start = Start.AddMinutes(30), Stop = Start.AddHours(2), Description = "Code review" });
        // This proposal changes the existing entry, giving it the project and billable flag, so it
        // has no overlap issue.
        await ProposeAsync(desk, entry.Id, new() { Description = "Triage", Work = new() { ProjectId = project.Id, IsBillable = true } });
        await Desk.Until(() => desk.Window.Proposals.Pending.Length == 2);
        Review(desk);

        await Desk.Until(() => desk.Find<Control>("ProposalIssue") is not null);
        Assert.Contains(desk.Find<Control>("ProposalIssue")!.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "It overlaps “Bug triage”.");
        await ClickAsync(desk, "ProposalsAddAll");
        // "Add all" saves only the unblocked proposal; the overlapping one stays pending.
        await Desk.Until(() => desk.Window.Proposals.Saved.Count == 1);
        Assert.Equal("Code review", desk.Window.Proposals.Pending.Single().Fields.Description);
        Assert.Equal(("Triage", project.Id), (await OnServerAsync(desk)).Select(e => (e.Description, e.ProjectId)).Single());

        await ClickAsync(desk, "ProposalUndo");
        await Desk.Until(() => desk.Window.Proposals.Saved.Count == 0);
        // Undoing an edit puts back the entry's earlier fields: its old description, no project
        // and not billable.
        Assert.Equal(("Bug triage", (Guid?)null, false), (await OnServerAsync(desk)).Select(e => (e.Description, e.ProjectId, e.IsBillable)).Single());
    }
}
