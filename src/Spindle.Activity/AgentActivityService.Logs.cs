namespace Spindle.Activity;

public sealed partial class AgentActivityService
{
    /// <summary>
    /// Reads the logs of the chosen sources into sessions, only those of logs
    /// changed since <paramref name="changedSince"/> when it is given, then the
    /// parents they name, and titles from the agents' title indexes. Returns
    /// them with the reading's problems, the generation it was read under and
    /// the ids of the sessions the chosen logs hold themselves.
    /// </summary>
    private async Task<(Dictionary<string, LocalAgentSession> Sessions, List<string> Errors, int Generation, IReadOnlySet<string> Own)>
        GatherAsync(long windowFrom, long windowTo, DateTimeOffset? changedSince, CancellationToken cancellationToken)
    {
        int readGeneration;
        IReadOnlySet<AgentSource> chosen;
        // Generation and sources are taken together, so a source change or clear during the read
        // shows up later as a generation mismatch.
        lock (cacheGate) (readGeneration, chosen) = (generation, sources);
        var formats = AgentLogFormat.All.Where(f => chosen.Contains(f.Source)).ToList();
        var sessions = new Dictionary<string, LocalAgentSession>(StringComparer.Ordinal);
        var errors = new List<string>();

        foreach (var format in formats)
            foreach (var file in Changed(format, format.LogsPath(home), format.Files(home), changedSince))
                await ReadLogAsync(format.Source, file, windowFrom, windowTo, readGeneration, sessions, errors, cancellationToken);
        // Taken before parents are read, so sessions pulled in only as a parent do not count as
        // the chosen logs' own.
        var own = sessions.Keys.ToHashSet(StringComparer.Ordinal);
        await ReadParentsAsync(formats, windowFrom, windowTo, readGeneration, sessions, errors, cancellationToken);

        foreach (var format in formats.Where(f => f.TitleIndex is not null))
        {
            var index = Path.Combine(format.Root(home), format.TitleIndex!);
            try
            {
                if (!File.Exists(index)) continue;
                // Sharing write and delete lets the agent keep writing or remove the file while it
                // is read.
                await using var stream = new FileStream(index, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                await ReadLinesAsync(stream, line =>
                {
                    // An index title replaces a title parsed from the log, and only for sessions
                    // already gathered.
                    if (AgentLogParser.IndexTitle(line, format.Source) is { } named && sessions.TryGetValue(named.ID, out var session))
                        sessions[named.ID] = session with { Title = named.Title };
                }, null, cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { errors.Add($"{index}: {ex.Message}"); }
        }
        return (sessions, errors, readGeneration, own);
    }

    /// <summary>
    /// Reads one log into the sessions. The parser of a log is kept for the
    /// window it was read for, so a log that only grew is read on from the end
    /// of its last whole line, and an unchanged one is not read again.
    /// </summary>
    private async Task ReadLogAsync(AgentSource source, string file, long windowFrom, long windowTo, int readGeneration,
        Dictionary<string, LocalAgentSession> sessions, List<string> errors, CancellationToken cancellationToken)
    {
        try
        {
            var info = new FileInfo(file);
            CachedLog? log;
            // Taken out while it is read, so a read that fails halfway leaves nothing half-read behind.
            lock (cacheGate) cache.Remove(file, out log);
            // A fresh parser is needed when the window differs, the file shrank, or it kept its
            // length but was rewritten. Otherwise the cached one reads on from its offset.
            if (log is null || log.From != windowFrom || log.To != windowTo || info.Length < log.Length
                || info.Length == log.Length && info.LastWriteTimeUtc != log.Modified)
                log = new CachedLog(windowFrom, windowTo, 0, 0, default, new AgentLogParser(source, windowFrom, windowTo));
            // Same length and write time means nothing new, so the cached parser's sessions are
            // used as they are.
            if (info.Length != log.Length || info.LastWriteTimeUtc != log.Modified)
            {
                await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                stream.Seek(log.Offset, SeekOrigin.Begin);
                var read = await ReadLinesAsync(stream, log.Parser.Consume, () => errors.Add($"{file}: a line too long to read was skipped."), cancellationToken);
                // The offset moves only past whole lines, so a line still being written is read
                // again in full next time.
                log = log with { Offset = log.Offset + read, Length = info.Length, Modified = info.LastWriteTimeUtc };
            }
            // A read begun before a source change or clear must not put its log back into the
            // emptied cache.
            lock (cacheGate)
                if (readGeneration == generation) cache[file] = log;

            // A session met in more than one log keeps the first parent, folder and title found,
            // joins branches and appends events. Events are left unsorted here.
            foreach (var session in log.Parser.Sessions)
                sessions[session.Id] = sessions.TryGetValue(session.Id, out var known)
                    ? known with
                    {
                        ParentId = known.ParentId ?? session.ParentId,
                        Cwd = known.Cwd.Length > 0 ? known.Cwd : session.Cwd,
                        Title = known.Title.Length > 0 ? known.Title : session.Title,
                        Branches = [.. known.Branches.Union(session.Branches)],
                        Events = [.. known.Events, .. session.Events],
                    }
                    : session;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { errors.Add($"{file}: {ex.Message}"); }
    }
}
