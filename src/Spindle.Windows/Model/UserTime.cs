using System.Globalization;
using Spindle.Core;

namespace Spindle.Windows.Model;

/// <summary>
/// Days, clocks and durations as the signed-in user reads them: in the account's time zone, with its
/// week start and its time and duration formats.
/// </summary>
public sealed class UserTime(TimeZoneInfo zone, PreferencesResponse preferences)
{
    /// <summary>
    /// A fixed culture, so day names and typed days read the same whatever the system's culture.
    /// </summary>
    private static readonly CultureInfo English = BritishEnglish.Culture;
    private static readonly string[] DayFormats = ["yyyy-MM-dd", "d MMM yyyy", "d/M/yyyy", "d.M.yyyy", "d MMM", "d/M"];

    public TimeZoneInfo Zone { get; } = zone;

    /// <summary>Clocks read and shown as 1:30 pm rather than 13:30.</summary>
    public bool Hour12 => preferences.TimeFormat == "12h";

    /// <summary>The first day of the week, 0 for Sunday, as DayOfWeek counts.</summary>
    public int WeekStart => preferences.WeekStart;

    /// <summary>
    /// Any format other than "hm" or "decimal" shows as Hms.
    /// </summary>
    public DurationFormat DurationFormat => preferences.DurationFormat switch
    {
        "hm" => DurationFormat.Hm,
        "decimal" => DurationFormat.Decimal,
        _ => DurationFormat.Hms,
    };

    /// <summary>The wall clock in the user's time zone at an instant.</summary>
    public DateTime Local(DateTimeOffset at) => TimeZoneInfo.ConvertTime(at, Zone).DateTime;

    public DateOnly Day(DateTimeOffset at) => DateOnly.FromDateTime(Local(at));

    public DateOnly Today() => Day(DateTimeOffset.UtcNow);

    /// <summary>The instant a wall-clock time of a day names in the user's time zone.</summary>
    public DateTimeOffset At(DateOnly day, int hours, int minutes)
    {
        var local = day.ToDateTime(new TimeOnly(hours, minutes));
        // The wall time has Unspecified kind, so any zone offset can be attached to it.
        return new DateTimeOffset(local, Zone.GetUtcOffset(local)).ToUniversalTime();
    }

    public DateTimeOffset At(DateOnly day, ClockTime clock) => At(day, clock.Hours, clock.Minutes);

    /// <summary>The day's midnight.</summary>
    public DateTimeOffset StartOf(DateOnly day) => At(day, 0, 0);

    /// <summary>Minutes since the day's midnight on the wall clock.</summary>
    public double MinuteOfDay(DateTimeOffset at) => Local(at).TimeOfDay.TotalMinutes;

    public ClockTime ClockOf(DateTimeOffset at)
    {
        var local = Local(at);
        return new ClockTime(local.Hour, local.Minute);
    }

    /// <summary>A clock as its field shows it, and as lists show it.</summary>
    public string ClockField(DateTimeOffset at) => ClockOf(at).Field(Hour12);

    public string Clock(DateTimeOffset at) => ClockField(at);

    public ClockTime? ReadClockField(string text) => ClockTime.Parse(text);

    /// <summary>
    /// A start typed for a running timer: a clock, the last time it was that o'clock, or minutes ago
    /// written as -15.
    /// </summary>
    public DateTimeOffset? ReadStartField(string text)
    {
        var now = DateTimeOffset.UtcNow;
        var trimmed = text.Trim();
        if (trimmed.StartsWith('-'))
            return int.TryParse(trimmed[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
                ? now.AddMinutes(-minutes) : null;
        if (ReadClockField(trimmed) is not { } clock) return null;
        var at = At(Day(now), clock);
        // A clock later than now means yesterday. At 09:00, typing 22:00 gives yesterday 22:00.
        return at > now ? At(Day(now).AddDays(-1), clock) : at;
    }

    /// <summary>The day at the start of the week holding <paramref name="day"/>.</summary>
    public DateOnly WeekStartDay(DateOnly day) => day.AddDays(-(((int)day.DayOfWeek - WeekStart + 7) % 7));

    /// <summary>The seven days of the week holding <paramref name="day"/>.</summary>
    public DateOnly[] Week(DateOnly day)
    {
        var first = WeekStartDay(day);
        return [.. Enumerable.Range(0, 7).Select(first.AddDays)];
    }

    /// <summary>Today, Yesterday, or the short day.</summary>
    public string DayHeading(DateOnly day)
    {
        var today = Today();
        // Today and Yesterday are measured in the user's time zone.
        return day == today ? "Today" : day == today.AddDays(-1) ? "Yesterday" : Format(day, "ddd, d MMM");
    }

    /// <summary>The weekday and the date in the account's date format.</summary>
    public string LongDay(DateOnly day) => Format(day, "dddd") + ", " + Format(day, preferences.DateFormat);

    public string Duration(double seconds) => Durations.Format(seconds, DurationFormat);

    /// <summary>From one clock to the other, or to now for a running entry.</summary>
    public string Span(DateTimeOffset start, DateTimeOffset? stop) =>
        Clock(start) + " – " + (stop is { } end ? Clock(end) : "now");

    public static string Format(DateOnly day, string format) => day.ToString(format, English);

    /// <summary>A day as its field shows it.</summary>
    public static string DayField(DateOnly day) => Format(day, "yyyy-MM-dd");

    /// <summary>A typed day; a day without a year is taken in the year of <paramref name="current"/>.</summary>
    public static DateOnly? ParseDayField(string text, DateOnly current)
    {
        if (!DateOnly.TryParseExact(text.Trim(), DayFormats, English, DateTimeStyles.AllowWhiteSpaces, out var day)) return null;
        // Two pieces split on space or slash ("3 Mar", "3/4") mean no year was typed, so the year
        // comes from current.
        return text.Trim().Split(' ', '/').Length == 2 ? new DateOnly(current.Year, day.Month, day.Day) : day;
    }
}
