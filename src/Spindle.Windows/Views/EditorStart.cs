using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>
/// How an editor should open: blank and awaiting the user's choice
/// for an ordinary add in the expanded list, cut in by default on the row
/// being edited, stretched to reach the next entry, prefilled from a
/// recent one, prefilled from a switched-away timer freshly stopped on
/// the server (its projected total seeds the edit in either
/// direction; a Cancel discards it, so the fact is recorded only when the
/// user keeps it), or prefilled from an agent proposal the user asked to
/// change. A dismissed panel concludes exactly as if Cancel had
/// been pressed: nothing of what was entered is discarded or
/// recorded.
/// </summary>
public sealed record EditorStart(
    bool StartSplit = false,
    SplitPart[]? Parts = null,
    // (project, start) per stretch — restoring a snapshot with a day
    // retimed by the bump asks each of them back so a preview's move of
    // a later entry is undone with it, relative gap and all
    (Guid ProjectId, DateTimeOffset At)[]? Stretches = null,
    EntryDraft? Draft = null,
    string? Description = null,
    TimeEntryRequest? Proposed = null);
