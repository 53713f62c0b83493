using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>
/// How an editor should open (§4.5): blank and awaiting the user's choice
/// for an ordinary add in the expanded list, cut in by default on the row
/// being edited, stretched to reach the next entry, prefilled from a
/// recent one, prefilled from a switched-away timer freshly stopped on
/// the hub (§5.9 — its projected total seeds the edit in either
/// direction; a Cancel discards it, so the fact is recorded only when the
/// user keeps it), or prefilled from a hub proposal the user asked to
/// change (§11). A dismissed panel concludes exactly as if Cancel had
/// been pressed (§3.3): nothing of what was entered is discarded or
/// recorded.
/// </summary>
public sealed record EditorStart(
    bool StartSplit = false,
    SplitPart[]? Parts = null,
    // (id, oldEnd) per stretched entry (§9.1) — restoring a snapshot with a day
    // retimed by the bump asks each of them back (§4.10) so a preview's move of
    // a later entry is undone with it, relative gap and all
    (Guid Id, DateTimeOffset OldEnd)[]? Stretches = null,
    EntryDraft? Draft = null,
    string? Description = null,
    TimeEntryRequest? Proposed = null);
