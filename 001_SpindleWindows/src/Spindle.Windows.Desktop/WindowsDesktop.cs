using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Spindle.Windows.Desktop;

/// <summary>What only Windows tells: how long since the last keyboard or mouse input.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsDesktop
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    /// <summary>The time since the last input, or null when Windows doesn't say.</summary>
    public static TimeSpan? GetIdleDuration()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        return GetLastInputInfo(ref info) ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time)) : null;
    }
}
