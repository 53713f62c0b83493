using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Spindle.Core;

namespace Spindle.Windows.Model;

/// <summary>One entry's share of a day — the unit the calendar draws.</summary>
/// <param name="Lane">0-based column within its overlap cluster.</param>
/// <param name="Lanes">Width of its overlap cluster. 1 means uncontested.</param>
/// <remarks>
///     Spans are measured in this view's wall clock (minutes since that day's midnight),
///     and a running entry's end is `now`.
/// </remarks>
public sealed record DaySegment(
    TimeEntryResponse Entry,
    DateOnly Day,
    double StartMinute,
    double EndMinute,
    bool ContinuesBefore = false,
    bool ContinuesAfter = false)
{
    public int Lane { get; init; }
    public int Lanes { get; init; } = 1;
}

public static class CalendarLayout
{
    public const double MinutesPerDay = 1440d;
    public const double SnapMinutes = 15d;

    /// <summary>An axis coordinate as the instant it names. 1440 is spelled as next day midnight.</summary>
    public static DateTimeOffset Instant(DateOnly day, double minute, UserTime time) =>
        minute >= MinutesPerDay
            ? time.StartOf(day.AddDays(1))
            : time.At(day, (int)System.Math.Floor(minute) / 60, (int)System.Math.Floor(minute) % 60);

    /// <summary>The 15-minute grid, clamped to the day.</summary>
    public static double Snap(double minutes, double step = SnapMinutes) =>
        System.Math.Min(MinutesPerDay, System.Math.Max(0, System.Math.Round(minutes / step, System.MidpointRounding.AwayFromZero) * step));

    public static IReadOnlyList<DaySegment> Layout(IEnumerable<TimeEntryResponse> entries, IReadOnlyList<DateOnly> days, UserTime time, DateTimeOffset now)
    {
        // Materialised once, because it is filtered again for every day.
        TimeEntryResponse[] all = [.. entries];
        return [.. days.SelectMany(day =>
        {
            DateTimeOffset dayStart = time.StartOf(day);
            // The day's end is the user's next midnight rather than a fixed 24 hours after its
            // start.
            DateTimeOffset dayEnd = time.StartOf(day.AddDays(1));
            // The bounds are half-open, so an entry stopping exactly at midnight appears on one
            // day only. A running entry is treated as ending now.
            return AssignLanes(all.Where(e => e.Start < dayEnd && (e.Stop ?? now) > dayStart).Select(e =>
            {
                DateTimeOffset stop = e.Stop ?? now;
                // Clipped to 0–1440. The two flags record which sides were cut off.
                return new DaySegment(e, day,
                    e.Start <= dayStart ? 0 : time.MinuteOfDay(e.Start),
                    stop >= dayEnd ? MinutesPerDay : time.MinuteOfDay(stop),
                    e.Start < dayStart, stop > dayEnd);
            }));
        })];
    }

    /// <summary>
    ///     Greedy interval colouring per overlap cluster, so unrelated entries keep full
    ///     width.
    /// </summary>
    private static IEnumerable<DaySegment> AssignLanes(IEnumerable<DaySegment> segments)
    {
        List<DaySegment> placed = [];
        List<DaySegment> cluster = [];
        List<double> laneEnds = [];
        double end = -1;
        void Flush()
        {
            placed.AddRange(cluster.Select(s => s with { Lanes = laneEnds.Count }));
            cluster.Clear();
            laneEnds.Clear();
        }
        // Zero-length segments are given a minute so they still take up a lane.
        foreach (DaySegment segment in segments.OrderBy(s => s.StartMinute).ThenByDescending(s => s.EndMinute))
        {
            // A new cluster starts only when nothing placed so far reaches past this segment's
            // start.
            if (segment.StartMinute >= end && cluster.Count > 0)
            {
                Flush();
            }
            // A segment from 600 to 600 occupies 600–601.
            double to = System.Math.Max(segment.EndMinute, segment.StartMinute + 1);
            // The lowest lane that is free by this start is reused. A 540–600, B 560–620 and C
            // 600–660 take lanes 0, 1 and 0, and all three get Lanes 2.
            int lane = laneEnds.FindIndex(e => e <= segment.StartMinute);
            if (lane >= 0)
            {
                laneEnds[lane] = to;
            }
            else
            {
                lane = laneEnds.Count;
                laneEnds.Add(to);
            }
            cluster.Add(segment with { Lane = lane });
            end = System.Math.Max(end, to);
        }
        // Closes the last cluster. With no segments it adds nothing.
        Flush();
        return placed;
    }

    /// <summary>The header's label: the day, or the run of days.</summary>
    public static string Label(IReadOnlyList<DateOnly> days)
    {
        if (days.Count == 0)
        {
            return "";
        }
        CultureInfo culture = BritishEnglish.Culture;
        DateOnly first = days[0];
        DateOnly last = days[^1];
        // Only the first and last days are used, whatever lies between them.
        if (first == last)
        {
            return first.ToString("dddd d MMMM yyyy", culture);
        }
        // "%d" is the day number alone as a single custom specifier.
        string within = first.Year == last.Year && first.Month == last.Month
            ? "%d"
            : first.Year == last.Year ? "d MMM"
            : "d MMM yyyy";
        // Within one month this reads like "3 – 9 Mar" followed by the year. Across months it
        // reads "28 Feb – 6 Mar" followed by the year.
        return first.ToString(within, culture) + " – " + last.ToString("d MMM yyyy", culture);
    }
}
