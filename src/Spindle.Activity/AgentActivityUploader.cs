using System.Text.Json;

namespace Spindle.Activity;

/// <summary>The local half of the uploader: session-scanning, history clamp and batching, all independent of the webapp.</summary>
public sealed class AgentActivityUploader {

    /// <summary>How many sessions go out in a single request.</summary>
    public const int BatchSize = 100;

    /// <summary>How far back the first upload goes.</summary>
    public static readonly TimeSpan History = TimeSpan.FromDays(90);

    /// <summary>How long a session stays on the server after its last activity.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(400);

    private string? _file;
    private State  _state;

    public AgentActivityUploader(string? file) {
        _file  = file;
        _state = Load(file);
    }

    internal State Current => _state;

    private static State Load(string? file) {
        try {
            // A missing, unreadable or malformed file starts from empty state.
            return file is null || !File.Exists(file) ? new State() : JsonSerializer.Deserialize<State>(File.ReadAllText(file)) ?? new State();
        } catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) {
            return new State();
        }
    }

    /// <summary>Runs a pass and returns its outcome. Sessions go out oldest first, a run of up to <see cref="BatchSize"/> with a single request, so a first upload of thousands of sessions is a few dozen requests rather than thousands. The state is saved after each accepted batch, so an interrupted pass only re-sends the batch in flight.</summary>
    public async Task<AgentUploadResult> UploadAsync(DateTimeOffset syncedSince, bool titles, DateTimeOffset now, Func<DateTimeOffset, DateTimeOffset?, CancellationToken, Task<IReadOnlyList<(LocalAgentSession Session, AgentRepository Repository)>>> read, Func<IReadOnlyList<AgentSessionUpload>, CancellationToken, Task> send, CancellationToken cancellationToken = default, IReadOnlySet<AgentSource>? sources = null) {
        // Any change of these, or of the parser version, forgets everything sent, so the next pass
        // resends it all.
        if (_state.SyncedSince != syncedSince || _state.Titles != titles || _state.ParserVersion != AgentLogParser.Version) {
            _state = new State { SyncedSince = syncedSince, Titles = titles };
        }

        sources ??= AgentLogFormat.All.Select(f => f.Source).ToHashSet();
        // Sorted so the saved list compares the same from pass to pass.
        var ids = sources.Select(s => AgentLogFormat.Of(s).Id).Order(StringComparer.Ordinal).ToList();

        // A pass that used to cover fewer sources marked every directory current; when this one brings one back, that window stops meaning anything, so the next pass scans from the clamp instead of the gap since the last one.
        if (!ids.All((_state.Sources ?? ["claude", "codex"]).Contains)) {
            _state.ScannedAt = null;
        }

        // Always the full current list, so a source dropped now and chosen again later clears
        // ScannedAt then.
        _state.Sources = ids;

        // How far back this pass reads: the first upload goes back as far as the backend keeps the data, and after that no further back than the last one did, so a session that was trimmed off the front of a log is not re-read every pass.
        _state.HistoryStart ??= now - History;
        // The later of the two. On a first pass, now - 90 days beats now - 400 days. A
        // HistoryStart 500 days back is held to now - 400 days.
        var window      = new[] { _state.HistoryStart.Value, now - Retention }.Max();

        // A minute of overlap before the last finish re-reads files written just before it.
        var sessions = await read(window, _state.ScannedAt?.AddMinutes(-1), cancellationToken);
        // Sessions that give no upload are dropped, and so are those whose fingerprint matches
        // what was last recorded for them.
        var queue = sessions.Select(subject => AgentSessionUpload.Create(subject.Session, subject.Repository, titles))
            .OfType<AgentSessionUpload>()
            .Select(upload => (upload, fingerprint: upload.Fingerprint))
            .Where(s => !_state.Sent.TryGetValue(s.upload.SessionId, out var sent) || sent != s.fingerprint)
            .OrderBy(s => s.upload.Runs[0].Start)
            .ToArray();

        var sentCount = 0;
        var rejected  = 0;

        foreach (var batch in queue.Chunk(BatchSize)) {
            try {
                await send(batch.Select(s => s.upload).ToArray(), cancellationToken);
                foreach (var (upload, fingerprint) in batch) {
                    // Recorded only after the batch was accepted.
                    _state.Sent[upload.SessionId] = fingerprint;
                }
                sentCount += batch.Length;
                Save();
            } catch (AgentActivityUploadRejected) {

                // One session in a run makes the site refuse all of them, so a refused batch is retried one at a time and a session the site refuses on its own is recorded as sent anyway: the site will not take it, so it is not worth sending again on every pass.
                foreach (var (upload, fingerprint) in batch) {
                    try {
                        // A batch of one was already refused whole, so it is not sent a second
                        // time.
                        if (batch.Length == 1) throw new AgentActivityUploadRejected("Refused.");
                        await send(new[] { upload }, cancellationToken);
                        sentCount++;
                    } catch (AgentActivityUploadRejected) {
                        rejected++;
                    }
                    _state.Sent[upload.SessionId] = fingerprint;
                    Save();
                }
            }
        }

        // Recorded only once the work is done, so a cancelled pass is retried in full next time rather than being skipped as if it had been looked at.
        _state.ScannedAt = now;
        Save();
        return new AgentUploadResult(sentCount, rejected);
    }

    /// <summary>Forgets what has been sent, so the next sync resends it. This changes only what is held here; rows already saved on the server stay until the retention window removes them.</summary>
    public void Reset() {
        _state = new State();
        try {
            if (_file is not null) File.Delete(_file);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }
    }

    private void Save() {
        if (_file is null) return;

        try {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
            // Written to a unique temporary file and moved over, so a failure mid-write leaves the
            // previous file whole. Failures are ignored and the state stays in memory.
            var tmp = _file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_state));
            File.Move(tmp, _file, overwrite: true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }
    }

    /// <summary>What survives between runs, so an unchanged session is not re-read or re-sent.</summary>
    internal sealed class State {
        public DateTimeOffset? SyncedSince  { get; set; }
        public bool            Titles       { get; set; }
        /// <summary>
        /// A state saved under another parser version fails the check in UploadAsync and is
        /// replaced.
        /// </summary>
        public int             ParserVersion { get; set; } = AgentLogParser.Version;

        /// <summary>The earliest this has ever uploaded, kept once set, so the window never slides forward and sessions trimmed from the front of a log are not read again.</summary>
        public DateTimeOffset? HistoryStart { get; set; }

        /// <summary>When a pass last finished, so the next one re-reads only files modified since then rather than every log in full.</summary>
        public DateTimeOffset? ScannedAt { get; set; }

        /// <summary>The sources the last pass covered, so one that comes back clears <see cref="ScannedAt"/> rather than being trusted to be current.</summary>
        public List<string>? Sources { get; set; }

        /// <summary>
        /// Session id to the fingerprint last accepted or refused.
        /// </summary>
        public Dictionary<string, string> Sent { get; set; } = new(StringComparer.Ordinal);
    }
}
