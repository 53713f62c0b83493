namespace Spindle.Windows.Model;

// The idle-reminder window: which local minutes of which weekdays are work
// time, and how often to remind. Pure logic over UserTime.
public sealed record ReminderSchedule(
    int[] Days, int FromMinute, int ToMinute, int EveryMinutes)
{
    // How long after work hours a day still counts as ending.
    public static readonly TimeSpan DayEndWindow = TimeSpan.FromHours(2);

    public bool IsWorkingTime(DateTimeOffset now, UserTime time)
    {
        DateTime local = time.Local(now);
        // Minute of the local day, 0 to 1439. The window is half-open: with 540–1020, 9:00 is
        // inside and 17:00 is not.
        int minute = local.Hour * 60 + local.Minute;
        return Days.Contains((int)local.DayOfWeek)
               && minute >= FromMinute && minute < ToMinute;
    }

    // When work hours just ended (within DayEndWindow), the day whose review
    // is being offered; null otherwise.
    public DateOnly? EndedWorkingDay(DateTimeOffset now, UserTime time)
    {
        DateTime local = time.Local(now);
        int minute = local.Hour * 60 + local.Minute;
        // The day counts as ending from ToMinute for two hours: with ToMinute 1020 that is 17:00
        // to 18:59. The check never wraps past midnight.
        if (!Days.Contains((int)local.DayOfWeek) || minute < ToMinute
            || minute - ToMinute >= DayEndWindow.TotalMinutes)
            return null;
        return DateOnly.FromDateTime(local);
    }

    // Should a reminder fire now? Only while working, stopped, not idle, and
    // past the cadence since the later of the last reminder or last stop.
    public bool ShouldRemind(
        DateTimeOffset now, UserTime time, bool running, double idleSeconds,
        DateTimeOffset? lastReminder, DateTimeOffset? lastStop)
    {
        // 300 seconds of input idleness, five minutes, counts as away, and no reminder fires.
        if (running || !IsWorkingTime(now, time) || idleSeconds >= 300) return false;
        // With neither a reminder nor a stop recorded, last stays default and the reminder fires
        // at once.
        DateTimeOffset last = new DateTimeOffset?[] { lastReminder, lastStop }
            .Where(d => d is not null).Select(d => d!.Value).DefaultIfEmpty(default).Max();
        return last == default || (now - last).TotalMinutes >= EveryMinutes;
    }
}
