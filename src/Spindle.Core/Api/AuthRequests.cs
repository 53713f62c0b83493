/*
 * Immutable request shapes for token refresh and account registration; required strings default to
 * empty rather than null when not set.
 */
namespace Spindle.Core;

public sealed record RefreshRequest
{
    public string RefreshToken { get; init; } = "";
}

public sealed record RegisterRequest
{
    public string Email { get; init; } = "";

    public string Password { get; init; } = "";

    public string FullName { get; init; } = "";

    public string TimeZone { get; init; } = "";

    /// <summary>
    /// Nullable, so an omitted value stays null instead of empty.
    /// </summary>
    public string? DeviceName { get; init; }

    public string? InvitationToken { get; init; }

    public bool AcceptTerms { get; init; }
}
