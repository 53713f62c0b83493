using System;
using System.Linq;
using Spindle.Core;

namespace Spindle.Windows.Model;

/// <summary>Reads an entry as parts: a simple entry is a single 100% part built from its own fields.</summary>
public static class EntryParts
{
    /// <summary>An entry with more than one share is split.</summary>
    public static bool IsSplit(this TimeEntryResponse entry) => entry.Shares.Length > 1;

    /// <summary>
    /// Running means no stop has been set yet.
    /// </summary>
    public static bool IsRunning(this TimeEntryResponse entry) => entry.Stop is null;

    /// <summary>
    /// A single share isn't a split, so that entry is read from its own project, task and
    /// billability as one 100% part.
    /// </summary>
    public static SplitPart[] Parts(this TimeEntryResponse entry) =>
        entry.IsSplit()
            ? entry.Shares.Select(SplitPart.From).ToArray()
            : [new SplitPart(entry.ProjectId, entry.TaskId, entry.IsBillable, 100)];

    /// <summary>The projects an entry's time goes to, in the order of its parts.</summary>
    public static Guid?[] Projects(this TimeEntryResponse entry) => [.. entry.Parts().Select(p => p.ProjectId)];

    /// <summary>
    /// True when any part is billable. A split entry can be billable here even when its own flag is
    /// false.
    /// </summary>
    public static bool AnyBillable(this TimeEntryResponse entry) => entry.Parts().Any(p => p.IsBillable);

    /// <summary>How long the entry has run. A running entry has no stop, so measure to <paramref name="now"/>.</summary>
    public static double Seconds(this TimeEntryResponse entry, DateTimeOffset now) =>
        Math.Max(0, ((entry.Stop ?? now) - entry.Start).TotalSeconds);

    /// <summary>A request carrying a saved entry's fields.</summary>
    public static TimeEntryRequest Request(this TimeEntryResponse entry) => new()
    {
        Description = entry.Description,
        ProjectId = entry.ProjectId,
        TaskId = entry.TaskId,
        TagIds = entry.TagIds,
        IsBillable = entry.IsBillable,
        Start = entry.Start,
        Stop = entry.Stop,
        Shares = entry.Shares.Select(s => new TimeShareRequest
        {
            ProjectId = s.ProjectId,
            TaskId = s.TaskId,
            IsBillable = s.IsBillable,
            Percent = s.Percent,
            Description = s.Description,
        }).ToArray(),
    };

    /// <summary>Continues an entry at a new start, with a fresh id.</summary>
    public static CreateTimeEntryRequest Continuing(this TimeEntryResponse entry, DateTimeOffset start) =>
        Copying(entry.Description, entry.ProjectId, entry.TaskId, entry.TagIds, entry.IsBillable, entry.Shares) with
        {
            Id = Guid.NewGuid(),
            Start = start,
        };

    /// <summary>Starts the timer on a suggestion, preserving its whole shape, shares included.</summary>
    public static CreateTimeEntryRequest Starting(this TimeEntrySuggestion suggestion) =>
        Copying(suggestion.Description, suggestion.ProjectId, suggestion.TaskId, suggestion.TagIds, suggestion.IsBillable, suggestion.Shares);

    /// <summary>Shares and the described-parts flag are only sent for a split entry; a flat entry
    /// leaves both unset.</summary>
    private static CreateTimeEntryRequest Copying(
        string description, Guid? projectId, Guid? taskId, Guid[] tagIds, bool isBillable, TimeShareResponse[] shares)
    {
        // Uses the same more-than-one rule as IsSplit. A lone share is dropped, and the flat
        // fields alone carry the entry.
        var split = shares.Length > 1;
        // DescribeParts is true when any share has a description, even an empty one. Only a null
        // description counts as undescribed.
        return new CreateTimeEntryRequest
        {
            Description = description,
            ProjectId = projectId,
            TaskId = taskId,
            TagIds = tagIds,
            IsBillable = isBillable,
            Shares = split ? shares.Select(SplitPart.From).Select(p => p.Request()).ToArray() : null,
            DescribeParts = split ? shares.Any(s => s.Description is not null) : null,
        };
    }

    /// <summary>An entry's seconds split by its shares, so a listing can show what each project took.</summary>
    public static long[] PartSeconds(this TimeEntryResponse entry, DateTimeOffset now) =>
        SplitMath.Divide(entry, (long)entry.Seconds(now)).Select(a => a.Seconds).ToArray();
}
