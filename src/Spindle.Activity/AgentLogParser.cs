/*
 * Turns JSON-lines agent logs from three sources into per-session lists of timestamped events,
 * each flagged by whether it counts as activity. Consume is fed one line at a time. Claude lines
 * name their own session, while Codex and Copilot lines attach to the session named by the latest
 * start record, so lines must arrive in log order. A user prompt opens a turn through Add, and
 * later tool calls pass through Classify and Note to decide whether that prompt event stays a
 * touch and whether its title stands. Only events with from <= at < to are kept, and the Sessions
 * and EventCount properties read the accumulated state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Spindle.Activity;

/// <summary>Parses agent logs into session events.</summary>
public sealed partial class AgentLogParser(AgentSource source, long from = long.MinValue, long to = long.MaxValue)
{
    /// <summary>Parser version.</summary>
    public const int Version = 1;
    /// <summary>Spindle server names that do not prolong idle-termination decisions.</summary>
    public static IReadOnlyList<string> OwnServers { get; } = ["spindle"];

    /// <summary>
    /// Own marks a call on one of OwnServers, Neutral a call that leaves the open turn alone, and
    /// Other a call that counts as real activity.
    /// </summary>
    enum Call { Own, Neutral, Other }

    sealed class Session(string id, string cwd, string? parent)
    {
        public string Id = id;
        public string Cwd = cwd;
        public string Title = "";
        public string? Parent = parent;
        /// <summary>
        /// Used only for Codex: the first assistant response_item sets it, after which user
        /// response_items no longer rewrite Title.
        /// </summary>
        public bool TitleFinished;
        public HashSet<string> Branches = [];
        public List<AgentEvent> Events = [];
        /// <summary>
        /// Index into Events of the open turn's prompt event, or null once the turn has closed or
        /// its prompt fell outside the window.
        /// </summary>
        public int? Turn;
        /// <summary>
        /// The title that the open turn's prompt gave the session, kept so Note can restore or
        /// clear it; it is null when the session already had a title.
        /// </summary>
        public string? TurnTitle;
    }

    readonly AgentSource source = source;
    readonly long from = from, to = to;
    readonly Dictionary<string, Session> sessions = [];
    /// <summary>
    /// Renames keyed by session id; Sessions prefers them over prompt-derived titles, even when the
    /// rename arrives before the session's first message.
    /// </summary>
    readonly Dictionary<string, string> customTitles = [];
    /// <summary>
    /// Session key that Codex and Copilot lines are attributed to; session_meta or session.start
    /// sets it, and it persists across later lines.
    /// </summary>
    string? current;

    /// <summary>Number of reduced events.</summary>
    public int EventCount => sessions.Values.Sum(s => s.Events.Count);
    /// <summary>All parsed sessions, titled.</summary>
    public IReadOnlyList<LocalAgentSession> Sessions => sessions.Values
        .Select(s => new LocalAgentSession(
            s.Id,
            source,
            s.Parent,
            s.Cwd,
            customTitles.GetValueOrDefault(s.Id, s.Title),
            s.Branches.ToArray(),
            s.Events.ToArray()
        ))
        .ToArray();

    /// <summary>Consumes one physical log line.</summary>
    public void Consume(ReadOnlyMemory<byte> line)
    {
        // A line that is not valid JSON is dropped by the catch below, and every session stays as
        // it was.
        try
        {
            using var document = JsonDocument.Parse(line);
            var o = document.RootElement;
            if (o.ValueKind != JsonValueKind.Object) return;

            var type = Text(o, "type");
            // Timestamps without an offset are read as UTC; when parsing fails, at stays 0 and
            // wall is false, and every branch skips event creation on that flag.
            var wall = DateTimeOffset.TryParse(Text(o, "timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed);
            var at = wall ? parsed.ToUnixTimeMilliseconds() : 0;
            if (source == AgentSource.Copilot) { ConsumeCopilot(o, type, wall, at); return; }
            if (source == AgentSource.Claude)
            {
                var file = Text(o, "sessionId");
                if (file == null) return;
                var id = "claude:" + file;
                if (type == "custom-title" && Text(o, "customTitle") is { } rename) { customTitles[id] = Title(rename); return; }
                // Only timestamped user and assistant records that have a cwd make events, and the
                // first such record creates the session.
                if (type is not ("user" or "assistant") || !wall || Text(o, "cwd") is not { } path) return;
                if (!sessions.TryGetValue(id, out var session)) sessions[id] = session = new(id, path, null);
                var sidechain = Flag(o, "isSidechain");
                // Sidechain records still add events but don't move the session's working
                // directory.
                if (!sidechain) session.Cwd = path;
                if (Text(o, "gitBranch") is { } branch) session.Branches.Add(branch);

                var content = Get(Get(o, "message"), "content");
                // Tool results come back as user records too, so a prompt must be a main-chain,
                // non-meta, non-system user message with no tool_result block.
                var prompt = type == "user" && !sidechain && !Flag(o, "isMeta") && Text(o, "promptSource") != "system" && IsPrompt(content);
                string? title = null;
                // Only the first prompt titles the session, and only then is a title passed to
                // Add, so Note can later clear or restore it.
                if (prompt && session.Title.Length == 0) session.Title = title = ContentTitle(content);
                Add(session, at, prompt, title);
                // Tool calls are noted only for main-chain assistant messages, and server-side
                // tools always count as Other.
                if (type == "assistant" && !sidechain && content.ValueKind == JsonValueKind.Array)
                    foreach (var block in content.EnumerateArray())
                    {
                        var t = Text(block, "type");
                        if (t is "tool_use" or "server_tool_use")
                            Note(session, t == "server_tool_use" ? Call.Other : Classify(Text(block, "name")));
                    }
                return;
            }

            var p = Get(o, "payload");
            if (type == "session_meta" && Text(p, "id") is { } sid && Text(p, "cwd") is { } cwd)
            {
                current = "codex:" + sid;
                // Subagent threads name their parent either directly or under
                // source.subagent.thread_spawn; if any level is missing, the chained Get calls
                // yield an undefined element and therefore null.
                var parentID = Text(p, "parent_thread_id") ?? Text(Get(Get(Get(p, "source"), "subagent"), "thread_spawn"), "parent_thread_id");
                if (!sessions.TryGetValue(current, out var session)) sessions[current] = session = new(current, cwd, parentID == null ? null : "codex:" + parentID);
                if (Text(Get(p, "git"), "branch") is { } branch) session.Branches.Add(branch);
                return;
            }
            if (current == null || !sessions.TryGetValue(current, out var s)) return;

            // An event_msg user_message titles only an untitled session, while each user
            // response_item overwrites the title until the first assistant item, so the last user
            // item before the first reply wins.
            if (type == "event_msg" && Text(p, "type") == "user_message" && s.Title.Length == 0) s.Title = Title(Text(p, "message") ?? "");
            if (type == "response_item" && !s.TitleFinished)
            {
                if (Text(p, "role") == "user") s.Title = ContentTitle(Get(p, "content"));
                if (Text(p, "role") == "assistant") s.TitleFinished = true;
            }
            // Only task_started on a top-level session opens a turn, so subagent sessions get
            // non-touch events only.
            var started = type == "event_msg" && Text(p, "type") == "task_started" && s.Parent == null;
            // response_item events are added without touch, so they leave Turn open, and a later
            // call in the same turn still edits the task_started event.
            if (wall && (started || type == "response_item")) Add(s, at, started);
            if (type == "response_item" && Text(p, "type") is { } kind && kind.EndsWith("_call", StringComparison.Ordinal))
                Note(s, Classify(Text(p, "name"), Text(p, "namespace"), kind, Text(p, "input")));
        }
        catch (JsonException)
        {
        }
    }

    void ConsumeCopilot(JsonElement record, string? type, bool validDate, long at)
    {
        var data = Get(record, "data");

        if (type == "session.start" && Text(data, "sessionId") is { } id)
        {
            current = "copilot:" + id;
            if (!sessions.ContainsKey(current)) sessions[current] = new(current, Text(Get(data, "context"), "cwd") ?? "", null);
        }
        // Lines without a type, or lines that come before any session.start, are ignored.
        if (type == null || current == null || !sessions.TryGetValue(current, out var session)) return;

        if (type is "session.start" or "session.resume" or "session.context_changed")
        {
            // session.context_changed carries cwd and branch directly in data, while the other two
            // types carry them under data.context.
            var context = type == "session.context_changed" ? data : Get(data, "context");
            if (Text(context, "cwd") is { } cwd) session.Cwd = cwd;
            if (Text(context, "branch") is { } branch) session.Branches.Add(branch);
        }

        // Because && binds tighter than ||, this returns on an invalid date or on any type outside
        // user.message and the assistant., tool. and subagent. families.
        if (!validDate || type != "user.message" && !type.StartsWith("assistant.", StringComparison.Ordinal) && !type.StartsWith("tool.", StringComparison.Ordinal) && !type.StartsWith("subagent.", StringComparison.Ordinal)) return;

        var subagent = Text(record, "agentId") != null;
        var content = Text(data, "content") ?? "";
        // For example, "/compact now" is a command and not a prompt, but "/usr/bin/ls" still
        // counts as a prompt because IsCommand returns false for it.
        var prompt = type == "user.message" && !subagent && Text(data, "source") == null && !Flag(data, "isAutopilotContinuation") && content.Length > 0 && !IsCommand(content);
        string? title = null;
        if (prompt && session.Title.Length == 0) session.Title = title = Title(content);
        Add(session, at, prompt, title);
        // MCP calls are judged by server name alone, report_intent is Neutral, and other tools go
        // through Classify.
        if (type == "tool.execution_start" && !subagent)
            Note(session, Text(data, "mcpServerName") is { } server
                ? OwnServers.Contains(server) ? Call.Own : Call.Other
                : Text(data, "toolName") == "report_intent" ? Call.Neutral : Classify(Text(data, "toolName")));
    }

    /// <summary>Reads a session title from one index line.</summary>
    public static (string ID, string Title)? IndexTitle(ReadOnlyMemory<byte> line, AgentSource source)
    {
        if (source != AgentSource.Codex) return null;
        try
        {
            using var document = JsonDocument.Parse(line);
            // Index titles keep the whole thread_name rather than its first line, cut to 80 runes.
            return Text(document.RootElement, "id") is { } id && Text(document.RootElement, "thread_name") is { } title ? ("codex:" + id, string.Concat(title.EnumerateRunes().Take(80).Select(r => r.ToString()))) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A touch starts a new turn even when its time is outside the window, so later calls can't
    /// reach back to an earlier prompt; Turn points at the event only when it is actually kept.
    /// </summary>
    void Add(Session session, long at, bool touch, string? title = null)
    {
        if (touch)
        {
            session.Turn = null;
            session.TurnTitle = title;
        }
        if (at < from || at >= to) return;
        if (touch) session.Turn = session.Events.Count;
        session.Events.Add(new(at, touch));
    }
    /// <summary>Applies the kind of a call that should prolong an idle termination decision.</summary>
    static void Note(Session session, Call call)
    {
        // Own calls demote the prompt event and blank the title so a later prompt can retitle, but
        // leave the turn open; a later Other call restores both and closes the turn. For example,
        // a prompt at 1000 gives (1000, true); an mcp__spindle__ call makes it (1000, false) with
        // Title ""; an unrelated tool call then makes it (1000, true) again and sets Turn to null.
        if (call == Call.Neutral || session.Turn is not { } index) return;
        var touch = call == Call.Other;
        session.Events[index] = session.Events[index] with { IsTouch = touch };
        if (session.TurnTitle is { } title) session.Title = touch ? title : "";
        if (touch) session.Turn = null;
    }

    static Call Classify(string? name, string? ns = null, string? type = null, string? input = null)
    {
        // Each tools.x, tools["x"] or mcp__server__tool mention in the script is classified on its
        // own: Other wins, then Own, and a script naming no tool is Neutral. For example,
        // "tools.mcp__spindle__status()" matches twice as Own, so the result is Own.
        if (type == "custom_tool_call" && name == "exec" && ns == null && input != null)
        {
            var found = ScriptTools().Matches(input).Select(m => m.Groups[1].Value)
                .Concat(McpTools().Matches(input).Select(m => m.Value))
                .Select(n => Classify(n)).ToArray();
            return found.Contains(Call.Other) ? Call.Other : found.Contains(Call.Own) ? Call.Own : Call.Neutral;
        }
        // A call is Own when its namespace is mcp__ plus an own server name, or when its name
        // carries the mcp__server__ prefix, as in mcp__spindle__status.
        if (OwnServers.Any(s => ns == "mcp__" + s || name?.StartsWith("mcp__" + s + "__", StringComparison.Ordinal) == true)) return Call.Own;
        // Tool search and clock tools are Neutral; anything else, including a missing name, counts
        // as Other.
        if (name == "ToolSearch" || type == "tool_search_call" || ns == "clock" || name?.StartsWith("clock__", StringComparison.Ordinal) == true) return Call.Neutral;
        return Call.Other;
    }

    /// <summary>
    /// A plain string is a prompt, an array is a prompt only without tool_result blocks, and any
    /// other kind never is.
    /// </summary>
    static bool IsPrompt(JsonElement content) => content.ValueKind switch
    {
        JsonValueKind.String => true,
        JsonValueKind.Array => !content.EnumerateArray().Any(b => Text(b, "type") == "tool_result"),
        _ => false,
    };
    /// <summary>
    /// For arrays, the first block with a string text property supplies the title.
    /// </summary>
    static string ContentTitle(JsonElement content) => Title(content.ValueKind switch
    {
        JsonValueKind.String => content.GetString() ?? "",
        JsonValueKind.Array => content.EnumerateArray().Select(b => Text(b, "text")).FirstOrDefault(t => t != null) ?? "",
        _ => "",
    });
    /// <summary>
    /// The title is the first non-empty line, split on '\n' only, truncated to 80 runes so
    /// surrogate pairs are never cut in half.
    /// </summary>
    static string Title(string text) => string.Concat((text.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "")
        .EnumerateRunes().Take(80).Select(r => r.ToString()));
    /// <summary>
    /// True when the first whitespace-separated token after a leading slash is non-empty and
    /// contains no slash: "/compact now" is true, while "/usr/bin" and "/ x" are false.
    /// </summary>
    public static bool IsCommand(string text)
    {
        if (!text.StartsWith('/')) return false;
        var name = text[1..].Split(null as char[], 2)[0];
        return name.Length > 0 && !name.Contains('/');
    }
    /// <summary>
    /// Missing properties and non-object elements yield a default element of kind Undefined, so
    /// lookups can be chained without checks.
    /// </summary>
    static JsonElement Get(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;
    /// <summary>
    /// Only string values count, so numbers and JSON null read as null.
    /// </summary>
    static string? Text(JsonElement element, string name) => Get(element, name).ValueKind == JsonValueKind.String ? Get(element, name).GetString() : null;
    /// <summary>
    /// Only a literal JSON true sets a flag.
    /// </summary>
    static bool Flag(JsonElement element, string name) => Get(element, name).ValueKind == JsonValueKind.True;
    /// <summary>
    /// Group 1 captures the name after "tools." or after "tools[" plus an opening quote.
    /// </summary>
    [GeneratedRegex(@"tools\s*(?:\.\s*|\[\s*[""'`])([A-Za-z0-9_-]+)")]
    private static partial Regex ScriptTools();
    /// <summary>
    /// The lazy server part ends at the first "__", and the whole match is the tool name passed to
    /// Classify.
    /// </summary>
    [GeneratedRegex(@"mcp__[A-Za-z0-9_-]+?__[A-Za-z0-9_-]+")]
    private static partial Regex McpTools();
}

/// <summary>Repository detected at a working path.</summary>
public sealed record AgentRepository(string Identity, string Name);

/// <summary>Observable activity in reduced form.</summary>
/// <param name="At">A UTC epoch millisecond.</param>
/// <param name="IsTouch">Whether the event can prolong an idle termination decision.</param>
public readonly record struct AgentEvent(long At, bool IsTouch);
