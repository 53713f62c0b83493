using Avalonia.Input;

namespace Spindle.Windows.Desktop;

/// <summary>A shortcut from any app, read back from the text <see cref="HotKeyText"/> writes: "Ctrl+Alt+Space".</summary>
public sealed record NativeShortcut(KeyModifiers Modifiers, Key Key)
{
    /// <summary>The modifiers and key the text names, or null for empty or malformed text.</summary>
    public static NativeShortcut? Parse(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var parts = text.Split('+');
        var modifiers = KeyModifiers.None;
        // Every part but the last has to be a modifier name. Any other word makes the whole text
        // malformed. An empty part does too, as in "+" or "Ctrl++".
        foreach (var part in parts[..^1])
        {
            KeyModifiers? modifier = part switch
            {
                "Ctrl" => KeyModifiers.Control,
                "Alt" => KeyModifiers.Alt,
                "Shift" => KeyModifiers.Shift,
                "Win" => KeyModifiers.Meta,
                _ => null,
            };
            if (modifier is null) return null;
            modifiers |= modifier.Value;
        }
        var name = parts[^1];
        // A lone digit mirrors HotKeyText.Format: "Ctrl+1" gives D0 + 1, which is D1.
        if (name is [var digit] && char.IsAsciiDigit(digit)) return new NativeShortcut(modifiers, Key.D0 + (digit - '0'));
        // The key name must start with a letter and hold only letters and digits, so a number such
        // as "65" is never taken by Enum.TryParse as a raw Key value.
        return name is [var first, ..] && char.IsAsciiLetter(first) && name.All(char.IsAsciiLetterOrDigit) && Enum.TryParse<Key>(name, out var key)
            ? new NativeShortcut(modifiers, key) : null;
    }
}
