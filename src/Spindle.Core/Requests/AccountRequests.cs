namespace Spindle.Core;

/// <summary>Body of PUT /api/me/profile.</summary>
public sealed record ProfileRequest
{
    /// <summary>
    /// An omitted field becomes an empty string, not null.
    /// </summary>
    public string FullName { get; init; } = "";
    public string TimeZone { get; init; } = "";
}

/// <summary>Body of POST /api/me/password.</summary>
public sealed record ChangePasswordRequest
{
    public string CurrentPassword { get; init; } = "";
    public string NewPassword { get; init; } = "";
}

/// <summary>Body of PUT /api/me/agent-activity/settings.</summary>
public sealed record AgentActivitySettingsRequest
{
    /// <summary>
    /// Same two switches as AgentActivitySettingsResponse. SyncedSince is left out because only the
    /// response carries it.
    /// </summary>
    public bool Sync { get; init; }
    public bool Titles { get; init; }
}

/// <summary>Whether the account takes this user's agent sessions, since when, and with their asks or not.</summary>
public sealed record AgentActivitySettingsResponse
{
    public bool Sync { get; init; }
    public DateTimeOffset? SyncedSince { get; init; }
    public bool Titles { get; init; }
}
