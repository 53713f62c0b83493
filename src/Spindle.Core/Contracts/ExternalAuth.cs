using System.Text.Json.Serialization;

namespace Spindle.Core;

/// <summary>Body of POST /auth/external/exchange.</summary>
public sealed record ExternalExchangeRequest
{
    /// <summary>
    /// All three fields are required, so an exchange body missing any of them fails to deserialize.
    /// </summary>
    [JsonPropertyName("code")]
    public required string Code { get; init; }

    /// <summary>
    /// Sent together with Code; one without the other cannot complete the exchange.
    /// </summary>
    [JsonPropertyName("codeVerifier")]
    public required string CodeVerifier { get; init; }

    [JsonPropertyName("deviceName")]
    public required string DeviceName { get; init; }
}

/// <summary>Returned by POST /auth/external/exchange.</summary>
public sealed record ExternalSignInResponse
{
    [JsonPropertyName("accessToken")]
    public required string AccessToken { get; init; }

    /// <summary>
    /// Expiry instants are DateTimeOffset, so the serialized value keeps its UTC offset.
    /// </summary>
    [JsonPropertyName("accessTokenExpiresAt")]
    public required DateTimeOffset AccessTokenExpiresAt { get; init; }

    [JsonPropertyName("refreshToken")]
    public required string RefreshToken { get; init; }

    [JsonPropertyName("refreshTokenExpiresAt")]
    public required DateTimeOffset RefreshTokenExpiresAt { get; init; }

    // True when the returning provider identity had no account and one was provisioned.
    [JsonPropertyName("newAccount")]
    public required bool NewAccount { get; init; }
}
