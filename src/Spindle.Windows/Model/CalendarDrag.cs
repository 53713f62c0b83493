/*
 * Tracks a mouse drag on the week calendar as an immutable record. Begin picks a variant from what
 * was pressed, To returns an updated copy for each pointer move, and Preview gives the interval to
 * draw. Entries without a stop, or whose start day is locked, fall back to Open rather than being
 * edited.
 */
using System;
using Spindle.Core;

namespace Spindle.Windows.Model;

/// <summary>Mouse-drag state on the week calendar — a resize of either entry edge or a move-with-duration-preserved.</summary>
public abstract record CalendarDrag
{
    /// <summary>
    /// Running entries never qualify, because Stop is null; the lock is checked on the user-local
    /// day of the entry's start.
    /// </summary>
    public static bool CanChange(TimeEntryResponse entry, EntryRules rules, UserTime time) =>
        entry.Stop is not null && !rules.IsLocked(time.Day(entry.Start));

    /// <summary>Begins a drag on a calendar segment, or on empty space (which opens a create drag).</summary>
    public static CalendarDrag? Begin(DaySegment? segment, bool? startEdge, DateOnly day, double minute, EntryRules rules, UserTime time)
    {
        if (segment is null)
        {
            if (rules.IsLocked(day))
                return null;

            // Both ends of a new range begin at the same snapped anchor; To later moves only
            // Current.
            var anchor = CalendarLayout.Snap(minute - 7.5, CalendarLayout.SnapMinutes);
            return new Create(day, anchor, anchor);
        }

        var entry = segment.Entry;
        // Anything not editable is opened instead of dragged.
        if (entry.Stop is not { } stop || !CanChange(entry, rules, time))
            return new Open(entry);

        // A grabbed edge gives a resize regardless of ContinuesBefore.
        if (startEdge is { } edge)
            return new Resize(edge, entry, segment.Day, segment.StartMinute, segment.EndMinute, false);

        // A body press on this kind of segment opens the entry instead of starting a move.
        if (segment.ContinuesBefore)
            return new Open(entry);

        // Offset keeps the grab point under the pointer: pressing at minute 600 on a segment
        // starting at 540 gives Offset 60, so later starts are the pointer minus 60.
        return new Move(entry, minute - segment.StartMinute, (stop - entry.Start).TotalMinutes, segment.Day, segment.StartMinute, false);
    }

    /// <summary>Pointer position mapped onto the calendar (a column-day and a minutes-from-midnight value).</summary>
    public CalendarDrag To(DateOnly day, double minute, double distance, EntryRules rules) => this switch
    {
        Create { } create => create with { Current = CalendarLayout.Snap(minute, CalendarLayout.SnapMinutes) },
        Move { } move => move with
        {
            Start = Math.Clamp(CalendarLayout.Snap(minute - move.Offset, CalendarLayout.SnapMinutes), 0, CalendarLayout.MinutesPerDay - CalendarLayout.SnapMinutes),
            Day = rules.IsLocked(day) ? move.Day : day,
            Moved = move.Moved || distance > 4,
        },
        Resize { StartEdge: false, } resize => resize with
        {
            End = Math.Max(resize.Start + CalendarLayout.SnapMinutes, CalendarLayout.Snap(minute, CalendarLayout.SnapMinutes)),
            Moved = true,
        },
        Resize resize => resize with
        {
            Start = Math.Min(resize.End - CalendarLayout.SnapMinutes, CalendarLayout.Snap(minute, CalendarLayout.SnapMinutes)),
            Moved = true,
        },
        _ => this,
    };

    /// <summary>What to draw while dragging: the entry's proposed interval.</summary>
    public DaySegment? Preview() => this switch
    {
        Move { Moved: true } move => new DaySegment(move.Entry, move.Day, move.Start, Math.Min(move.Start + move.Duration, CalendarLayout.MinutesPerDay), false, false),
        Resize { Moved: true } resize => new DaySegment(resize.Entry, resize.Day, resize.Start, resize.End, false, false),
        _ => null,
    };

    /// <summary>
    /// Anchor stays fixed while Current follows the pointer; both are snapped minutes.
    /// </summary>
    public sealed record Create(DateOnly Day, double Anchor, double Current) : CalendarDrag;

    /// <summary>
    /// To returns this unchanged, and Preview gives null for it.
    /// </summary>
    public sealed record Open(TimeEntryResponse Entry) : CalendarDrag;

    /// <summary>
    /// Moved stays false until distance exceeds 4, so a plain click draws no preview.
    /// </summary>
    public sealed record Move(TimeEntryResponse Entry, double Offset, double Duration, DateOnly Day, double Start, bool Moved) : CalendarDrag;

    /// <summary>
    /// To keeps Start and End at least one snap step apart and sets Moved on the first move.
    /// </summary>
    public sealed record Resize(bool StartEdge, TimeEntryResponse Entry, DateOnly Day, double Start, double End, bool Moved) : CalendarDrag;
}
