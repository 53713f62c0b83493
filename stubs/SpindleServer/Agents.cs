// A stand-in for the Spindle server: agent activity (settings, repository links, uploaded sessions, split suggestions)
// and agent proposals, with the stand-in's own paths for what an agent or a billing system would do.
using System.Text.Json;
using Spindle.Core;

namespace SpindleServer;

/// <summary>Body of the stand-in's proposal path: what an agent sends through the server's MCP endpoint.</summary>
public sealed record NewProposal(Guid Workspace, Guid? EntryId, ProposedFieldsResponse? Fields, string? Reason, string? Client);

public sealed record ProposalAnswer(string State, Guid? EntryId);

public static class Agents
{
    public static void Map(WebApplication app, RouteGroupBuilder api, Store store)
    {
        api.MapGet("/me/agent-activity/settings", (HttpContext c) => c.Me().User.Agent);

        api.MapPut("/me/agent-activity/settings", (HttpContext c, AgentActivitySettingsRequest r) =>
        {
            var user = c.Me().User;
            // Turned off, the account forgets the sessions it was sent.
            if (!r.Sync) user.AgentSessions.Clear();
            user.Agent = new AgentActivitySettingsResponse
            {
                Sync = r.Sync, Titles = r.Sync && r.Titles,
                SyncedSince = r.Sync ? user.Agent.SyncedSince ?? DateTimeOffset.UtcNow : null,
            };
            return user.Agent;
        });

        api.MapGet("/me/agent-activity/links", (HttpContext c, bool? includeNoProject) =>
            c.Me().User.Links.Where(l => includeNoProject == true || l.ProjectId is not null));

        api.MapPut("/workspaces/{wid:guid}/agent-activity/links", (HttpContext c, Guid wid, RepositoryLinkRequest r) =>
        {
            if (store.Refuse(c, wid, out var ws) is { } refused) return refused;
            if (r.ProjectId is { } id && ws.Projects.All(p => p.Id != id)) return Http.Fail(400, "That project doesn't exist any more.");
            var links = c.Me().User.Links;
            links.RemoveAll(l => l.WorkspaceId == wid && l.Identity == r.Repository.Identity);
            // Neither a project nor "no project": the repository is no longer linked.
            if (r.ProjectId is not null || r.NoProject)
                links.Add(new RepositoryLinkResponse
                {
                    Identity = r.Repository.Identity, Name = r.Repository.Name, ProjectId = r.NoProject ? null : r.ProjectId,
                    WorkspaceId = wid, BranchRules = r.BranchRules ?? [],
                });
            return Results.NoContent();
        });

        api.MapPut("/me/agent-activity/sessions", (HttpContext c, JsonElement body) =>
        {
            var user = c.Me().User;
            if (!user.Agent.Sync) return Http.Fail(409, "Agent activity is turned off for this account.", "sync_off");
            if (!body.TryGetProperty("sessions", out var sessions) || sessions.ValueKind != JsonValueKind.Array)
                return Http.Fail(400, "No sessions were sent.");
            var accepted = new Dictionary<string, JsonElement>();
            foreach (var session in sessions.EnumerateArray())
            {
                if (session.ValueKind != JsonValueKind.Object
                    || !session.TryGetProperty("sessionId", out var id) || id.GetString() is not { Length: > 0 and <= 128 } sessionId
                    || !session.TryGetProperty("runs", out var runs) || runs.ValueKind != JsonValueKind.Array)
                    return Http.Fail(400, "A session is missing its id or its runs.");
                if (!user.Agent.Titles && session.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.String)
                    return Http.Fail(409, "This account no longer takes the agents' asks.", "settings_changed");
                var source = session.TryGetProperty("source", out var s) ? s.GetString() : "";
                accepted[source + "/" + sessionId] = session.Clone();
            }
            foreach (var (key, session) in accepted) user.AgentSessions[key] = session;
            return Results.NoContent();
        });

        // The uploaded sessions the account holds, read back.
        api.MapGet("/me/agent-activity/sessions", (HttpContext c) => c.Me().User.AgentSessions.Values);

        api.MapGet("/me/agent-activity/dismissals", (HttpContext c) => c.Me().User.Dismissed);

        api.MapPost("/workspaces/{wid:guid}/time-entries/{id:guid}/split-suggestion/dismiss", (HttpContext c, Guid wid, Guid id) =>
        {
            if (store.Refuse(c, wid, out var ws) is { } refused) return refused;
            if (ws.Entries.All(e => e.Value.Id != id || e.UserId != c.Me().User.Id)) return Http.Fail(404, "This entry doesn't exist any more.");
            c.Me().User.Dismissed.Add(id);
            return Results.NoContent();
        });

        api.MapGet("/workspaces/{wid:guid}/time-entries/split-suggestions", (HttpContext c, Guid wid, DateTimeOffset from, DateTimeOffset to) =>
            store.Refuse(c, wid, out var ws) ?? Results.Ok(SplitSuggestions(c.Me().User, ws, from, to)));

        var proposals = api.MapGroup("/workspaces/{wid:guid}/agent-proposals");

        proposals.MapGet("", (HttpContext c, Guid wid) =>
        {
            if (store.Refuse(c, wid, out var ws) is { } refused) return refused;
            var mine = ws.Proposals.Where(p => p.UserId == c.Me().User.Id).ToArray();
            return Results.Ok(new AgentProposalsResponse
            {
                Pending = [.. mine.Where(p => p.State == "pending" && p.Value.ExpiresAt > DateTimeOffset.UtcNow).Select(p => Listed(ws, p))],
                Outcomes = [.. mine.Where(p => p.State != "pending").Select(p => new ProposalOutcomeResponse { Id = p.Value.Id, State = p.State, EntryId = p.Result })],
            });
        });

        proposals.MapPost("/{id:guid}/apply", (HttpContext c, Guid wid, Guid id) =>
        {
            if (store.Refuse(c, wid, out var ws, writeTime: true) is { } refused) return refused;
            if (Pending(c, ws, id) is not { } proposal) return Http.Fail(404, "This proposal has been answered already.");
            if (Listed(ws, proposal).Blocking.FirstOrDefault() is { } blocking) return Http.Fail(409, blocking);
            var entry = Target(ws, proposal) ?? new Entry(proposal.UserId, new TimeEntryResponse { Id = Guid.NewGuid(), WorkspaceId = wid });
            if (Tracking.Write(c, store, ws, entry, Request(proposal, Target(ws, proposal))) is { } error) return Http.Fail(400, error);
            (proposal.State, proposal.Result) = ("applied", entry.Value.Id);
            c.Changed(wid, "proposal", id);
            return Results.Ok(new AppliedAgentProposalResponse { Entry = entry.Value });
        });

        proposals.MapPost("/{id:guid}/resolve", (HttpContext c, Guid wid, Guid id, ProposalAnswer r) =>
        {
            if (store.Refuse(c, wid, out var ws) is { } refused) return refused;
            if (r.State is not ("saved" or "discarded")) return Http.Fail(400, "A proposal is answered as saved or discarded.");
            if (Pending(c, ws, id) is not { } proposal) return Http.Fail(404, "This proposal has been answered already.");
            (proposal.State, proposal.Result) = (r.State, r.EntryId ?? proposal.Value.EntryId);
            c.Changed(wid, "proposal", id);
            return Results.NoContent();
        });

        proposals.MapPost("/{id:guid}/reopen", (HttpContext c, Guid wid, Guid id) =>
        {
            if (store.Refuse(c, wid, out var ws) is { } refused) return refused;
            if (ws.Proposals.FirstOrDefault(p => p.Value.Id == id && p.UserId == c.Me().User.Id) is not { } proposal)
                return Http.Fail(404, "This proposal doesn't exist.");
            (proposal.State, proposal.Result) = ("pending", null);
            c.Changed(wid, "proposal", id);
            return Results.NoContent();
        });

        // Only the stand-in has these two paths: an agent's proposal, as the MCP endpoint would take it,
        // and an organization whose plan has ended.
        app.MapPost("/stand-in/agent-proposals", (HttpContext c, NewProposal r) =>
        {
            if (store.Refuse(c, r.Workspace, out var ws) is { } refused) return refused;
            Entry? entry = null;
            if (r.EntryId is { } entryId && (entry = ws.Entries.FirstOrDefault(e => e.Value.Id == entryId && e.UserId == c.Me().User.Id)) is null)
                return Http.Fail(404, "That entry doesn't exist.");
            var now = DateTimeOffset.UtcNow;
            var proposal = new Proposal(c.Me().User.Id, new AgentProposalResponse
            {
                Id = Guid.NewGuid(), WorkspaceId = ws.Id, EntryId = r.EntryId, Original = entry is null ? null : Snapshot(entry.Value),
                Fields = r.Fields ?? new(), Reason = r.Reason ?? "", Client = r.Client ?? "agent", ProposedAt = now, ExpiresAt = now.AddDays(7),
            });
            ws.Proposals.Add(proposal);
            c.Changed(ws.Id, "proposal", proposal.Value.Id);
            return Results.Ok(Listed(ws, proposal));
        });

        app.MapPost("/stand-in/organizations/{id:guid}/read-only", (HttpContext c, Guid id) =>
        {
            if (store.Organizations.FirstOrDefault(o => o.Id == id && o.OwnerId == c.Me().User.Id) is not { } organization)
                return Http.Fail(404, "You own no organization with this id.");
            organization.Access = OrganizationAccess.ReadOnly;
            return Results.NoContent();
        });

        // Adds another account, by its email, to a workspace the caller runs: that account then has a second workspace.
        app.MapPost("/stand-in/workspaces/{id:guid}/members", (HttpContext c, Guid id, string email) =>
        {
            if (store.Workspaces.FirstOrDefault(w => w.Id == id && w.Members.TryGetValue(c.Me().User.Id, out var m) && m.Role == WorkspaceRole.Admin) is not { } workspace)
                return Http.Fail(404, "You run no workspace with this id.");
            if (store.Users.FirstOrDefault(u => u.Email.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase)) is not { } user)
                return Http.Fail(404, "There's no account with this email.");
            workspace.Members.TryAdd(user.Id, (WorkspaceRole.Member, DateTimeOffset.UtcNow));
            return Results.NoContent();
        });
    }

    private static Proposal? Pending(HttpContext c, Workspace ws, Guid id) =>
        ws.Proposals.FirstOrDefault(p => p.Value.Id == id && p.UserId == c.Me().User.Id && p.State == "pending");

    private static Entry? Target(Workspace ws, Proposal p) => ws.Entries.FirstOrDefault(e => e.Value.Id == p.Value.EntryId);

    private static ProposedEntrySnapshotResponse Snapshot(TimeEntryResponse e) => new()
    {
        Start = e.Start, Stop = e.Stop, Description = e.Description, ProjectId = e.ProjectId, TaskId = e.TaskId,
        IsBillable = e.IsBillable, Shares = e.Shares,
    };

    /// <summary>The change a proposal makes, built the way the program builds it (<see cref="AgentProposal.Request"/>).</summary>
    private static TimeEntryRequest Request(Proposal p, Entry? entry)
    {
        var f = p.Value.Fields;
        var work = f.Work is { } w
            ? new ProposalWork(w.ProjectId, w.TaskId, w.IsBillable, w.Shares.Length <= 1 ? [] : [.. w.Shares.Select(ProposalPart.From)])
            : null;
        return new AgentProposal { Fields = new ProposalFields(f.Start, f.Stop, f.Description, work), Client = p.Value.Client }.Request(entry?.Value);
    }

    /// <summary>The proposal with what stands in its way (blocking) or deserves a look (warnings), as things are now.</summary>
    private static AgentProposalResponse Listed(Workspace ws, Proposal p)
    {
        var (blocking, warnings) = (new List<string>(), new List<string>());
        var entry = Target(ws, p);
        if (p.Value.EntryId is not null && entry is null) blocking.Add("The entry it changes has been deleted.");
        else
        {
            var result = Tracking.Patch(entry?.Value ?? new TimeEntryResponse { WorkspaceId = ws.Id }, Request(p, entry));
            if (Tracking.Invalid(ws, result) is { } error) blocking.Add(error);
            if (ws.Entries.FirstOrDefault(e => e != entry && e.UserId == p.UserId && e.Value.Start < (result.Stop ?? DateTimeOffset.MaxValue)
                    && (e.Value.Stop ?? DateTimeOffset.UtcNow) > result.Start) is { } other)
                blocking.Add($"It overlaps “{(other.Value.Description.Length > 0 ? other.Value.Description : "an entry without a description")}”.");
            if (entry is not null && JsonSerializer.Serialize(Snapshot(entry.Value)) != JsonSerializer.Serialize(p.Value.Original))
                warnings.Add("The entry has changed since the agent proposed this.");
        }
        return p.Value with { Blocking = [.. blocking], Warnings = [.. warnings] };
    }

    /// <summary>Each of the user's finished entries in the range that the uploaded sessions place in two or more linked
    /// projects: the share of the overlapping agent time each project had.</summary>
    private static IEnumerable<SplitSuggestionResponse> SplitSuggestions(User user, Workspace ws, DateTimeOffset from, DateTimeOffset to)
    {
        var runs = user.AgentSessions.Values
            .Select(s => (Repository: s.TryGetProperty("repository", out var r) && r.ValueKind == JsonValueKind.Object
                ? new AgentRepositoryDto { Identity = r.GetProperty("identity").GetString() ?? "", Name = r.GetProperty("name").GetString() ?? "" } : null,
                Runs: s.GetProperty("runs").EnumerateArray().Select(run => (Start: run.GetProperty("start").GetInt64(), End: run.GetProperty("end").GetInt64())).ToArray()))
            .SelectMany(s => s.Runs.Select(run => (s.Repository, run.Start, run.End)))
            .ToArray();
        foreach (var entry in ws.Entries.Where(e => e.UserId == user.Id && e.Value.Stop is not null && e.Value.Start < to && e.Value.Stop > from && !user.Dismissed.Contains(e.Value.Id)))
        {
            var (start, stop) = (entry.Value.Start.ToUnixTimeMilliseconds(), entry.Value.Stop!.Value.ToUnixTimeMilliseconds());
            var pieces = runs
                .Select(r => (r.Repository, Seconds: Math.Max(0, Math.Min(stop, r.End) - Math.Max(start, r.Start)) / 1000,
                    Link: user.Links.FirstOrDefault(l => l.WorkspaceId == ws.Id && l.Identity == r.Repository?.Identity && l.ProjectId is not null)))
                .Where(p => p.Seconds > 0)
                .ToArray();
            var parts = pieces.Where(p => p.Link is not null).GroupBy(p => p.Link!.ProjectId).ToArray();
            var attributed = parts.Sum(g => g.Sum(p => p.Seconds));
            if (parts.Length < 2 || attributed == 0) continue;
            var percents = parts.Select(g => (int)(g.Sum(p => p.Seconds) * 100 / attributed)).ToArray();
            percents[Array.IndexOf(percents, percents.Max())] += 100 - percents.Sum();
            yield return new SplitSuggestionResponse
            {
                EntryId = entry.Value.Id,
                Coverage = Math.Min(1m, pieces.Sum(p => p.Seconds) / (decimal)Math.Max(1, (stop - start) / 1000)),
                Parts = [.. parts.Select((g, i) => new SplitSuggestionPartResponse
                {
                    Target = new SplitTargetResponse { ProjectId = g.Key, Repository = g.First().Repository },
                    Repositories = [.. g.Select(p => p.Repository!).DistinctBy(r => r.Identity)],
                    AttentionSeconds = g.Sum(p => p.Seconds),
                    UnattributedSeconds = pieces.Where(p => p.Link is null).Sum(p => p.Seconds),
                    Percent = percents[i],
                })],
            };
        }
    }
}
