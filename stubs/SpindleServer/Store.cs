// A stand-in for the Spindle server: what it keeps (in memory, and with --DataFile in a file too) and who is asking.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Spindle.Core;

namespace SpindleServer;

public sealed class User
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Email { get; set; }
    /// <summary>None for an account that signs in through a provider.</summary>
    public required string? Password { get; set; }
    public required string FullName { get; set; }
    public required string TimeZone { get; set; }
    public PreferencesResponse Preferences { get; set; } = new();
    public AgentActivitySettingsResponse Agent { get; set; } = new();
    public List<RepositoryLinkResponse> Links { get; } = [];
    public Dictionary<string, JsonElement> AgentSessions { get; } = [];
    public HashSet<Guid> Dismissed { get; } = [];
}

/// <summary>One signed-in device: a refresh-token family whose token turns over at each refresh.</summary>
public sealed class Session
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid UserId { get; init; }
    public required string DeviceName { get; init; }
    public DateTimeOffset LastActiveAt { get; set; }
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset RefreshExpiresAt { get; set; }
}

public sealed class Organization
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; init; }
    public required Guid OwnerId { get; init; }
    public OrganizationAccess Access { get; set; }
}

public sealed class Workspace
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid OrganizationId { get; init; }
    public required WorkspaceSettingsResponse Settings { get; init; }
    public Dictionary<Guid, (WorkspaceRole Role, DateTimeOffset Joined)> Members { get; } = [];
    public List<ProjectResponse> Projects { get; } = [];
    public List<ClientResponse> Clients { get; } = [];
    public List<TagResponse> Tags { get; } = [];
    public List<Entry> Entries { get; } = [];
    public List<Proposal> Proposals { get; } = [];
}

public sealed class Entry(Guid userId, TimeEntryResponse value)
{
    public Guid UserId { get; } = userId;
    public TimeEntryResponse Value { get; set; } = value;
}

public sealed class Proposal(Guid userId, AgentProposalResponse value)
{
    public Guid UserId { get; } = userId;
    public AgentProposalResponse Value { get; } = value;
    public string State { get; set; } = "pending";
    public Guid? Result { get; set; }
}

public sealed record Caller(User User, Session Session);

public sealed class Store(IConfiguration config)
{
    /// <summary>Every request but the hub's runs one at a time, so the lists need no locks of their own.</summary>
    public SemaphoreSlim Gate { get; } = new(1, 1);
    public TimeSpan AccessLifetime { get; } = TimeSpan.FromSeconds(config.GetValue("AccessTokenSeconds", 300));
    public bool RegistrationOpen { get; } = config.GetValue("RegistrationOpen", true);
    public List<User> Users { get; } = [];
    public List<Session> Sessions { get; } = [];
    public Dictionary<string, (Guid Session, DateTimeOffset Expires)> AccessTokens { get; } = [];
    public List<Organization> Organizations { get; } = [];
    public List<Workspace> Workspaces { get; } = [];
    /// <summary>Codes the provider's page handed out, each with the email it signs in and the PKCE challenge it is bound to.</summary>
    public Dictionary<string, (string Email, string Challenge)> ExternalCodes { get; } = [];

    public static string NewVersion() => Guid.NewGuid().ToString("N");
    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    public Caller? Authenticate(string token)
    {
        if (!AccessTokens.TryGetValue(token, out var access) || access.Expires <= DateTimeOffset.UtcNow) return null;
        if (Sessions.FirstOrDefault(s => s.Id == access.Session) is not { } session) return null;
        session.LastActiveAt = DateTimeOffset.UtcNow;
        return new Caller(Users.First(u => u.Id == session.UserId), session);
    }

    public AuthTokensResponse SignIn(User user, string? deviceName)
    {
        var session = new Session { UserId = user.Id, DeviceName = string.IsNullOrWhiteSpace(deviceName) ? "Unknown device" : deviceName.Trim() };
        Sessions.Add(session);
        return Rotate(session);
    }

    /// <summary>A new access token and a new refresh token for the session; the old refresh token stops working.</summary>
    public AuthTokensResponse Rotate(Session session)
    {
        var now = DateTimeOffset.UtcNow;
        session.RefreshToken = Token();
        session.RefreshExpiresAt = now.AddDays(30);
        session.LastActiveAt = now;
        var access = Token();
        AccessTokens[access] = (session.Id, now + AccessLifetime);
        return new AuthTokensResponse
        {
            AccessToken = access, AccessTokenExpiresAt = now + AccessLifetime,
            RefreshToken = session.RefreshToken, RefreshTokenExpiresAt = session.RefreshExpiresAt,
        };
    }

    private static readonly JsonSerializerOptions Saving = new(SpindleApiClient.JsonOptions)
    {
        IncludeFields = true, PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
    };

    private sealed record Saved(List<User> Users, List<Session> Sessions, Dictionary<string, (Guid Session, DateTimeOffset Expires)> AccessTokens,
        List<Organization> Organizations, List<Workspace> Workspaces);

    /// <summary>Reads back, from <c>--DataFile</c>, what the server kept before it last stopped.</summary>
    public void Load()
    {
        if (config["DataFile"] is not { } file || !File.Exists(file)) return;
        var kept = JsonSerializer.Deserialize<Saved>(File.ReadAllText(file), Saving)!;
        Users.AddRange(kept.Users);
        Sessions.AddRange(kept.Sessions);
        foreach (var (token, access) in kept.AccessTokens) AccessTokens[token] = access;
        Organizations.AddRange(kept.Organizations);
        Workspaces.AddRange(kept.Workspaces);
    }

    /// <summary>Writes everything to <c>--DataFile</c>, when one is given.</summary>
    public void Save()
    {
        if (config["DataFile"] is { } file)
            File.WriteAllText(file, JsonSerializer.Serialize(new Saved(Users, Sessions, AccessTokens, Organizations, Workspaces), Saving));
    }

    public IEnumerable<Workspace> WorkspacesOf(User user) => Workspaces.Where(w => w.Members.ContainsKey(user.Id));

    /// <summary>The workspace when the caller is a member (and, for changes to time, its organization isn't read-only); otherwise the refusal.</summary>
    public IResult? Refuse(HttpContext context, Guid id, out Workspace workspace, bool writeTime = false)
    {
        workspace = WorkspacesOf(context.Me().User).FirstOrDefault(w => w.Id == id)!;
        if (workspace is null) return Http.Fail(404, "This workspace doesn't exist, or you're not one of its members.");
        var organizationId = workspace.OrganizationId;
        var organization = Organizations.First(o => o.Id == organizationId);
        return writeTime && organization.Access == OrganizationAccess.ReadOnly
            ? Http.Fail(403, $"{organization.Name} is read-only: its trial or plan has ended, so time can't be added or changed.", "read_only")
            : null;
    }
}
