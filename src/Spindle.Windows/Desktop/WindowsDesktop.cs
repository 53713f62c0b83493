using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Input;
using Avalonia.Win32.Input;
using Microsoft.Win32;

namespace Spindle.Windows.Desktop;

/// <summary>
/// What only Windows tells or does: how long since the last keyboard or mouse input, shortcuts that work
/// from any app, and starting Spindle when the user signs in.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsDesktop
{
    /// <summary>
    /// Sequential layout keeps the fields in the order LASTINPUTINFO declares them, size first and
    /// tick count second.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);

    /// <summary>WM_HOTKEY: a registered shortcut was pressed; its id comes as the message's wParam.</summary>
    public const uint HotKeyMessage = 0x0312;

    /// <summary>The time since the last input, or null when Windows doesn't say.</summary>
    public static TimeSpan? GetIdleDuration()
    {
        // Size has to hold the struct's byte size before the call, as GetLastInputInfo expects.
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // Both counters are millisecond ticks that wrap past uint.MaxValue. Unchecked uint
        // subtraction still gives the gap across a wrap: a current tick of 5 less a last input of
        // 0xFFFFFFFB is 10 ms.
        return GetLastInputInfo(ref info) ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time)) : null;
    }

    /// <summary>Registers a shortcut from any app with the window under an id; false when Windows refuses it (another app has it).</summary>
    public static bool RegisterShortcut(IntPtr window, int id, NativeShortcut shortcut)
    {
        // MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8; MOD_NOREPEAT 0x4000 so a held key fires once.
        var modifiers = 0x4000u
            | (shortcut.Modifiers.HasFlag(KeyModifiers.Alt) ? 1u : 0)
            | (shortcut.Modifiers.HasFlag(KeyModifiers.Control) ? 2u : 0)
            | (shortcut.Modifiers.HasFlag(KeyModifiers.Shift) ? 4u : 0)
            | (shortcut.Modifiers.HasFlag(KeyModifiers.Meta) ? 8u : 0);
        // Windows wants a virtual-key code, not Avalonia's Key value.
        return RegisterHotKey(window, id, modifiers, (uint)KeyInterop.VirtualKeyFromKey(shortcut.Key));
    }

    /// <summary>
    /// Unregistering an id that was never registered just fails, and the result is ignored, so
    /// RegisterShortcuts can clear all three ids every time.
    /// </summary>
    public static void UnregisterShortcut(IntPtr window, int id) => UnregisterHotKey(window, id);

    /// <summary>Sets the current user's Run entry to this program, or removes it.</summary>
    public static void SetLaunchAtLogin(bool on)
    {
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // The path is quoted so a folder name with spaces still runs as one program at sign-in.
        if (on && Environment.ProcessPath is { } path) run.SetValue("Spindle", $"\"{path}\"");
        else run.DeleteValue("Spindle", throwOnMissingValue: false);
    }
}
