namespace Spindle.Windows.Model;

// Interval math for the focus timer. All three are pure.
public static class Pomodoro
{
    // Completed focus intervals for an elapsed-time reading.
    public static int Intervals(double elapsedSeconds, int focusMinutes)
        => focusMinutes <= 0 ? 0
            : Math.Max(0, (int)Math.Floor(elapsedSeconds / (focusMinutes * 60.0)));

    // Seconds left in the current focus interval, for the live countdown.
    public static double FocusLeft(double elapsedSeconds, int focusMinutes)
    {
        double interval = Math.Max(1, focusMinutes) * 60.0;
        // C# % keeps the dividend's sign, so adding interval maps negative readings into [0,
        // interval): -30 s in 60 s gives 30.
        double inInterval = ((elapsedSeconds % interval) + interval) % interval;
        return interval - inInterval;
    }

    // Clock-style countdown text ("M:SS"), clamped at 0:00.
    public static string Countdown(double seconds)
    {
        // Rounding up keeps 0.2 s showing 0:01.
        long secs = Math.Max(0, (long)Math.Ceiling(seconds));
        return $"{secs / 60}:{secs % 60:00}";
    }
}
