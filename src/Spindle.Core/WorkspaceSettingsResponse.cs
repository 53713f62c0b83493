/*
 * Immutable record of a workspace's settings: name, currency, an optional default hourly rate and
 * LockedBefore date, plus boolean flags limiting who creates projects and tags and which entry
 * fields are required.
 */
namespace Spindle.Core;

public sealed record WorkspaceSettingsResponse
{
    public string Name { get; init; } = "";
    public string Currency { get; init; } = "";
    public decimal? DefaultHourlyRate { get; init; }
    public bool OnlyAdminsCreateProjects { get; init; }
    public bool OnlyAdminsCreateTags { get; init; }
    public DateOnly? LockedBefore { get; init; }
    public bool RequireDescription { get; init; }
    public bool RequireProject { get; init; }
    public bool RequireTask { get; init; }
    public bool RequireTag { get; init; }
}
