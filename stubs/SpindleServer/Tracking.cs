// A stand-in for the Spindle server: time entries, projects and their tasks, clients and tags.
using Spindle.Core;

namespace SpindleServer;

public static class Tracking
{
    public static void Map(RouteGroupBuilder api, Store store)
    {
        var entries = api.MapGroup("/workspaces/{wid:guid}/time-entries");

        entries.MapGet("", (HttpContext c, Guid wid, DateTimeOffset from, DateTimeOffset to) =>
            store.Refuse(c, wid, out var ws) ?? Results.Ok(Mine(c, ws)
                .Where(e => e.Start < to && (e.Stop ?? DateTimeOffset.MaxValue) > from)
                .OrderByDescending(e => e.Start)));

        entries.MapGet("/{id:guid}", (HttpContext c, Guid wid, Guid id) =>
            store.Refuse(c, wid, out var ws) ?? (Find(c, ws, id) is { } entry ? Results.Ok(entry.Value) : Gone()));

        api.MapGet("/me/time-entries/current", (HttpContext c) =>
            store.WorkspacesOf(c.Me().User).SelectMany(w => Mine(c, w)).FirstOrDefault(e => e.Stop is null) is { } running
                ? Results.Ok(running)
                : Results.NoContent());

        entries.MapPost("", (HttpContext c, Guid wid, CreateTimeEntryRequest r) =>
        {
            if (store.Refuse(c, wid, out var ws, writeTime: true) is { } refused) return refused;
            var id = r.Id ?? Guid.NewGuid();
            // A create sent again (offline, or after a lost answer) finds the entry it made the first time.
            if (ws.Entries.FirstOrDefault(e => e.Value.Id == id) is { } sent)
                return sent.UserId == c.Me().User.Id ? Results.Ok(sent.Value) : Http.Fail(409, "That id is taken.");
            var entry = new Entry(c.Me().User.Id, new TimeEntryResponse { Id = id, WorkspaceId = wid });
            var request = new TimeEntryRequest
            {
                Description = r.Description ?? "", ProjectId = r.ProjectId, TaskId = r.TaskId, TagIds = r.TagIds ?? [],
                IsBillable = r.IsBillable ?? ws.Projects.FirstOrDefault(p => p.Id == r.ProjectId)?.IsBillable ?? false,
                Shares = r.Shares ?? [], DescribeParts = r.DescribeParts, Start = r.Start ?? DateTimeOffset.UtcNow, Stop = r.Stop,
            };
            return Write(c, store, ws, entry, request) is { } error ? Http.Fail(400, error) : Results.Ok(entry.Value);
        });

        entries.MapPut("/{id:guid}", (HttpContext c, Guid wid, Guid id, TimeEntryRequest r) =>
        {
            if (store.Refuse(c, wid, out var ws, writeTime: true) is { } refused) return refused;
            if (Find(c, ws, id) is not { } entry) return Gone();
            if (Stale(c, entry) is { } stale) return stale;
            return Write(c, store, ws, entry, r) is { } error ? Http.Fail(400, error) : Results.Ok(entry.Value);
        });

        entries.MapPost("/{id:guid}/stop", (HttpContext c, Guid wid, Guid id, StopTimeEntryRequest r) =>
        {
            if (store.Refuse(c, wid, out var ws, writeTime: true) is { } refused) return refused;
            if (Find(c, ws, id) is not { } entry) return Gone();
            if (Stale(c, entry) is { } stale) return stale;
            if (entry.Value.Stop is not null) return Http.Fail(409, "This entry has already stopped.", "not_running");
            var stop = r.Stop ?? DateTimeOffset.UtcNow;
            return Write(c, store, ws, entry, new TimeEntryRequest { Stop = stop < entry.Value.Start ? entry.Value.Start : stop }) is { } error
                ? Http.Fail(400, error)
                : Results.Ok(entry.Value);
        });

        entries.MapDelete("/{id:guid}", (HttpContext c, Guid wid, Guid id) =>
        {
            if (store.Refuse(c, wid, out var ws, writeTime: true) is { } refused) return refused;
            if (Find(c, ws, id) is not { } entry) return Gone();
            if (Stale(c, entry) is { } stale) return stale;
            ws.Entries.Remove(entry);
            c.Changed(wid, "entry", id);
            return Results.NoContent();
        });

        entries.MapPost("/bulk-update", (HttpContext c, Guid wid, BulkUpdateTimeEntriesRequest r) =>
        {
            if (store.Refuse(c, wid, out var ws, writeTime: true) is { } refused) return refused;
            var found = r.Ids.Select(id => Find(c, ws, id)).ToArray();
            if (found.Any(e => e is null)) return Gone();
            foreach (var entry in found)
                if (Invalid(ws, Patch(entry!.Value, r.Changes)) is { } error) return Http.Fail(400, error);
            foreach (var entry in found) Write(c, store, ws, entry!, r.Changes);
            return Results.Ok(found.Select(e => e!.Value));
        });

        entries.MapPost("/bulk-delete", (HttpContext c, Guid wid, BulkDeleteTimeEntriesRequest r) =>
        {
            if (store.Refuse(c, wid, out var ws, writeTime: true) is { } refused) return refused;
            foreach (var entry in r.Ids.Select(id => Find(c, ws, id)).OfType<Entry>().ToArray())
            {
                ws.Entries.Remove(entry);
                c.Changed(wid, "entry", entry.Value.Id);
            }
            return Results.NoContent();
        });

        entries.MapGet("/suggestions", (HttpContext c, Guid wid, string? search, int? limit) =>
            store.Refuse(c, wid, out var ws) ?? Results.Ok(Mine(c, ws)
                .Where(e => e.Description.Length > 0 && e.Description.Contains(search ?? "", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.Start)
                .DistinctBy(e => (e.Description, e.ProjectId, e.TaskId))
                .Take(limit ?? 10)
                .Select(e => new TimeEntrySuggestion
                {
                    Description = e.Description, ProjectId = e.ProjectId, TaskId = e.TaskId, TagIds = e.TagIds,
                    IsBillable = e.IsBillable, Shares = e.Shares,
                })));

        entries.MapGet("/descriptions", (HttpContext c, Guid wid, string? search, Guid? projectId, int? limit) =>
            store.Refuse(c, wid, out var ws) ?? Results.Ok(Mine(c, ws)
                .Where(e => projectId is null || e.ProjectId == projectId)
                .OrderByDescending(e => e.Start)
                .Select(e => e.Description)
                .Where(d => d.Length > 0 && d.Contains(search ?? "", StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .Take(limit ?? 8)));

        MapCatalog(api.MapGroup("/workspaces/{wid:guid}"), store);
    }

    private static void MapCatalog(RouteGroupBuilder ws, Store store)
    {
        ws.MapGet("/projects", (HttpContext c, Guid wid, bool? includeArchived) =>
            store.Refuse(c, wid, out var w) ?? Results.Ok(w.Projects.Where(p => includeArchived == true || p.ArchivedAt is null).Select(p => Project(c, w, p))));

        ws.MapPost("/projects", (HttpContext c, Guid wid, ProjectRequest r) =>
        {
            if (store.Refuse(c, wid, out var w) is { } refused) return refused;
            if (BadProject(w, r, null) is { } bad) return bad;
            var project = Fill(new ProjectResponse { Id = Guid.NewGuid() }, r);
            w.Projects.Add(project);
            c.Changed(wid, "project", project.Id);
            return Results.Ok(Project(c, w, project));
        });

        ws.MapPut("/projects/{id:guid}", (HttpContext c, Guid wid, Guid id, ProjectRequest r) =>
        {
            if (store.Refuse(c, wid, out var w) is { } refused) return refused;
            if (w.Projects.FirstOrDefault(p => p.Id == id) is not { } project) return Gone("project");
            if (BadProject(w, r, id) is { } bad) return bad;
            return Replace(c, w, w.Projects, project, Fill(project, r), "project", id);
        });

        ws.MapDelete("/projects/{id:guid}", (HttpContext c, Guid wid, Guid id) =>
        {
            if (store.Refuse(c, wid, out var w) is { } refused) return refused;
            if (w.Projects.RemoveAll(p => p.Id == id) == 0) return Gone("project");
            // Its time stays, without a project (and so without its tasks).
            Rewrite(c, w, e => e.ProjectId != id && e.Shares.All(s => s.ProjectId != id) ? null : e with
            {
                ProjectId = e.ProjectId == id ? null : e.ProjectId,
                TaskId = e.ProjectId == id ? null : e.TaskId,
                Shares = [.. e.Shares.Select(s => s.ProjectId == id ? s with { ProjectId = null, TaskId = null } : s)],
            });
            c.Changed(wid, "project", id);
            return Results.NoContent();
        });

        foreach (var (verb, archived) in new[] { ("archive", true), ("restore", false) })
        {
            ws.MapPost("/projects/{id:guid}/" + verb, (HttpContext c, Guid wid, Guid id) =>
                store.Refuse(c, wid, out var w) ?? (w.Projects.FirstOrDefault(p => p.Id == id) is { } project
                    ? Replace(c, w, w.Projects, project, project with { ArchivedAt = archived ? project.ArchivedAt ?? DateTimeOffset.UtcNow : null }, "project", id)
                    : Gone("project")));

            ws.MapPost("/clients/{id:guid}/" + verb, (HttpContext c, Guid wid, Guid id) =>
                store.Refuse(c, wid, out var w) ?? (w.Clients.FirstOrDefault(x => x.Id == id) is { } client
                    ? Replace(c, w, w.Clients, client, Archive(client, archived), "client", id)
                    : Gone("client")));
        }

        ws.MapPost("/projects/{pid:guid}/tasks", (HttpContext c, Guid wid, Guid pid, TaskRequest r) =>
        {
            if (store.Refuse(c, wid, out var w) is { } refused) return refused;
            if (w.Projects.FirstOrDefault(p => p.Id == pid) is not { } project) return Gone("project");
            if (BadName(r.Name, project.Tasks.Select(t => t.Name), "task") is { } bad) return bad;
            var task = new TaskResponse { Id = Guid.NewGuid(), ProjectId = pid, Name = r.Name.Trim(), EstimateSeconds = r.EstimateSeconds, IsDone = r.IsDone };
            Replace(c, w, w.Projects, project, project with { Tasks = [.. project.Tasks, task] }, "task", task.Id);
            return Results.Ok(task);
        });

        ws.MapPut("/projects/{pid:guid}/tasks/{id:guid}", (HttpContext c, Guid wid, Guid pid, Guid id, TaskRequest r) =>
        {
            if (store.Refuse(c, wid, out var w) is { } refused) return refused;
            if (w.Projects.FirstOrDefault(p => p.Id == pid) is not { } project || project.Tasks.FirstOrDefault(t => t.Id == id) is not { } task) return Gone("task");
            if (BadName(r.Name, project.Tasks.Where(t => t.Id != id).Select(t => t.Name), "task") is { } bad) return bad;
            task = task with { Name = r.Name.Trim(), EstimateSeconds = r.EstimateSeconds, IsDone = r.IsDone };
            Replace(c, w, w.Projects, project, project with { Tasks = [.. project.Tasks.Select(t => t.Id == id ? task : t)] }, "task", id);
            return Results.Ok(task);
        });

        ws.MapDelete("/projects/{pid:guid}/tasks/{id:guid}", (HttpContext c, Guid wid, Guid pid, Guid id) =>
        {
            if (store.Refuse(c, wid, out var w) is { } refused) return refused;
            if (w.Projects.FirstOrDefault(p => p.Id == pid) is not { } project || project.Tasks.All(t => t.Id != id)) return Gone("task");
            Replace(c, w, w.Projects, project, project with { Tasks = [.. project.Tasks.Where(t => t.Id != id)] }, "task", id);
            Rewrite(c, w, e => e.TaskId != id && e.Shares.All(s => s.TaskId != id) ? null : e with
            {
                TaskId = e.TaskId == id ? null : e.TaskId,
                Shares = [.. e.Shares.Select(s => s.TaskId == id ? s with { TaskId = null } : s)],
            });
            return Results.NoContent();
        });

        ws.MapGet("/clients", (HttpContext c, Guid wid, bool? includeArchived) =>
            store.Refuse(c, wid, out var w) ?? Results.Ok(w.Clients.Where(x => includeArchived == true || x.ArchivedAt is null).Select(x => Client(w, x))));

        ws.MapPost("/clients", (HttpContext c, Guid wid, ClientRequest r) =>
        {
            if (store.Refuse(c, wid, out var w) is { } refused) return refused;
            if (BadName(r.Name, w.Clients.Select(x => x.Name), "client") is { } bad) return bad;
            var client = Archive(new ClientResponse { Id = Guid.NewGuid(), Name = r.Name.Trim() }, r.Archived);
            w.Clients.Add(client);
            c.Changed(wid, "client", client.Id);
            return Results.Ok(Client(w, client));
        });

        ws.MapPut("/clients/{id:guid}", (HttpContext c, Guid wid, Guid id, ClientRequest r) =>
        {
            if (store.Refuse(c, wid, out var w) is { } refused) return refused;
            if (w.Clients.FirstOrDefault(x => x.Id == id) is not { } client) return Gone("client");
            if (BadName(r.Name, w.Clients.Where(x => x.Id != id).Select(x => x.Name), "client") is { } bad) return bad;
            return Replace(c, w, w.Clients, client, Archive(client with { Name = r.Name.Trim() }, r.Archived), "client", id);
        });

        ws.MapDelete("/clients/{id:guid}", (HttpContext c, Guid wid, Guid id) =>
        {
            if (store.Refuse(c, wid, out var w) is { } refused) return refused;
            if (w.Clients.RemoveAll(x => x.Id == id) == 0) return Gone("client");
            // Its projects stay, without a client.
            foreach (var project in w.Projects.Where(p => p.ClientId == id).ToArray())
                Replace(c, w, w.Projects, project, project with { ClientId = null }, "project", project.Id);
            c.Changed(wid, "client", id);
            return Results.NoContent();
        });

        ws.MapGet("/tags", (HttpContext c, Guid wid) =>
            store.Refuse(c, wid, out var w) ?? Results.Ok(w.Tags.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)));

        ws.MapPost("/tags", (HttpContext c, Guid wid, TagRequest r) =>
        {
            if (store.Refuse(c, wid, out var w) is { } refused) return refused;
            if (BadName(r.Name, w.Tags.Select(t => t.Name), "tag") is { } bad) return bad;
            var tag = new TagResponse { Id = Guid.NewGuid(), Name = r.Name.Trim() };
            w.Tags.Add(tag);
            c.Changed(wid, "tag", tag.Id);
            return Results.Ok(tag);
        });

        ws.MapPut("/tags/{id:guid}", (HttpContext c, Guid wid, Guid id, TagRequest r) =>
        {
            if (store.Refuse(c, wid, out var w) is { } refused) return refused;
            if (w.Tags.FirstOrDefault(t => t.Id == id) is not { } tag) return Gone("tag");
            if (BadName(r.Name, w.Tags.Where(t => t.Id != id).Select(t => t.Name), "tag") is { } bad) return bad;
            return Replace(c, w, w.Tags, tag, tag with { Name = r.Name.Trim() }, "tag", id);
        });

        ws.MapDelete("/tags/{id:guid}", (HttpContext c, Guid wid, Guid id) =>
        {
            if (store.Refuse(c, wid, out var w) is { } refused) return refused;
            if (w.Tags.RemoveAll(t => t.Id == id) == 0) return Gone("tag");
            // It comes off every entry that has it; the time stays.
            Rewrite(c, w, e => e.TagIds.Contains(id) ? e with { TagIds = [.. e.TagIds.Where(t => t != id)] } : null);
            c.Changed(wid, "tag", id);
            return Results.NoContent();
        });
    }

    private static IEnumerable<TimeEntryResponse> Mine(HttpContext c, Workspace ws) =>
        ws.Entries.Where(e => e.UserId == c.Me().User.Id).Select(e => e.Value);

    private static Entry? Find(HttpContext c, Workspace ws, Guid id) =>
        ws.Entries.FirstOrDefault(e => e.Value.Id == id && e.UserId == c.Me().User.Id);

    private static IResult Gone(string what = "entry") => Http.Fail(404, $"This {what} doesn't exist any more.");

    /// <summary>A 409 when the request's If-Match names a version the entry has moved past.</summary>
    private static IResult? Stale(HttpContext c, Entry entry)
    {
        var expected = c.Request.Headers.IfMatch.ToString().Replace("W/", "").Trim().Trim('"');
        return expected.Length > 0 && expected != "*" && expected != entry.Value.Version
            ? Http.Fail(409, "This entry was changed somewhere else. Reload it and try again.", "version_conflict")
            : null;
    }

    /// <summary>The entry with the request's fields applied; a field left null stays as it is, Guid.Empty clears a project or task.</summary>
    public static TimeEntryResponse Patch(TimeEntryResponse e, TimeEntryRequest r)
    {
        var projectId = r.ProjectId is { } p ? p == Guid.Empty ? null : p : e.ProjectId;
        var taskId = r.TaskId is { } t ? t == Guid.Empty ? null : t : projectId == e.ProjectId ? e.TaskId : null;
        var billable = r.IsBillable ?? e.IsBillable;
        TimeShareResponse[] shares = r.Shares is null ? e.Shares : r.Shares.Length < 2 ? [] : [.. r.Shares.Select(s => new TimeShareResponse
        {
            ProjectId = s.ProjectId, TaskId = s.TaskId, IsBillable = s.IsBillable ?? billable, Percent = s.Percent, Description = s.Description,
        })];
        var (parts, description) = SplitMath.Described(shares, r.Description ?? e.Description, r.DescribeParts, e);
        return e with
        {
            Description = description, ProjectId = projectId, TaskId = taskId, TagIds = r.TagIds ?? e.TagIds, IsBillable = billable,
            Shares = parts, Start = r.Start ?? e.Start, Stop = r.Stop ?? e.Stop, Version = Store.NewVersion(),
        };
    }

    /// <summary>Why an entry can't be kept as it is, or null.</summary>
    public static string? Invalid(Workspace ws, TimeEntryResponse e)
    {
        if (e.Stop < e.Start) return "An entry can't end before it starts.";
        if (e.Shares.Length > 1 && (e.Shares.Any(s => s.Percent <= 0) || e.Shares.Sum(s => s.Percent) != 100))
            return "The parts of a split must add up to 100%.";
        foreach (var (projectId, taskId) in e.Shares.Select(s => (s.ProjectId, s.TaskId)).Append((e.ProjectId, e.TaskId)))
        {
            var project = ws.Projects.FirstOrDefault(p => p.Id == projectId);
            if (projectId is not null && project is null) return "That project doesn't exist any more.";
            if (taskId is not null && project?.Tasks.Any(t => t.Id == taskId) != true) return "That task isn't one of the project's.";
        }
        return e.TagIds.Any(id => ws.Tags.All(t => t.Id != id)) ? "That tag doesn't exist any more." : null;
    }

    /// <summary>Applies a change to an entry (adding it when new): checked, given a new version, the user's other
    /// running entry stopped when this one runs, and the change announced. Returns why it was refused, or null.</summary>
    public static string? Write(HttpContext c, Store store, Workspace ws, Entry entry, TimeEntryRequest request)
    {
        var value = Patch(entry.Value, request);
        if (Invalid(ws, value) is { } error) return error;
        entry.Value = value;
        if (!ws.Entries.Contains(entry)) ws.Entries.Add(entry);
        c.Changed(ws.Id, "entry", value.Id);
        if (value.Stop is not null) return null;
        foreach (var other in store.WorkspacesOf(c.Me().User))
            foreach (var running in other.Entries.Where(e => e != entry && e.UserId == entry.UserId && e.Value.Stop is null))
            {
                running.Value = running.Value with { Stop = running.Value.Start > value.Start ? running.Value.Start : value.Start, Version = Store.NewVersion() };
                c.Changed(other.Id, "entry", running.Value.Id);
            }
        return null;
    }

    /// <summary>Changes every entry <paramref name="change"/> answers for (null leaves one alone).</summary>
    private static void Rewrite(HttpContext c, Workspace ws, Func<TimeEntryResponse, TimeEntryResponse?> change)
    {
        foreach (var entry in ws.Entries)
            if (change(entry.Value) is { } changed)
            {
                entry.Value = changed with { Version = Store.NewVersion() };
                c.Changed(ws.Id, "entry", changed.Id);
            }
    }

    private static IResult Replace<T>(HttpContext c, Workspace ws, List<T> list, T old, T value, string kind, Guid id)
        where T : class
    {
        list[list.IndexOf(old)] = value;
        c.Changed(ws.Id, kind, id);
        return Results.Ok(value switch
        {
            ProjectResponse project => Project(c, ws, project),
            ClientResponse client => Client(ws, client),
            _ => (object)value,
        });
    }

    private static IResult? BadName(string? name, IEnumerable<string> taken, string what) =>
        string.IsNullOrWhiteSpace(name) ? Http.Fail(400, $"Give the {what} a name.")
        : taken.Any(t => t.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)) ? Http.Fail(409, $"There's already a {what} named “{name.Trim()}”.")
        : null;

    private static IResult? BadProject(Workspace ws, ProjectRequest r, Guid? id) =>
        BadName(r.Name, ws.Projects.Where(p => p.Id != id).Select(p => p.Name), "project")
        ?? (r.ClientId is { } client && ws.Clients.All(x => x.Id != client) ? Http.Fail(400, "That client doesn't exist any more.") : null);

    private static ProjectResponse Fill(ProjectResponse p, ProjectRequest r) => p with
    {
        Name = r.Name.Trim(), ClientId = r.ClientId, Color = r.Color, IsPrivate = r.IsPrivate, IsBillable = r.IsBillable,
        SeparateBilledTime = r.SeparateBilledTime ?? p.SeparateBilledTime, EstimateSeconds = r.EstimateSeconds, HourlyRate = r.HourlyRate,
        BillingMode = r.BillingMode ?? p.BillingMode, DailyHours = r.DailyHours,
    };

    private static ClientResponse Archive(ClientResponse client, bool? archived) => archived switch
    {
        true => client with { ArchivedAt = client.ArchivedAt ?? DateTimeOffset.UtcNow },
        false => client with { ArchivedAt = null },
        null => client,
    };

    private static ProjectResponse Project(HttpContext c, Workspace ws, ProjectResponse p) => p with
    {
        TrackedSeconds = Tracked(ws, a => a.ProjectId == p.Id),
        Tasks = [.. p.Tasks.Select(t => t with { TrackedSeconds = Tracked(ws, a => a.TaskId == t.Id) })],
        CanManage = ws.Members[c.Me().User.Id].Role == WorkspaceRole.Admin,
    };

    private static ClientResponse Client(Workspace ws, ClientResponse client) =>
        client with { ActiveProjectCount = ws.Projects.Count(p => p.ClientId == client.Id && p.ArchivedAt is null) };

    private static long Tracked(Workspace ws, Func<TimeAllocation, bool> which) => ws.Entries
        .SelectMany(e => SplitMath.Divide(e.Value, (long)((e.Value.Stop ?? DateTimeOffset.UtcNow) - e.Value.Start).TotalSeconds))
        .Where(which)
        .Sum(a => a.Seconds);
}
