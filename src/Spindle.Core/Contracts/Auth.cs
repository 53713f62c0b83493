/*
 * Carries the login request body as an immutable record whose JSON names are set by attributes.
 */
using System.Text.Json.Serialization;

namespace Spindle.Core;

/// <summary>Body of POST /auth/login.</summary>
public sealed record LoginRequest
{
    /// <summary>
    /// Being required, a missing field makes System.Text.Json deserialization fail.
    /// </summary>
    [JsonPropertyName("email")]
    public required string Email { get; init; }

    [JsonPropertyName("password")]
    public required string Password { get; init; }

    [JsonPropertyName("deviceName")]
    public required string DeviceName { get; init; }
}
