/*
 * Reads coding-agent session logs under a home folder and turns them into activity: per-session
 * events, a touch timeline and continuous runs, or a list of sessions with their resolved
 * repositories. Both public read methods hold readGate, so only one read runs at a time. Each
 * gathers sessions through GatherAsync over whole UTC days and then trims events to the requested
 * range. The Sources setter and Clear take only cacheGate, so they can run during a read; they
 * bump generation and empty the cache, and a read that finishes under a different generation
 * yields no data.
 */
using System.Buffers;
using System.Collections.Concurrent;
using Spindle.Core;

namespace Spindle.Activity;

public sealed partial class AgentActivityService
{
    /// <summary>
    /// Default cap for ReadLinesAsync, 32 MiB; a longer line is dropped rather than buffered whole.
    /// </summary>
    public const int MaximumLineBytes = 32 * 1024 * 1024;

    private readonly string home;
    private IReadOnlySet<AgentSource> sources;
    /// <summary>
    /// Ordinal keys, guarded by cacheGate, and emptied on every generation bump.
    /// </summary>
    private readonly Dictionary<string, CachedLog> cache = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim readGate = new(1, 1);
    private readonly object cacheGate = new();
    /// <summary>
    /// Bumped by each source change and by Clear; reads compare the value they gathered under with
    /// the current one before returning data.
    /// </summary>
    private int generation;

    public AgentActivityService(string? homePath = null)
    {
        // With no path given, logs are looked up under the current user's profile folder.
        home = homePath ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // Every known format's source starts enabled.
        sources = AgentLogFormat.All.Select(f => f.Source).ToHashSet();
    }

    /// <summary>
    /// True as soon as one format's logs folder exists under home, even if that folder holds no
    /// files.
    /// </summary>
    public bool HasLogs => AgentLogFormat.All.Any(f => Directory.Exists(f.LogsPath(home)));

    public IReadOnlySet<AgentSource> Sources
    {
        get { lock (cacheGate) return sources; }
        set
        {
            lock (cacheGate)
            {
                // Assigning an equal set does nothing, so the cache survives; otherwise a new set
                // is built from the caller's value, so later edits to that value have no effect.
                if (sources.SetEquals(value)) return;
                sources = value.ToHashSet();
                ++generation;
                cache.Clear();
            }
        }
    }

    public void Clear()
    {
        lock (cacheGate)
        {
            ++generation;
            cache.Clear();
        }
    }

    public async Task<ActivitySnapshot> ReadAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        // Held across the whole read so concurrent callers queue, and released even when the read
        // throws or is cancelled.
        await readGate.WaitAsync(cancellationToken);
        try { return await ReadCoreAsync(from, to, cancellationToken); }
        finally { readGate.Release(); }
    }

    private async Task<ActivitySnapshot> ReadCoreAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
    {
        // An empty or reversed range returns at once without gathering anything.
        if (to <= from) return ActivitySnapshot.Empty;
        var first = from.ToUnixTimeMilliseconds();
        var last = to.ToUnixTimeMilliseconds();
        // The load window is widened to whole UTC days and starts a further Gap before midnight,
        // so events leading into the range are available; from at 14:30 UTC gives a window
        // starting at that day's 00:00 minus Gap.
        var windowFrom = new DateTimeOffset(from.UtcDateTime.Date, TimeSpan.Zero).ToUnixTimeMilliseconds() - AttentionTimeline.Gap;
        var windowTo = new DateTimeOffset(to.UtcDateTime.Date.AddDays(1), TimeSpan.Zero).ToUnixTimeMilliseconds();
        var (sessions, errors, generation, _) = await GatherAsync(windowFrom, windowTo, null, cancellationToken);
        var repositoryOf = RepositoryOf(sessions);

        var touches = new List<AgentTouch>();
        var runs = new List<AgentRun>();

        foreach (var session in sessions.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var repository = repositoryOf(session);

            // Only root sessions produce touches, while child sessions still add runs below.
            if (session.ParentId is null)
                touches.AddRange(session.Events.Where(e => e.IsTouch && e.At >= first - AttentionTimeline.Gap && e.At < last)
                    .Select(e => new AgentTouch(e.At, session.Id, repository, session.Branches)));

            // Events up to RunGap past last are kept, so a run that carries on past the range is
            // clipped at last instead of ending at its final in-range event.
            var events = session.Events.Where(e => e.At >= first - AttentionTimeline.Gap && e.At < last + AgentSessionUpload.RunGap).OrderBy(e => e.At).ToArray();

            if (events.Length == 0) continue;

            var start = events[0].At;
            var end = start;

            // Clips the current run to [first, last] and keeps it if anything remains. A lone
            // event inside the range becomes a zero-length run, while a run lying wholly before
            // first clips to left > right and is dropped.
            void AddRun()
            {
                var left = Math.Max(start, first);
                var right = Math.Min(end, last);
                if (left < right || left == right && left >= first && left < last && start == end) runs.Add(new(session.Id, session.Source, repository, left, right));
            }

            foreach (var moment in events.Skip(1))
            {
                // A break opens when consecutive events are more than RunGap apart; with RunGap
                // 30, events at 0, 10 and 50 give runs [0, 10] and [50, 50].
                if (moment.At - end > AgentSessionUpload.RunGap) { AddRun(); start = moment.At; }
                end = moment.At;
            }

            AddRun();
        }

        // A read cancelled around a source change must not surface as data.
        lock (cacheGate)
            if (generation != this.generation) return ActivitySnapshot.Empty;

        // Sessions keep only events in [first − Gap, last); those left empty are dropped.
        var local = sessions.Values.Select(s => s with { Events = s.Events.Where(e => e.At >= first - AttentionTimeline.Gap && e.At < last).ToArray() }).Where(s => s.Events.Count > 0).ToArray();

        return new(local, AttentionTimeline.Build(touches, first, last), runs.OrderBy(r => r.Start).ToArray(), errors);
    }

    private async Task ReadParentsAsync(IReadOnlyList<AgentLogFormat> formats, long windowFrom, long windowTo, int readGeneration, Dictionary<string, LocalAgentSession> sessions, List<string> errors, CancellationToken cancellationToken)
    {
        var logs = new Dictionary<AgentSource, string[]>();
        var attempted = new HashSet<string>(StringComparer.Ordinal);

        // Rescans after every read, so parents of newly loaded sessions are fetched too; attempted
        // keeps an id with no matching log from being tried again.
        while (sessions.Values.Select(s => s.ParentId).FirstOrDefault(id => id is not null && !sessions.ContainsKey(id) && !attempted.Contains(id)) is { } missing)
        {
            cancellationToken.ThrowIfCancellationRequested();
            attempted.Add(missing);
            // A parent id must start with a format id and a colon; the rest is matched against log
            // file names.
            var format = formats.FirstOrDefault(f => missing.StartsWith(f.Id + ":", StringComparison.Ordinal));
            if (format is null) continue;
            var raw = missing[(format.Id.Length + 1)..];
            // Each source's file list is read from disk at most once per call.
            var files = logs.TryGetValue(format.Source, out var found) ? found : logs[format.Source] = format.Files(home).Select(f => f.FullName).ToArray();
            var file = files.FirstOrDefault(f => Path.GetFileName(f).EndsWith(raw + ".jsonl", StringComparison.Ordinal));
            if (file is not null) await ReadLogAsync(format.Source, file, windowFrom, windowTo, readGeneration, sessions, errors, cancellationToken);
        }
    }

    private static IEnumerable<string> Changed(AgentLogFormat format, string folder, IEnumerable<FileInfo> files, DateTimeOffset? since)
    {
        if (since is not { } moment) return files.Select(f => f.FullName);

        var pairs = files.Select(f => (File: f, Id: format.Session(Path.GetRelativePath(folder, f.FullName)))).ToList();
        // A session is reported whole if any of its files changed: all files mapping to the same
        // session id are returned, so a session with two files, one written after since, yields
        // both.
        var changed = pairs.Where(f => f.File.LastWriteTimeUtc >= moment.UtcDateTime).Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        return pairs.Where(f => changed.Contains(f.Id)).Select(f => f.File.FullName);
    }

    private static Func<LocalAgentSession, AgentRepository> RepositoryOf(IReadOnlyDictionary<string, LocalAgentSession> sessions)
    {
        // A repository is a disk resolution a session needs once yet repeats many times for each of the folder's sessions.
        var byPath = new Dictionary<string, AgentRepository>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        return session =>
        {
            // Walks up to the topmost loaded ancestor, stopping on a repeated id or a parent not
            // in the dictionary, so child sessions resolve to their root's Cwd.
            var chain = new HashSet<string> { session.Id };
            while (session.ParentId is { } id && chain.Add(id) && sessions.TryGetValue(id, out var parent)) session = parent;
            if (!byPath.TryGetValue(session.Cwd, out var repository)) byPath[session.Cwd] = repository = RepositoryResolver.Resolve(session.Cwd);
            return repository;
        };
    }

    public async Task<IReadOnlyList<(LocalAgentSession Session, AgentRepository Repository)>> ReadSessionsAsync(DateTimeOffset from, DateTimeOffset? changedSince = null, CancellationToken cancellationToken = default)
    {
        await readGate.WaitAsync(cancellationToken);
        try
        {
            // The window spans from the UTC midnight of from up to the next UTC midnight after
            // now.
            var windowFrom = new DateTimeOffset(from.UtcDateTime.Date, TimeSpan.Zero).ToUnixTimeMilliseconds();
            var windowTo = new DateTimeOffset(DateTimeOffset.UtcNow.UtcDateTime.Date.AddDays(1), TimeSpan.Zero).ToUnixTimeMilliseconds();
            var (sessions, _, generation, own) = await GatherAsync(windowFrom, windowTo, changedSince, cancellationToken);
            var repositoryOf = RepositoryOf(sessions);

            lock (cacheGate)
                if (generation != this.generation) throw new OperationCanceledException();

            var first = from.ToUnixTimeMilliseconds();
            // Returns only sessions listed in own that have events at or after from, with older
            // events removed.
            return sessions.Values.Where(s => own.Contains(s.Id) && s.Events.Any(e => e.At >= first))
                .Select(s => (s with { Events = s.Events.Where(e => e.At >= first).ToArray() }, repositoryOf(s))).ToArray();
        }
        finally { readGate.Release(); }
    }

    public static async Task<long> ReadLinesAsync(Stream stream, Action<ReadOnlyMemory<byte>> consume, Action? oversized = null, CancellationToken cancellationToken = default, int maximumLineBytes = MaximumLineBytes)
    {
        // A zero or negative cap is rejected before any read.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumLineBytes);

        // The rented array may be larger, but each read fills at most 64 KiB of it.
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        using var line = new MemoryStream();

        try
        {
            var skipping = false;
            long readBytes = 0, completedBytes = 0;

            while (true)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(0, 64 * 1024), cancellationToken);
                if (read == 0) break;
                var start = 0;

                while (start < read)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var end = Array.IndexOf(buffer, (byte)'\n', start, read - start);
                    var sliceEnd = end < 0 ? read : end;

                    if (!skipping)
                    {
                        // Once a line would pass the cap, its bytes so far are discarded,
                        // oversized fires once, and input is skipped up to the next newline.
                        if (line.Length + sliceEnd - start > maximumLineBytes)
                        {
                            skipping = true;
                            line.SetLength(0);
                            oversized?.Invoke();
                        }
                        else line.Write(buffer, start, sliceEnd - start);
                    }

                    // Counts the newline byte too, so completedBytes is a stream offset just past
                    // a newline.
                    readBytes += sliceEnd - start + (end < 0 ? 0 : 1);

                    if (end >= 0)
                    {
                        // A final line with no newline is neither consumed nor counted: "ab\ncd"
                        // yields one call with "ab" and returns 3, the offset to resume from.
                        completedBytes = readBytes;
                        // The memory views the line buffer, which is reused afterwards, so consume
                        // must copy what it keeps. Empty lines are skipped and a trailing '\r'
                        // stays in the line.
                        if (!skipping && line.Length > 0) consume(line.GetBuffer().AsMemory(0, (int)line.Length));
                        line.SetLength(0);
                        skipping = false;
                    }

                    // With no newline in the chunk this moves past read, ending the inner loop.
                    start = sliceEnd + 1;
                }
            }

            return completedBytes;
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    /// <summary>
    /// Value kept per key in cache and discarded with it on every generation bump.
    /// </summary>
    private sealed record CachedLog(long From, long To, long Offset, long Length, DateTime Modified, AgentLogParser Parser);
}
