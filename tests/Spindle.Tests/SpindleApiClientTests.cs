/*
 * Exercises SpindleApiClient and LiveSync over real HTTP against an in-process server. Each test
 * starts its own server and registers an account through a client whose session is kept in memory.
 * It then checks token refresh and restore, refusal of stale updates, summary report sums, or
 * which clients hear a change. Server settings are passed as command-line arguments, so a test can
 * shorten the access token's life.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Spindle.Core;

namespace Spindle.Tests;

/// <summary>The API client and live sync against the stand-in server, started here on a free port.</summary>
public sealed class SpindleApiClientTests
{
    /// <summary>
    /// Holds the session in a property, so a test can read the refresh token after calls or seed
    /// another client with a chosen one.
    /// </summary>
    private sealed class MemoryStore : ISessionStore
    {
        public StoredSession? Session { get; set; }
        public Task<StoredSession?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Session);
        public Task SaveAsync(StoredSession session, CancellationToken cancellationToken = default) { Session = session; return Task.CompletedTask; }
        public Task ClearAsync(CancellationToken cancellationToken = default) { Session = null; return Task.CompletedTask; }
    }

    /// <summary>
    /// Port 0 lets the system pick a free port, which is read back through server.Urls. Extra
    /// arguments come after the defaults, so they can add to or override them.
    /// </summary>
    private static Task<WebApplication> StartAsync(params string[] args) =>
        SpindleServer.Server.StartAsync(["--urls=http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. args]);

    private static SpindleApiClient Client(WebApplication server, ISessionStore? store = null) =>
        new(new HttpClient { BaseAddress = new Uri(server.Urls.First()) }, store ?? new MemoryStore());

    /// <summary>
    /// The new account owns exactly one workspace, whose id is returned with the signed-in client.
    /// </summary>
    private static async Task<(SpindleApiClient Api, Guid Workspace)> RegisterAsync(WebApplication server, ISessionStore? store = null)
    {
        var api = Client(server, store);
        await api.RegisterAsync(new RegisterRequest { Email = "ann@example.com", Password = "secret123", FullName = "Ann", TimeZone = "UTC", DeviceName = "Laptop" });
        return (api, (await api.GetWorkspacesAsync()).Single().Id);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedAndTheStoredSessionRestores()
    {
        // Access tokens last one second here. The 1.5 s wait below makes the next call carry an
        // expired token.
        await using var server = await StartAsync("--AccessTokenSeconds=1");
        var store = new MemoryStore();
        var (api, _) = await RegisterAsync(server, store);
        var first = store.Session!.RefreshToken;

        await Task.Delay(1500);
        // The call still succeeds and the stored refresh token has changed, so the client
        // refreshed and saved the new pair.
        Assert.Equal("Ann", (await api.GetMeAsync()).FullName);
        Assert.NotEqual(first, store.Session!.RefreshToken);

        // A refresh token that has been turned over is refused; the current one restores the session.
        Assert.False(await Client(server, new MemoryStore { Session = new(first) }).RestoreSessionAsync());
        // A new client on the same store restores from the current refresh token and can call the
        // API straight away.
        var restored = Client(server, store);
        Assert.True(await restored.RestoreSessionAsync());
        Assert.Equal("ann@example.com", (await restored.GetMeAsync()).Email);
    }

    [Fact]
    public async Task AnUpdateFromAStaleVersionIsRefused()
    {
        await using var server = await StartAsync();
        var (api, workspace) = await RegisterAsync(server);
        var start = DateTimeOffset.UtcNow.AddHours(-2);
        var entry = await api.CreateTimeEntryAsync(workspace, new CreateTimeEntryRequest { Description = "Draft", Start = start, Stop = start.AddHours(1) });
        // This update is based on the entry as created, so afterwards the server's copy has moved
        // past it.
        await api.UpdateTimeEntryAsync(workspace, entry, new TimeEntryRequest { Description = "Final" });

        // Passing that same older entry again is a stale write. It must fail with 409 Conflict and
        // a message, leaving the description as Final.
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.UpdateTimeEntryAsync(workspace, entry, new TimeEntryRequest { Description = "Stale" }));

        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        Assert.NotEmpty(refused.Message);
        Assert.Equal("Final", (await api.GetTimeEntryAsync(workspace, entry.Id))!.Description);
    }

    [Fact]
    public async Task ASummaryReportSumsTheEntriesByProject()
    {
        await using var server = await StartAsync();
        var (api, workspace) = await RegisterAsync(server);
        var project = await api.CreateProjectAsync(workspace, new ProjectRequest { Name = "Website", IsBillable = true });
        // Rounding goes up to 15 minutes, so the hour stays 3600 s and the 20 minutes become 1800
        // s. The 30-minute entry stays 1800 s. Website sums 3600 + 1800 = 5400 s, all billable.
        // The entry with no project forms its own 1800 s group, and the total is 7200 s over three
        // entries.
        var day = new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
        await api.CreateTimeEntryAsync(workspace, new CreateTimeEntryRequest { ProjectId = project.Id, Start = day, Stop = day.AddHours(1) });
        await api.CreateTimeEntryAsync(workspace, new CreateTimeEntryRequest { ProjectId = project.Id, Start = day.AddDays(1), Stop = day.AddDays(1).AddMinutes(20) });
        await api.CreateTimeEntryAsync(workspace, new CreateTimeEntryRequest { Description = "Email", Start = day.AddHours(2), Stop = day.AddHours(2.5) });

        var report = await api.GetSummaryReportAsync(workspace, new SummaryReportRequest
        {
            GroupBy = ReportGrouping.Project, From = DateOnly.FromDateTime(day.Date), To = DateOnly.FromDateTime(day.Date).AddDays(6),
            Rounding = RoundingMode.Up, RoundingMinutes = 15,
        });

        Assert.Equal((5400 + 1800, 5400, 3), (report.Totals.Seconds, report.Totals.BillableSeconds, report.Totals.EntryCount));
        Assert.Equal([("Website", 5400L), ("No project", 1800L)], report.Groups.Select(g => (g.Name, g.Seconds)));
        // The first day holds the hour and the half hour, 5400 s. The second holds the rounded 20
        // minutes, 1800 s.
        Assert.Equal([3600L + 1800, 1800L], report.Buckets.Take(2).Select(b => b.Seconds));
    }

    [Fact]
    public async Task AChangeReachesTheWorkspacesOtherClientButNotTheWriter()
    {
        await using var server = await StartAsync();
        var (writer, workspace) = await RegisterAsync(server);
        var reader = Client(server);
        // Writer and reader are two sessions of the same account, each with its own LiveSync on
        // the workspace.
        await reader.LoginAsync(new LoginRequest { Email = "ann@example.com", Password = "secret123", DeviceName = "Desktop" });
        await using var writerSync = new LiveSync(writer);
        await using var readerSync = new LiveSync(reader);
        // The writer collects every change it hears, while the reader completes a task with its
        // first one.
        var (heardByWriter, heardByReader) = (new List<SyncChange>(), new TaskCompletionSource<SyncChange>());
        writerSync.Changed += heardByWriter.Add;
        readerSync.Changed += change => heardByReader.TrySetResult(change);
        await writerSync.StartAsync(workspace);
        await readerSync.StartAsync(workspace);

        var entry = await writer.CreateTimeEntryAsync(workspace, new CreateTimeEntryRequest { Description = "Shared" });
        // Within ten seconds, the reader must hear the writer's new entry as a change of kind
        // entry carrying its id.
        Assert.Equal(new SyncChange(workspace, "entry", entry.Id), await heardByReader.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // The reader's own write comes back to the writer after anything the writer might have heard of its own.
        var tag = await reader.CreateTagAsync(workspace, new TagRequest { Name = "urgent" });
        // Polls up to 100 times at 100 ms, about ten seconds, until the writer has heard
        // something. The list must then hold only the reader's tag change.
        for (var waited = 0; heardByWriter.Count == 0 && waited < 100; waited++) await Task.Delay(100);
        Assert.Equal([new SyncChange(workspace, "tag", tag.Id)], heardByWriter);
    }
}
