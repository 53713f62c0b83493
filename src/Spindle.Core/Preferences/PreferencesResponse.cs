namespace Spindle.Core;

/// <summary>The account's preferences, shared by every device.</summary>
public sealed record PreferencesResponse
{
    /// <summary>First day of the week, 0 for Sunday.</summary>
    public int WeekStart { get; init; } = 1;
    /// <summary>
    /// The date default is a .NET-style custom pattern. TimeFormat and DurationFormat hold short
    /// names rather than patterns.
    /// </summary>
    public string DateFormat { get; init; } = "d MMM yyyy";
    public string TimeFormat { get; init; } = "24h";
    public string DurationFormat { get; init; } = "hms";
    public bool PomodoroEnabled { get; init; }
    /// <summary>
    /// Pomodoro lengths are in minutes: 25 of work, then a 5-minute break.
    /// </summary>
    public int PomodoroMinutes { get; init; } = 25;
    public int PomodoroBreakMinutes { get; init; } = 5;
    public bool PomodoroAutoStop { get; init; }
}
