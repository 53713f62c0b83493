/*
 * Checks the desktop client's queue of offline changes and its live updates against a server
 * hosted inside the test. Each test signs in through Desk. It then changes entries while the
 * server is away, or from a second API client, and compares the window's entries and the Tracker's
 * pending changes with what the server's Store holds. OnServer reads the Store straight from the
 * server's service container, so assertions see what was persisted and not what the client
 * believes.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Spindle.Core;
using Spindle.Windows.Model;
using SpindleServer;

namespace Spindle.Tests;

public sealed class SyncTests
{
    /// <summary>
    /// Flattens the entries of every workspace in the server's Store into their TimeEntryResponse
    /// values, reading them without going through the client API.
    /// </summary>
    private static IEnumerable<TimeEntryResponse> OnServer(Desk desk) =>
        desk.Server.Services.GetRequiredService<Store>().Workspaces.SelectMany(w => w.Entries).Select(e => e.Value);

    [AvaloniaFact]
    public async Task ChangesMadeWhileTheServerIsAwayWaitAndAreSentWhenItIsBackButARefusedOneWaitsWithItsErrorUntilDiscarded()
    {
        await using var desk = await Desk.SignedInAsync();
        var window = desk.Window;
        await window.StartAsync(new CreateTimeEntryRequest { Description = "Known here" });
        // Changed on the server without this PC hearing of it, so the edit made offline is out of date.
        var store = desk.Server.Services.GetRequiredService<Store>();
        // Single holds because the entry just started is the only one the server has.
        var kept = store.Workspaces.SelectMany(w => w.Entries).Single();
        // A new Version makes the client's copy out of date, so a later update from here that
        // carries the old version is refused as a conflict.
        kept.Value = kept.Value with { Description = "Changed elsewhere", Version = Store.NewVersion() };
        store.Save();

        // Both changes happen inside the outage, so they are queued instead of sent.
        await desk.ServerAwayAsync(async () =>
        {
            await window.UpdateRunningAsync(r => r with { Description = "Edited offline" });
            await window.StartAsync(new CreateTimeEntryRequest { Description = "Started offline" });
            // The window shows both changes at once, newest first, even though neither has reached
            // the server.
            Assert.Equal(["Started offline", "Edited offline"], window.Entries.Select(e => e.Description));
            Assert.True(window.IsOffline);
            // A second Tracker reading the same pending-changes.json shows that the queue is
            // written to disk as well as held in memory: one edit and one start.
            Assert.Equal(2, new Tracker(window.Api!, Path.Combine(desk.Folder, "pending-changes.json")).PendingChanges.Count);
        });

        // With the server back, the refresh sends the queue. The start goes through, but the
        // out-of-date edit is refused and stays queued with the server's error text.
        await window.RefreshSafelyAsync();
        Assert.Contains(OnServer(desk), e => e.Description == "Started offline");
        var refused = Assert.Single(window.Tracker!.PendingChanges);
        Assert.Contains("changed somewhere else", refused.Error);
        // While the refused edit waits, the window keeps showing the local description, not the
        // server's.
        Assert.Equal("Edited offline", window.Entries.Single(e => e.Id == kept.Value.Id).Description);

        // Discarding drops the refused change, and the next refresh then takes the server's
        // description.
        await window.Tracker.DiscardPendingAsync(refused.Id);
        await window.RefreshSafelyAsync();
        Assert.Empty(window.Tracker.PendingChanges);
        Assert.Equal("Changed elsewhere", window.Entries.Single(e => e.Id == kept.Value.Id).Description);
    }

    [AvaloniaFact]
    public async Task AnEditMadeWhileItsWaitingChangeIsSentWaitsBehindItWhetherTheServerTakesOrRefusesIt()
    {
        await using var desk = await Desk.SignedInAsync();
        var window = desk.Window;
        // Queues a single start while the server is away.
        await desk.ServerAwayAsync(() => window.StartAsync(new CreateTimeEntryRequest { Description = "Started offline" }));
        // Sending is not awaited yet, so the rename below is made while the start is in flight.
        // The rename must queue behind the start, not overtake it or be lost.
        var sending = window.Tracker!.SyncAsync();
        await window.UpdateRunningAsync(r => r with { Description = "Renamed while sending" });
        await sending;
        // A second sync sends the rename that was queued during the first one.
        await window.Tracker.SyncAsync();
        Assert.Empty(window.Tracker.PendingChanges);
        Assert.Equal("Renamed while sending", Assert.Single(OnServer(desk)).Description);

        // The server's copy moves on elsewhere, so the next change sent from here is refused.
        await window.RefreshSafelyAsync();
        var store = desk.Server.Services.GetRequiredService<Store>();
        var kept = store.Workspaces.SelectMany(w => w.Entries).Single();
        // As in the first test, a new Version on the server makes the next edit sent from this PC
        // out of date.
        kept.Value = kept.Value with { Description = "Changed elsewhere", Version = Store.NewVersion() };
        store.Save();
        await desk.ServerAwayAsync(() => window.UpdateRunningAsync(r => r with { Description = "Edited offline" }));
        // The sync runs while a second edit is made. The first edit is refused and keeps its
        // error, and the later one waits behind it with no error.
        var refused = window.Tracker.SyncAsync();
        await window.UpdateRunningAsync(r => r with { Description = "Edited again" });
        await refused;
        // The order matters: the refused change first, then the one waiting behind it.
        Assert.Equal([true, false], window.Tracker.PendingChanges.Select(c => c.Error is not null));
    }

    [AvaloniaFact]
    public async Task AnotherClientsChangesAppearLiveAndAfterTheServerComesBack()
    {
        await using var desk = await Desk.SignedInAsync();
        // A second API client with its own session file acts as another PC signed in as the same
        // user.
        var other = new SpindleApiClient(new HttpClient { BaseAddress = new Uri(desk.Url) }, new Spindle.Windows.SessionStore(Path.GetTempFileName()));
        await other.LoginAsync(new LoginRequest { Email = "ann@example.com", Password = "secret123", DeviceName = "Other" });
        var workspace = desk.Window.WorkspaceId;

        var entry = await other.CreateTimeEntryAsync(workspace, new CreateTimeEntryRequest { Description = "From the other PC" });
        // Until polls the window with no refresh from the test, so the change must arrive live.
        await Desk.Until(() => desk.Window.Running?.Description == "From the other PC");
        entry = await other.UpdateTimeEntryAsync(workspace, entry, new TimeEntryRequest { Description = "Renamed there" });
        await Desk.Until(() => desk.Window.Running?.Description == "Renamed there");
        await other.DeleteTimeEntryAsync(workspace, entry);
        await Desk.Until(() => desk.Window.Entries.Count == 0);

        // Takes the server away and brings it back with nothing done in between, so the window has
        // to reconnect by itself.
        await desk.ServerAwayAsync(() => Task.CompletedTask);
        await other.CreateTimeEntryAsync(workspace, new CreateTimeEntryRequest { Description = "While reconnecting" });
        // The larger limit passed to Until leaves room for the client to reconnect before the new
        // entry can show.
        await Desk.Until(() => desk.Window.Running?.Description == "While reconnecting", 40);
    }
}
