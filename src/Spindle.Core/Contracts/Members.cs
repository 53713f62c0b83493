using System.Text.Json.Serialization;

namespace Spindle.Core;

/// <summary>
/// A member of a workspace. <see cref="HourlyRate"/> is null when no pay rate is set.
/// </summary>
public sealed record MemberResponse
{
    [JsonPropertyName("userId")]
    public required Guid UserId { get; init; }

    [JsonPropertyName("fullName")]
    public required string FullName { get; init; }

    [JsonPropertyName("email")]
    public required string Email { get; init; }

    [JsonPropertyName("role")]
    public required WorkspaceRole Role { get; init; }

    /// <summary>
    /// Required DateTimeOffset; the serialized value keeps its UTC offset.
    /// </summary>
    [JsonPropertyName("joinedAt")]
    public required DateTimeOffset JoinedAt { get; init; }

    /// <summary>
    /// Not marked required, so a body without this field still deserializes and leaves it null.
    /// </summary>
    [JsonPropertyName("hourlyRate")]
    public decimal? HourlyRate { get; init; }

    /// <summary>
    /// Calculated pay for the member's worked time in the requested date range. Null when no
    /// cost is available.
    /// </summary>
    [JsonPropertyName("laborCost")]
    public decimal? LaborCost { get; init; }
}
