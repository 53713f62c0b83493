namespace Spindle.Core;

/// <summary>
/// A lightweight summary of an organization the current user belongs to.
/// </summary>
public sealed record OrganizationSummary
{
    /// <summary>The organization's unique identifier.</summary>
    public required Guid Id { get; init; }
    /// <summary>The organization's display name.</summary>
    public required string Name { get; init; }
    /// <summary>The current user's role within the organization.</summary>
    public required OrganizationRole Role { get; init; }

    /// <summary>The organization's effective access level, or <see langword="null"/> when not reported.</summary>
    public OrganizationAccess? Access { get; init; }

    /// <summary>When the trial ends for this organization, or <see langword="null"/> when unreported.</summary>
    public DateTimeOffset? TrialEndsAt { get; init; }
}
