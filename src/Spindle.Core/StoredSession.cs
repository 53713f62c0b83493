namespace Spindle.Core;

/// <summary>What <see cref="ISessionStore"/> keeps between launches: the refresh token.</summary>
public sealed record StoredSession(string RefreshToken);
