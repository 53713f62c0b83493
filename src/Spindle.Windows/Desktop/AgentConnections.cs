using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Spindle.Windows.Desktop;

/// <summary>
/// Reads the agents' own configuration files to tell whether Spindle is registered with them, without
/// running anything: Claude Code's user settings (~/.claude.json, "mcpServers") and Codex's
/// config.toml ("[mcp_servers.spindle]").
/// </summary>
public static class AgentConnections
{
    /// <summary>The server's endpoint the agents connect to.</summary>
    public static Uri McpUrl(Uri origin) => new(origin, "/mcp");

    /// <summary>Whether Claude Code has a server named spindle pointing at <paramref name="url"/>.</summary>
    public static bool Claude(string home, Uri url)
    {
        try
        {
            var file = Path.Combine(home, ".claude.json");
            // A missing file, key or url, or a null node along the way, counts as not registered.
            return File.Exists(file)
                && JsonNode.Parse(File.ReadAllText(file))?["mcpServers"]?["spindle"]?["url"]?.GetValue<string>() is { } registered
                && Same(registered, url);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // GetValue throws InvalidOperationException for a url that isn't a string. That, like
            // unreadable or malformed JSON, reads as not registered.
            return false;
        }
    }

    /// <summary>Whether Codex has a server named spindle pointing at <paramref name="url"/>.</summary>
    public static bool Codex(string codexHome, Uri url)
    {
        try
        {
            var file = Path.Combine(codexHome, "config.toml");
            if (!File.Exists(file)) return false;
            var inSpindle = false;
            foreach (var line in File.ReadLines(file).Select(l => l.Trim()))
            {
                // Any table header ends the spindle section, and the first url line inside it
                // decides. A url key anywhere else is ignored.
                if (line.StartsWith('[')) inSpindle = line is "[mcp_servers.spindle]" or "[mcp_servers.\"spindle\"]";
                else if (inSpindle && Regex.Match(line, "^url\\s*=\\s*\"([^\"]*)\"") is { Success: true } match)
                    return Same(match.Groups[1].Value, url);
            }
            // This is reached when there is no spindle table, or one without a url line.
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Where Codex keeps its files: CODEX_HOME where it is set, else ~/.codex.</summary>
    public static string CodexHome(string home, string? codexHome) =>
        string.IsNullOrWhiteSpace(codexHome) ? Path.Combine(home, ".codex") : codexHome;

    /// <summary>An agent's output without its terminal colours and with its lines joined.</summary>
    public static string PlainText(string output) =>
        Regex.Replace(Regex.Replace(output, "\u001b\\[[0-9;?]*[A-Za-z]", ""), "\\s+", " ").Trim();

    /// <summary>
    /// Trailing slashes are ignored, so a registered ".../mcp/" matches ".../mcp". An entry that
    /// isn't an absolute URI never matches.
    /// </summary>
    private static bool Same(string registered, Uri url) =>
        Uri.TryCreate(registered, UriKind.Absolute, out var uri) && uri.AbsoluteUri.TrimEnd('/') == url.AbsoluteUri.TrimEnd('/');
}
