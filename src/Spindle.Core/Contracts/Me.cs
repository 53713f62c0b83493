using System.Text.Json.Serialization;

namespace Spindle.Core;

/// <summary>
/// The signed-in user's identity, memberships, and preferences — returned by GET /api/me.
/// </summary>
public sealed record MeResponse
{
    /// <summary>
    /// The names are fixed here so the contract holds whatever naming policy the serializer options
    /// carry.
    /// </summary>
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    [JsonPropertyName("email")]
    public required string Email { get; init; }

    [JsonPropertyName("emailConfirmed")]
    public required bool EmailConfirmed { get; init; }

    [JsonPropertyName("fullName")]
    public required string FullName { get; init; }

    [JsonPropertyName("timeZone")]
    public required string TimeZone { get; init; }

    [JsonPropertyName("preferences")]
    public required PreferencesResponse Preferences { get; init; }

    /// <summary>
    /// Null when the user has no default workspace.
    /// </summary>
    [JsonPropertyName("defaultWorkspaceId")]
    public Guid? DefaultWorkspaceId { get; init; }

    [JsonPropertyName("organizations")]
    public required OrganizationSummary[] Organizations { get; init; }

    [JsonPropertyName("workspaces")]
    public required WorkspaceSummary[] Workspaces { get; init; }

    /// <summary>
    /// The signed-in user's activity settings, or null when not present.
    /// </summary>
    [JsonPropertyName("agentActivity")]
    public AgentActivitySettingsResponse? AgentActivity { get; init; }

    /// <summary>
    /// Whether the current user is a Spindle operator. Null when not present.
    /// </summary>
    [JsonPropertyName("isOperator")]
    public bool? IsOperator { get; init; }

    /// <summary>
    /// Whether the first-steps guide should be offered. Null when not present.
    /// </summary>
    [JsonPropertyName("firstSteps")]
    public bool? FirstSteps { get; init; }

    /// <summary>
    /// Whether the user has a local password credential. Null when not present.
    /// </summary>
    [JsonPropertyName("hasPassword")]
    public bool? HasPassword { get; init; }
}
