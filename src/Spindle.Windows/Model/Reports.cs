using System.Globalization;
using System.Text.Json;
using Spindle.Core;

namespace Spindle.Windows.Model;

/// <summary>An inclusive day range, and what it means as a period.</summary>
public readonly record struct DayRange(DateOnly From, DateOnly To)
{
    private static readonly CultureInfo English = BritishEnglish.Culture;

    public static string Label(ReportPeriod period) => period switch
    {
        ReportPeriod.Today => "Today",
        ReportPeriod.Yesterday => "Yesterday",
        ReportPeriod.ThisWeek => "This week",
        ReportPeriod.LastWeek => "Last week",
        ReportPeriod.ThisMonth => "This month",
        ReportPeriod.LastMonth => "Last month",
        ReportPeriod.ThisYear => "This year",
        ReportPeriod.LastYear => "Last year",
        _ => "Custom",
    };

    /// <summary>A week starts on <paramref name="weekStart"/> (0 = Sunday, as DayOfWeek).</summary>
    public static DayRange Resolve(ReportPeriod period, DayRange? custom, DateOnly today, int weekStart) => period switch
    {
        ReportPeriod.Today => new(today, today),
        ReportPeriod.Yesterday => new(today.AddDays(-1), today.AddDays(-1)),
        ReportPeriod.ThisWeek => Week(today, weekStart),
        ReportPeriod.LastWeek => Week(today.AddDays(-7), weekStart),
        ReportPeriod.ThisMonth => Month(today),
        ReportPeriod.LastMonth => Month(today.AddMonths(-1)),
        ReportPeriod.ThisYear => new(new(today.Year, 1, 1), new(today.Year, 12, 31)),
        ReportPeriod.LastYear => new(new(today.Year - 1, 1, 1), new(today.Year - 1, 12, 31)),
        _ => custom ?? Week(today, weekStart),
    };

    public static DayRange Week(DateOnly day, int weekStart)
    {
        // Steps back to the week's first day. Monday start (1) on a Wednesday (3) gives (3 − 1 +
        // 7) % 7 = 2 days back. The +7 keeps Sunday positive: (0 − 1 + 7) % 7 = 6.
        var start = day.AddDays(-(((int)day.DayOfWeek - weekStart + 7) % 7));
        return new(start, start.AddDays(6));
    }

    public static DayRange Month(DateOnly day)
    {
        var start = new DateOnly(day.Year, day.Month, 1);
        // One month on, minus a day, is the month's last day, whatever its length.
        return new(start, start.AddMonths(1).AddDays(-1));
    }

    /// <summary>The next or previous window of the same shape. A range of whole months steps by
    /// that many calendar months. Anything else steps by its own length.</summary>
    public DayRange Shifted(int direction)
    {
        var to = To.AddDays(1);
        // A range is whole months when it starts on the 1st and the day after it is also a 1st.
        // Jan 1–Mar 31 gives to = Apr 1, months = 3, and a forward shift gives Apr 1–Jun 30.
        if (From.Day == 1 && to.Day == 1)
        {
            var months = (to.Year - From.Year) * 12 + to.Month - From.Month;
            var start = From.AddMonths(months * direction);
            return new(start, start.AddMonths(months).AddDays(-1));
        }
        // Inclusive length, so a 7-day week steps by 7 and a 3-day range by 3. A fixed day count
        // would miss month ends, which is why whole months step above.
        var span = To.DayNumber - From.DayNumber + 1;
        return new(From.AddDays(span * direction), To.AddDays(span * direction));
    }

    public string Text()
    {
        // Shortest label that stays unambiguous: one day in full, then "3 – 9 Mar 2025", "28 Feb –
        // 6 Mar 2025", or both years when they differ.
        if (From == To) return From.ToString("ddd, d MMM yyyy", English);
        if (From.Year == To.Year && From.Month == To.Month) return $"{From.Day} – {To.ToString("d MMM yyyy", English)}";
        if (From.Year == To.Year) return $"{From.ToString("d MMM", English)} – {To.ToString("d MMM yyyy", English)}";
        return $"{From.ToString("d MMM yyyy", English)} – {To.ToString("d MMM yyyy", English)}";
    }
}

/// <summary>Text and ticks for the Reports view: durations, money, axes, stable colours.</summary>
public static class ReportFormat
{
    /// <summary>Tick values for an hour axis, steps in the spirit of 1, 2, 5, 10.</summary>
    public static double[] HourTicks(double maxHours)
    {
        double[] steps = [0.25, .5, 1, 2, 3, 4, 5, 6, 8, 10, 12, 15, 20, 25, 30, 40, 50, 60, 80, 100,
            150, 200, 250, 300, 400, 500, 750, 1_000, 1_500, 2_000, 2_500, 5_000];
        // The smallest step that needs at most four intervals. For a maximum of 7 hours the step
        // is 2 (2 × 4 ≥ 7), giving ticks 0, 2, 4, 6, 8.
        var step = steps.FirstOrDefault(s => s * 4 >= maxHours);
        // Past 20,000 hours no listed step fits, so the step is rounded up to a multiple of 1,000:
        // 30,000 hours gives 8,000.
        if (step == 0) step = Math.Ceiling(maxHours / 4 / 1_000) * 1_000;
        // At least one interval, so a zero maximum still yields 0 and 0.25.
        var count = Math.Max(1, (int)Math.Ceiling(maxHours / step));
        return [.. Enumerable.Range(0, count + 1).Select(i => i * step)];
    }

    /// <summary>Ticks label hours as h and m together: "3h 30m" rather than "3.5h".</summary>
    public static string HourTick(double hours)
    {
        if (hours == 0) return "0";
        var whole = (int)Math.Floor(hours);
        // 3.5 gives "3h 30m" and 0.25 gives "15m".
        var minutes = (int)Math.Round((hours - whole) * 60);
        if (whole == 0) return $"{minutes}m";
        return minutes > 0 ? $"{whole}h {minutes}m" : $"{whole}h";
    }

    public static string Percent(double part, double whole)
    {
        if (whole <= 0) return "0%";
        var p = part / whole * 100;
        // Under 10% keeps one decimal, so 1 of 30 shows "3.3%". From 10% it rounds half away from
        // zero, so 12.5 shows "13%". An exact zero shows "0%".
        return !(p >= 10) && p != 0
            ? p.ToString("0.0", CultureInfo.InvariantCulture) + "%"
            : $"{Math.Round(p, MidpointRounding.AwayFromZero):0}%";
    }

    public static string Money(decimal? amount, string currency)
    {
        if (amount is not { } v) return "—";
        // The en-GB number format is cloned because a culture from GetCultureInfo is read-only,
        // and setting the symbol on it would throw.
        var format = (NumberFormatInfo)CultureInfo.GetCultureInfo("en-GB").NumberFormat.Clone();
        format.CurrencySymbol = Symbol(currency);
        return v.ToString("C2", format);
    }

    /// <summary>
    /// Codes match in any case. An unknown code is written before the amount with a space, as in
    /// "CHF 1,234.50". An empty code shows no symbol.
    /// </summary>
    private static string Symbol(string currency) => currency.ToUpperInvariant() switch
    {
        "EUR" => "€",
        "USD" => "$",
        "GBP" => "£",
        "JPY" => "¥",
        "INR" => "₹",
        "" => "",
        var c => c + " ",
    };

    /// <summary>A stable colour per key. It is the key's own colour when the catalogue gave one,
    /// else a colour by index. The no-client/no-project key gets no colour.</summary>
    public static string Color(string key, string? color, int index) => color ?? (key == "none"
        ? null!
        : Catalog.Colors[index % Catalog.Colors.Length]);
}

/// <summary>The named periods a report covers, and a range chosen by hand.</summary>
public enum ReportPeriod { Today, Yesterday, ThisWeek, LastWeek, ThisMonth, LastMonth, ThisYear, LastYear, Custom }

/// <summary>The three reports, in the order the view's switch shows them.</summary>
public enum ReportKind { Summary, Detailed, Weekly }
