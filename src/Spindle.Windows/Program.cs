using Avalonia;
using Velopack;

namespace Spindle.Windows;

public static class Program
{
    /// <summary>
    /// Main runs in a single-threaded apartment, as Windows UI COM calls expect.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack's install and update hooks run before anything else, as AppUpdates needs them.
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
