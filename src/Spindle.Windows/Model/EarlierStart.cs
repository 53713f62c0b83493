using Spindle.Core;

namespace Spindle.Windows.Model;

/// <summary>A running timer's candidate new start from agent activity: an earlier
/// start time proposed to the entry <see cref="Entry"/>, which the user confirms,
/// edits, or declines. <see cref="ProjectId"/> is the project the agent activity was placed in, on
/// offer.</summary>
public sealed record EarlierStart(TimeEntryResponse Entry, DateTimeOffset Start, Guid? ProjectId)
{
    /// <summary>The agent-activity project the change would fill in — set only when the entry
    /// has no project and isn't split. Null otherwise.</summary>
    public Guid? FillsProjectId =>
        ProjectId is { } p && Entry.ProjectId is null && !EntryParts.IsSplit(Entry) ? p : null;

    /// <summary>The agent-activity project when the entry already carries projects and none of
    /// its parts matches it. Null when the default fills an empty entry, matches a
    /// part, or there's no default at all.</summary>
    public Guid? OtherProjectId =>
        FillsProjectId is null
        && ProjectId is { } p
        && !EntryParts.Parts(Entry).Any(part => part.ProjectId == p)
            ? p
            : null;
}
