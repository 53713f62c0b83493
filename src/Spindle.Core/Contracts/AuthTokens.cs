namespace Spindle.Core;

/// <summary>Returned by register, login and refresh: the access token and the refresh token, each with its expiry.</summary>
public sealed record AuthTokensResponse
{
    /// <summary>
    /// Both expiries are absolute moments, so they stay correct in any time zone.
    /// </summary>
    public required string AccessToken { get; init; }
    public required DateTimeOffset AccessTokenExpiresAt { get; init; }
    public required string RefreshToken { get; init; }
    public required DateTimeOffset RefreshTokenExpiresAt { get; init; }
}
