/*
 * Describes a group as an immutable record of its id, name and member ids.
 */
using System.Text.Json.Serialization;

namespace Spindle.Core;

/// <summary>A group of workspace members.</summary>
public sealed record GroupResponse
{
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Serialized as a JSON array of GUID strings.
    /// </summary>
    [JsonPropertyName("memberIds")]
    public required Guid[] MemberIds { get; init; }
}
