/*
 * Holds one portion of a split entry and maps it field for field from a server share response, and
 * back into the share request body.
 */
using System;
using Spindle.Core;

namespace Spindle.Windows.Model;

/// <summary>One portion of a split entry.</summary>
public sealed record SplitPart(Guid? ProjectId, Guid? TaskId, bool IsBillable, int Percent, string? Description = null)
{
    /// <summary>The share body the server expects.</summary>
    public TimeShareRequest Request() => new()
    {
        ProjectId = ProjectId,
        TaskId = TaskId,
        IsBillable = IsBillable,
        Percent = Percent,
        Description = Description,
    };

    /// <summary>
    /// EntryParts reads each share of a split entry through this; a null Description stays null.
    /// </summary>
    public static SplitPart From(TimeShareResponse share) =>
        new(share.ProjectId, share.TaskId, share.IsBillable, share.Percent, share.Description);
}
