namespace Spindle.Core;

/// <summary>An outside sign-in the server offers, such as Google or Apple.</summary>
public sealed record SignInProvider(string Id, string Name);
