namespace Spindle.Core;

/// <summary>The account preference values submitted to update them.</summary>
public sealed record PreferencesRequest
{
    /// <summary>First day of the week.</summary>
    public required int WeekStart { get; init; }

    /// <summary>Date format code.</summary>
    public required string DateFormat { get; init; }

    /// <summary>Time format code.</summary>
    public required string TimeFormat { get; init; }

    /// <summary>Duration format code.</summary>
    public required string DurationFormat { get; init; }

    /// <summary>Whether Pomodoro tracking is enabled.</summary>
    public required bool PomodoroEnabled { get; init; }

    /// <summary>Pomodoro work duration in minutes.</summary>
    public required int PomodoroMinutes { get; init; }

    /// <summary>Pomodoro break duration in minutes.</summary>
    public required int PomodoroBreakMinutes { get; init; }

    /// <summary>Whether the Pomodoro timer automatically stops at the end of a session.</summary>
    public required bool PomodoroAutoStop { get; init; }
}
