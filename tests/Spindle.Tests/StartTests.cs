using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Spindle.Windows.Views;
using Avalonia.VisualTree;

namespace Spindle.Tests;

public sealed class StartTests
{
    [AvaloniaFact]
    public async Task SignInThroughTheSignInViewShowsTheTimerAndTheSessionIsKept()
    {
        await using var desk = await Desk.OpenAsync();
        var api = new Spindle.Core.SpindleApiClient(new HttpClient { BaseAddress = new Uri(desk.Url) }, new Spindle.Windows.SessionStore(Path.GetTempFileName()));
        await api.RegisterAsync(new() { Email = "ann@example.com", Password = "secret123", FullName = "Ann", TimeZone = "UTC", AcceptTerms = true });

        desk.Find<TextBox>("EmailField")!.Text = "ann@example.com";
        desk.Find<TextBox>("PasswordField")!.Text = "wrong password";
        desk.Find<Button>("SignIn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Desk.Until(() => desk.Find<TextBlock>("SignInMessage") is { IsVisible: true });
        Assert.Null(desk.Window.Me);

        desk.Find<TextBox>("PasswordField")!.Text = "secret123";
        desk.Find<Button>("SignIn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Desk.Until(() => desk.Window.GetVisualDescendants().OfType<TimerView>().Any());

        // The next start goes straight in; signing out returns to the sign-in view for good.
        await desk.RestartAsync();
        await Desk.Until(() => desk.Window.GetVisualDescendants().OfType<TimerView>().Any());
        await desk.Window.SignOutAsync();
        await desk.RestartAsync();
        Assert.NotNull(desk.Find<TextBox>("EmailField"));
    }
}

public sealed class ShellTests
{
    [AvaloniaFact]
    public async Task EveryPageOpensFromTheShell()
    {
        await using var desk = await Desk.SignedInAsync();
        var shell = desk.Window.GetVisualDescendants().OfType<Spindle.Windows.Views.Shell.ShellView>().Single();
        foreach (var section in Enum.GetValues<Spindle.Windows.Views.Shell.Section>())
        {
            await shell.NavigateAsync(section);
            Assert.Equal(section, shell.Section);
            Assert.Null(desk.Window.Notices.Current);
        }
    }
}
