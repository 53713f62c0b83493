namespace Spindle.Core;

/// <summary>How a project rounds an entry's time, and to what interval.</summary>
public enum RoundingMode
{
    /// <summary>Time as tracked is kept exactly.</summary>
    None = 0,

    /// <summary>Rounds each entry to the nearest interval.</summary>
    Nearest = 1,

    /// <summary>Rounds each entry up to the next interval.</summary>
    Up = 2,

    /// <summary>Rounds each entry down to the previous interval.</summary>
    Down = 3,
}
