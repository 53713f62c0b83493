using Avalonia;
using Avalonia.Headless;
using Spindle.Windows;

[assembly: AvaloniaTestApplication(typeof(Spindle.Tests.HeadlessApp))]

namespace Spindle.Tests;

/// <summary>The program's own App, on Avalonia's headless platform, for the tests that open its windows.</summary>
public static class HeadlessApp
{
    /// <summary>
    /// The headless platform opens the program's windows without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
