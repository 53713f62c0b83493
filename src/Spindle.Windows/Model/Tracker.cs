using System.Text.Json;
using Spindle.Core;

namespace Spindle.Windows.Model;

/// <summary>
/// Writes time entries to the server, and keeps them on this PC while the server can't be reached: each
/// waiting change is kept in a file beside preferences.json, shown as the entry it makes, and sent in
/// order once the server answers again. A change the server refuses stays with its error until it is
/// retried or discarded.
/// </summary>
public sealed class Tracker(SpindleApiClient api, string file)
{
    /// <summary>
    /// A missing file or unreadable JSON starts with nothing waiting.
    /// </summary>
    private List<PendingChange> pending = Load(file);
    /// <summary>
    /// Held by SyncAsync and DiscardPendingAsync, so a discard never runs in the middle of a send
    /// pass.
    /// </summary>
    private readonly SemaphoreSlim sending = new(1, 1);
    /// <summary>The change on its way to the server: a change made meanwhile waits behind it rather than folding into it.</summary>
    private Guid? inFlight;

    /// <summary>The changes waiting for the server, oldest first.</summary>
    public IReadOnlyList<PendingChange> PendingChanges => pending;

    /// <summary>The last write or sync could not reach the server (a read that reaches it clears this).</summary>
    public bool IsOffline { get; set; }

    public async Task<TimeEntryResponse> CreateAsync(Guid workspaceId, CreateTimeEntryRequest request)
    {
        // The id is fixed here, so a queued create and any later changes to it name the entry the
        // server will create.
        var id = request.Id ?? Guid.NewGuid();
        request = request with { Id = id };
        // With a change already waiting for this entry, the server is skipped so the entry's
        // changes go out in order. Only an unreachable server falls through to the queue; an
        // ApiException reaches the caller.
        if (!Waits(id))
            try { return await Online(() => api.CreateTimeEntryAsync(workspaceId, request)); }
            catch (HttpRequestException) { }
        var desired = Created(workspaceId, request);
        Queue(new PendingChange(Guid.NewGuid(), PendingChangeKind.Create, workspaceId, id, null, desired));
        return desired;
    }

    public async Task<TimeEntryResponse> UpdateAsync(TimeEntryResponse current, TimeEntryRequest request)
    {
        // Done before both sending and Applied, so a null project or task clears it in the server
        // and locally alike.
        request = Whole(request);
        if (!Waits(current.Id))
            try { return await Online(() => api.UpdateTimeEntryAsync(current.WorkspaceId, current, request)); }
            catch (HttpRequestException) { }
        var desired = Applied(current, request);
        Queue(new PendingChange(Guid.NewGuid(), PendingChangeKind.Update, current.WorkspaceId, current.Id, current, desired));
        return desired;
    }

    public async Task<TimeEntryResponse> StopAsync(TimeEntryResponse running, DateTimeOffset at)
    {
        if (!Waits(running.Id))
            try { return await Online(() => api.StopTimeEntryAsync(running.WorkspaceId, running.Id, at, version: running.Version)); }
            catch (HttpRequestException) { }
        var desired = running with { Stop = at };
        Queue(new PendingChange(Guid.NewGuid(), PendingChangeKind.Stop, running.WorkspaceId, running.Id, running, desired));
        return desired;
    }

    public async Task DeleteAsync(TimeEntryResponse entry)
    {
        if (!Waits(entry.Id))
            try { await Online(async () => { await api.DeleteTimeEntryAsync(entry.WorkspaceId, entry); return true; }); return; }
            catch (HttpRequestException) { }
        // A null Desired marks a delete; Apply removes the entry.
        Queue(new PendingChange(Guid.NewGuid(), PendingChangeKind.Delete, entry.WorkspaceId, entry.Id, entry, null));
    }

    /// <summary>The server's entries of a workspace with what waits on this PC laid over them.</summary>
    public List<TimeEntryResponse> Apply(IEnumerable<TimeEntryResponse> server, Guid workspaceId)
    {
        var entries = server.ToDictionary(e => e.Id);
        // Changes are laid on oldest first, so an entry's latest change wins. A waiting create
        // adds an entry the server lacks.
        foreach (var change in pending.Where(c => c.WorkspaceId == workspaceId))
            if (change.Desired is { } desired) entries[change.EntryId] = desired;
            else entries.Remove(change.EntryId);
        return [.. entries.Values];
    }

    /// <summary>
    /// Sends what waits, in order. A change the server refuses keeps its error, and the later changes to
    /// the same entry wait behind it. True when something reached the server.
    /// </summary>
    public async Task<bool> SyncAsync()
    {
        await sending.WaitAsync();
        try { return await SendPendingAsync(); }
        finally { sending.Release(); }
    }

    private async Task<bool> SendPendingAsync()
    {
        var sent = false;
        var blocked = new HashSet<Guid>();
        // The ids are snapshotted because pending is replaced and can change while a send awaits.
        foreach (var id in pending.Select(c => c.Id).ToArray())
        {
            // A create dropped meanwhile, by deleting its entry, is no longer there to send.
            if (pending.Find(c => c.Id == id) is not { } change) continue;
            // A refused change blocks the later changes to its entry; other entries still send.
            if (change.Error is not null || blocked.Contains(change.EntryId)) { blocked.Add(change.EntryId); continue; }
            // Marks the change being sent, so Queue appends a new change instead of folding into
            // one about to be removed.
            inFlight = change.Id;
            try
            {
                var entry = await Online(() => SendAsync(change));
                pending.Remove(change);
                // The entry's later changes now build on the server's answer.
                pending = [.. pending.Select(c => c.EntryId == entry.Id ? c with { Baseline = entry } : c)];
                sent = true;
            }
            catch (HttpRequestException) { break; }
            catch (ApiException error)
            {
                pending[pending.IndexOf(change)] = change with { Error = error.Message };
                blocked.Add(change.EntryId);
            }
        }
        // Saved once, after a break as well as a full pass.
        inFlight = null;
        Save();
        return sent;
    }

    /// <summary>Clears a refused change's error and sends again.</summary>
    public async Task RetryPendingAsync(Guid id)
    {
        var index = pending.FindIndex(c => c.Id == id);
        if (index < 0) return;
        // With the error cleared, the send pass no longer skips this change or the later ones to
        // its entry.
        pending[index] = pending[index] with { Error = null };
        await SyncAsync();
    }

    /// <summary>A change was discarded: its entry is back as it was before it (its baseline; none for a create).</summary>
    public event Action<PendingChange>? Discarded;

    /// <summary>Drops a change and the later ones to the same entry, so the server's entry shows again.</summary>
    public async Task DiscardPendingAsync(Guid id)
    {
        await sending.WaitAsync();
        try
        {
            var index = pending.FindIndex(c => c.Id == id);
            if (index < 0) return;
            var change = pending[index];
            // Keeps everything before the change, and the later changes to other entries.
            pending = [.. pending.Where((c, i) => i < index || c.EntryId != change.EntryId)];
            Save();
            // Raised after the file is saved, with the dropped change so its Baseline can be
            // restored.
            Discarded?.Invoke(change);
        }
        finally { sending.Release(); }
    }

    /// <summary>
    /// Update and Stop send against the Baseline, the server entry the change was made on.
    /// </summary>
    private Task<TimeEntryResponse> SendAsync(PendingChange change) => change.Kind switch
    {
        PendingChangeKind.Create => api.CreateTimeEntryAsync(change.WorkspaceId, Request(change.Desired!)),
        PendingChangeKind.Update => api.UpdateTimeEntryAsync(change.WorkspaceId, change.Baseline!, Whole(change.Desired!.Request())),
        PendingChangeKind.Stop => api.StopTimeEntryAsync(change.WorkspaceId, change.EntryId, change.Desired!.Stop, version: change.Baseline!.Version),
        _ => DeletedAsync(change),
    };

    private async Task<TimeEntryResponse> DeletedAsync(PendingChange change)
    {
        await api.DeleteTimeEntryAsync(change.WorkspaceId, change.Baseline!);
        // A delete has no answer, so the baseline is handed back for the send pass to rebase on.
        return change.Baseline!;
    }

    /// <summary>Runs a request, noting whether the server could be reached; a timeout counts as unreachable.</summary>
    private async Task<T> Online<T>(Func<Task<T>> request)
    {
        try
        {
            var result = await request();
            IsOffline = false;
            return result;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            IsOffline = true;
            // A timeout is rethrown as HttpRequestException so callers need only one catch, with
            // the original kept as inner exception.
            throw error as HttpRequestException ?? new HttpRequestException(error.Message, error);
        }
    }

    /// <summary>Whether an entry already has a change waiting, so a new one must wait behind it.</summary>
    private bool Waits(Guid entryId) => pending.Any(c => c.EntryId == entryId);

    /// <summary>
    /// Keeps a change. One made to an entry whose last change still waits folds into it, against the
    /// same server entry; deleting an entry still waiting to be created drops the create.
    /// </summary>
    private void Queue(PendingChange change)
    {
        var last = pending.FindLastIndex(c => c.EntryId == change.EntryId);
        // Appended when nothing waits for the entry, when its last change was refused (it keeps
        // its own error), or when that change is being sent.
        if (last < 0 || pending[last].Error is not null || pending[last].Id == inFlight) pending.Add(change);
        else if (change.Kind == PendingChangeKind.Delete && pending[last].Kind == PendingChangeKind.Create) pending.RemoveAt(last);
        else if (change.Kind == PendingChangeKind.Delete) pending[last] = pending[last] with { Kind = PendingChangeKind.Delete, Desired = null };
        else pending[last] = pending[last] with
        {
            Kind = pending[last].Kind == PendingChangeKind.Create ? PendingChangeKind.Create : PendingChangeKind.Update,
            Desired = change.Desired,
        };
        Save();
    }

    private static TimeEntryResponse Created(Guid workspaceId, CreateTimeEntryRequest request) =>
        Applied(new TimeEntryResponse { Id = request.Id!.Value, WorkspaceId = workspaceId, Start = DateTimeOffset.UtcNow }, new TimeEntryRequest
        {
            Description = request.Description,
            ProjectId = request.ProjectId,
            TaskId = request.TaskId,
            TagIds = request.TagIds,
            IsBillable = request.IsBillable,
            Shares = request.Shares,
            Start = request.Start,
            Stop = request.Stop,
        });

    private static CreateTimeEntryRequest Request(TimeEntryResponse entry)
    {
        var request = entry.Request();
        return new CreateTimeEntryRequest
        {
            Id = entry.Id,
            Description = request.Description,
            ProjectId = request.ProjectId,
            TaskId = request.TaskId,
            TagIds = request.TagIds ?? [],
            IsBillable = request.IsBillable,
            Shares = request.Shares ?? [],
            DescribeParts = entry.Shares.Length > 1 ? SplitMath.DescribesParts(entry) : null,
            Start = request.Start,
            Stop = request.Stop,
        };
    }

    /// <summary>
    /// The program's requests carry the whole entry, so no project or task is sent as Guid.Empty, which
    /// clears it; null would leave the server's as it was.
    /// </summary>
    private static TimeEntryRequest Whole(TimeEntryRequest request) =>
        request with { ProjectId = request.ProjectId ?? Guid.Empty, TaskId = request.TaskId ?? Guid.Empty };

    /// <summary>An entry as a request leaves it: null fields stay as they are, an empty id clears.</summary>
    public static TimeEntryResponse Applied(TimeEntryResponse entry, TimeEntryRequest request) => entry with
    {
        Description = request.Description ?? entry.Description,
        ProjectId = request.ProjectId is { } project ? project == Guid.Empty ? null : project : entry.ProjectId,
        TaskId = request.TaskId is { } task ? task == Guid.Empty ? null : task : entry.TaskId,
        TagIds = request.TagIds ?? entry.TagIds,
        IsBillable = request.IsBillable ?? entry.IsBillable,
        Shares = request.Shares is { } shares
            ? [.. shares.Select(s => new TimeShareResponse
            {
                ProjectId = s.ProjectId, TaskId = s.TaskId, IsBillable = s.IsBillable ?? false, Percent = s.Percent, Description = s.Description,
            })]
            : entry.Shares,
        Start = request.Start ?? entry.Start,
        Stop = request.Stop ?? entry.Stop,
    };

    private static List<PendingChange> Load(string file)
    {
        try
        {
            return File.Exists(file)
                ? JsonSerializer.Deserialize<List<PendingChange>>(File.ReadAllText(file), SpindleApiClient.JsonOptions) ?? []
                : [];
        }
        catch (JsonException) { return []; }
    }

    private void Save()
    {
        // The folder is made first, so the first save works before preferences.json exists.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(pending, SpindleApiClient.JsonOptions));
    }
}
