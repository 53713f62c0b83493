using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Spindle.Activity;

/// <summary>A repository as the user knows it on this machine.</summary>
public sealed record UploadRepository(string Identity, string Name);

/// <summary>One quiet period's span, in Unix milliseconds.</summary>
public sealed record UploadRun(long Start, long End);

/// <summary>One agent session as it leaves the machine.</summary>
public sealed record AgentSessionUpload(
    string Source,
    string SessionId,
    string? ParentSessionId,
    UploadRepository? Repository,
    string? Title,
    IReadOnlyList<string> Branches,
    IReadOnlyList<long> Touches,
    IReadOnlyList<UploadRun> Runs,
    int ParserVersion)
{
    public const int SessionIdMaxLength = 128;
    public const int NameMaxLength = 200;
    public const int TitleMaxLength = 200;
    public const int BranchMaxLength = 255;
    public const int MaxBranches = 50;
    public const long RunGap = 3 * 60 * 1000;

    /// <summary>The upload for a local log, or null when a field cannot be sent.</summary>
    public static AgentSessionUpload? Create(LocalAgentSession session, AgentRepository? repository, bool titles)
    {
        // An id that is empty or longer than 128 characters cannot be sent, and a log with no
        // events has nothing to send.
        int length = session.Id.Length;
        if (length > SessionIdMaxLength || length == 0
            || session.Events.Count == 0) return null;
        // The log need not be ordered, and splitting Runs on consecutive pairs would mint backwards runs.
        AgentEvent[] events = [.. session.Events.OrderBy(static e => e.At)];
        var runs = new List<UploadRun>();
        // A gap of more than three minutes starts a new run. Events at 0, 60000 and 300000 give
        // (0,60000) and (300000,300000).
        long start = events[0].At, end = start;
        foreach (AgentEvent e in events[1..])
        {
            if (e.At - end > RunGap)
            {
                runs.Add(new UploadRun(start, end));
                start = e.At;
            }
            end = e.At;
        }
        runs.Add(new UploadRun(start, end));
        string title = Limited(session.Title.Trim(), TitleMaxLength);
        string source = AgentLogFormat.Of(session.Source).Id;
        // A parent id outside the allowed length is dropped, and the session is still uploaded
        // without it.
        string? parentSessionId = session.ParentId is { Length: > 0 and <= SessionIdMaxLength } parent
            ? parent : null;
        UploadRepository? uploadRepository = repository is { } r
            ? new UploadRepository(r.Identity, Limited(r.Name, NameMaxLength) is { Length: > 0 } name ? name : "Repository")
            : null;
        return new AgentSessionUpload(
            source,
            session.Id,
            parentSessionId,
            uploadRepository,
            titles && title.Length > 0 ? title : null,
            [..session.Branches
                .Where(b => b.Length is > 0 and var length && length <= BranchMaxLength)
                .Distinct()
                .Order(StringComparer.Ordinal)
                .Take(MaxBranches)],
            [.. events.Where(static e => e.IsTouch).Select(static e => e.At)],
            [.. runs],
            ParserVersion: AgentLogParser.Version);
    }

    /// <summary>Cuts the text to at most the given UTF-16 units without splitting a character.</summary>
    internal static string Limited(string text, int units)
    {
        // Cutting "ab😀" to 3 units gives "ab", because the emoji takes two units and cannot be
        // split.
        if (text.Length <= units) return text;
        var builder = new StringBuilder();
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (builder.Length + rune.Utf16SequenceLength > units) break;
            builder.Append(rune.ToString());
        }
        return builder.ToString();
    }

    /// <summary>SHA-256 of these bytes, hex, first 12.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Fingerprint => Convert.ToHexStringLower(
        SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(this, Json)).AsSpan(0, 12));

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
