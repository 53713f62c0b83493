using System.Globalization;
using System.Text.RegularExpressions;

namespace Spindle.Windows.Model;

/// <summary>How the account shows durations: 1:30:00, 1:30 or 1.50 h.</summary>
public enum DurationFormat { Hms, Hm, Decimal }

/// <summary>Durations written and read: clocks, short clocks, hours and minutes.</summary>
public static class Durations
{
    /// <summary>
    /// Three accepted forms: a clock (h:mm or h:mm:ss), a number with an optional h or m unit, or
    /// hours and minutes such as 1h30m or 1h 30.
    /// </summary>
    private static readonly Regex Typed = new(
        @"^(?:(\d+):(\d{1,2})(?::(\d{1,2}))?|(\d+(?:[.,]\d+)?)\s*(h|m)?|(\d+)\s*h\s*(\d+)\s*m?)$", RegexOptions.Compiled);

    /// <summary>1:05:09 — hours, minutes and seconds.</summary>
    public static string Clock(double seconds)
    {
        // Negative input shows as 0:00:00 and fractional seconds are dropped, so 3909.9 shows as
        // 1:05:09.
        var whole = (long)Math.Max(0, seconds);
        return $"{whole / 3600}:{whole / 60 % 60:00}:{whole % 60:00}";
    }

    /// <summary>1:05 — hours and minutes.</summary>
    public static string ShortClock(double seconds)
    {
        var minutes = (long)Math.Max(0, seconds) / 60;
        return $"{minutes / 60}:{minutes % 60:00}";
    }

    /// <summary>1h 05m, or 45m under an hour.</summary>
    public static string HoursMinutes(double seconds)
    {
        // Rounds to the nearest minute, not down like the clocks: 5370 seconds is 89.5 minutes,
        // which rounds to even and gives 1h 30m.
        var minutes = (long)Math.Round(Math.Max(0, seconds) / 60);
        return minutes < 60 ? $"{minutes}m" : $"{minutes / 60}h {minutes % 60:00}m";
    }

    /// <summary>
    /// Decimal is hours to two places, so 5400 seconds gives "1.50 h". Any unknown format falls
    /// back to the full clock.
    /// </summary>
    public static string Format(double seconds, DurationFormat format) => format switch
    {
        DurationFormat.Hm => ShortClock(seconds),
        DurationFormat.Decimal => (Math.Max(0, seconds) / 3600).ToString("0.00", CultureInfo.InvariantCulture) + " h",
        _ => Clock(seconds),
    };

    /// <summary>
    /// A typed duration in seconds: 1:30 and 1:30:00 as clocks, 1.5 or 1.5h as hours, 90 or 90m as
    /// minutes, 1h30m; null when it reads as none of them.
    /// </summary>
    public static long? Parse(string text)
    {
        var match = Typed.Match(text.Trim().ToLowerInvariant());
        if (!match.Success) return null;
        // An optional group that didn't match counts as zero, so 1:30 has no seconds and 1h reads
        // as 1h 0m.
        int Group(int index) => match.Groups[index].Success && match.Groups[index].Length > 0
            ? int.Parse(match.Groups[index].Value, CultureInfo.InvariantCulture) : 0;
        // A minute or second field above 59 rejects the whole input instead of carrying over, so
        // 1:75 is null.
        if (match.Groups[1].Success)
            return Group(2) > 59 || Group(3) > 59 ? null : Group(1) * 3600L + Group(2) * 60L + Group(3);
        if (match.Groups[6].Success)
            return Group(7) > 59 ? null : Group(6) * 3600L + Group(7) * 60L;
        var value = match.Groups[4].Value;
        var number = double.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture);
        // A bare integer means minutes and a bare decimal means hours: "90" and "1.5" both give
        // 5400. A comma counts as the decimal point.
        var minutes = match.Groups[5].Value == "m" || match.Groups[5].Value.Length == 0 && !value.Any(c => c is '.' or ',');
        return (long)Math.Round(minutes ? number * 60 : number * 3600);
    }
}
