using System.Globalization;

namespace Spindle.Windows.Model;

/// <summary>Dates in British English.</summary>
/// <remarks>
///     Only the abbreviated month names are overridden, with InvariantCulture's.
/// </remarks>
public static class BritishEnglish
{
    private static CultureInfo Make()
    {
        // GetCultureInfo returns a cached read-only culture, so the setters below would throw
        // without this writable clone.
        CultureInfo culture = (CultureInfo)CultureInfo.GetCultureInfo("en-GB").Clone();
        DateTimeFormatInfo invariant = CultureInfo.InvariantCulture.DateTimeFormat;
        culture.DateTimeFormat.AbbreviatedMonthNames = invariant.AbbreviatedMonthNames;
        culture.DateTimeFormat.AbbreviatedMonthGenitiveNames = invariant.AbbreviatedMonthGenitiveNames;
        // It is shared through a static property, so it is frozen against callers' changes.
        return CultureInfo.ReadOnly(culture);
    }
    public static CultureInfo Culture { get; }= Make();
}
