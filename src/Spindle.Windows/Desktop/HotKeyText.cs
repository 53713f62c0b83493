/*
 * Turns a modifier set and key into the text a shortcut setting stores; NativeShortcut.Parse reads
 * it back, so these names must match its switch.
 */
using Avalonia.Input;

namespace Spindle.Windows.Desktop;

/// <summary>A shortcut as its setting stores and shows it: "Ctrl+Alt+Space".</summary>
public static class HotKeyText
{
    public static string Format(KeyModifiers modifiers, Key key)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(KeyModifiers.Meta)) parts.Add("Win");
        // Digit keys are written bare: Key.D5 becomes "5", which Parse maps back as Key.D0 + 5.
        parts.Add(key switch
        {
            >= Key.D0 and <= Key.D9 => (key - Key.D0).ToString(),
            _ => key.ToString(),
        });
        return string.Join('+', parts);
    }
}
