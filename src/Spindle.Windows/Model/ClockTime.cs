using System.Text.RegularExpressions;

namespace Spindle.Windows.Model;

/// <summary>A clock time to minute granularity, with the parsing and 12-hour display of the boundary input.</summary>
public readonly record struct ClockTime(int Hours, int Minutes)
{
    private static readonly Regex Pattern = new(
        @"^(\d{1,4})(?:\s*[:.,h\s]\s*(\d{0,2}))?\s*(?:([ap])\.?(?:m\.?)?)?$", RegexOptions.Compiled);

    public int TotalMinutes => Hours * 60 + Minutes;

    /// <summary>
    /// Typing forms: 02:45, 2:45, 245, 2.45, 2,45, 2h45, 2 45, 02:45 pm; a bare hour means
    /// :00; a single digit after the separator (2:4 → 02:04) reads as typed.
    /// </summary>
    public static ClockTime? Parse(string text)
    {
        // Lower-cased, so "PM" and "Am" match the pattern.
        var match = Pattern.Match(text.Trim().ToLowerInvariant());
        if (!match.Success) return null;

        var digits = match.Groups[1].Value;
        int hour, minute;
        if (match.Groups[2].Success)
        {
            // A separator allows only one or two hour digits. The run-together form is handled
            // below.
            if (digits.Length > 2) return null;
            hour = int.Parse(digits, System.Globalization.CultureInfo.InvariantCulture);
            minute = match.Groups[2].Value.Length == 0
                ? 0
                : int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (digits.Length <= 2)
        {
            hour = int.Parse(digits, System.Globalization.CultureInfo.InvariantCulture);
            minute = 0;
        }
        else
        {
            // The last two digits are the minutes: "245" is 02:45 and "1230" is 12:30.
            hour = int.Parse(digits[..^2], System.Globalization.CultureInfo.InvariantCulture);
            minute = int.Parse(digits[^2..], System.Globalization.CultureInfo.InvariantCulture);
        }

        if (minute > 59) return null;
        if (match.Groups[3].Success)
        {
            if (hour is < 1 or > 12) return null;
            // 12 am becomes 0, 12 pm stays 12, and 1 pm becomes 13.
            hour = hour % 12 + (match.Groups[3].Value == "p" ? 12 : 0);
        }
        else if (hour > 23)
        {
            return null;
        }

        return new ClockTime(hour, minute);
    }

    /// <summary>The time as a boundary field shows it: 24-hour or 12-hour with am/pm.</summary>
    public string Field(bool hour12)
    {
        if (!hour12) return $"{Hours:00}:{Minutes:00}";
        // Hours 0 and 12 both show as 12.
        var commonHour = Hours % 12 == 0 ? 12 : Hours % 12;
        return $"{commonHour}:{Minutes:00} {(Hours < 12 ? "am" : "pm")}";
    }

    /// <summary>This time moved by the given minutes, around the clock (the add-a-part default).</summary>
    public ClockTime Adding(int minutes)
    {
        // The second modulo brings negatives back into 0–1439. 00:10 moved by −20 gives −10, then
        // 1430, which is 23:50.
        var wrapped = ((TotalMinutes + minutes) % (24 * 60) + 24 * 60) % (24 * 60);
        return new ClockTime(wrapped / 60, wrapped % 60);
    }
}
