namespace Spindle.Core;

/// <summary>
/// The server, from its own point of view: whether it is hosted, whether registration is
/// open, and which legal documents it links to.
/// </summary>
public sealed record ServerInfo(
    bool Hosted,
    bool RegistrationOpen,
    string TermsUrl,
    string PrivacyUrl,
    SignInProvider[]? SignInProviders = null);
