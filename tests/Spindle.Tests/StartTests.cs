/*
 * Covers the way into the app: signing in through the sign-in view, external sign-in through a
 * browser flow, the server field's provider lookup, and a server that fails at start. Desk opens a
 * window against a test server. The tests fill named fields, raise clicks and focus events, and
 * wait on visible results, restarting the window to check what was kept. ShellTests then walks the
 * signed-in shell through every section.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Spindle.Core;
using Spindle.Windows.Views;
using Avalonia.VisualTree;

namespace Spindle.Tests;

public sealed class StartTests
{
    [AvaloniaFact]
    public async Task SignInThroughTheSignInViewShowsTheTimerAndTheSessionIsKept()
    {
        await using var desk = await Desk.OpenAsync();
        // The account is registered through a separate client with its own session file, so the
        // window itself stays signed out.
        var api = new Spindle.Core.SpindleApiClient(new HttpClient { BaseAddress = new Uri(desk.Url) }, new Spindle.Windows.SessionStore(Path.GetTempFileName()));
        await api.RegisterAsync(new() { Email = "ann@example.com", Password = "secret123", FullName = "Ann", TimeZone = "UTC", AcceptTerms = true });

        desk.Find<TextBox>("EmailField")!.Text = "ann@example.com";
        desk.Find<TextBox>("PasswordField")!.Text = "wrong password";
        desk.Find<Button>("SignIn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // A wrong password shows the message and leaves the window without a user.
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
        // After signing out, the restart shows the sign-in view again, so no session was left to
        // restore.
        Assert.NotNull(desk.Find<TextBox>("EmailField"));
    }

    [AvaloniaFact]
    public async Task ContinueWithGoogleSignsInThroughTheBrowserAndACodeWorksOnce()
    {
        await using var desk = await Desk.OpenAsync();
        await Desk.Until(() => desk.Find<Button>("SignInWithgoogle") is not null);
        desk.Find<Button>("SignInWithgoogle")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // No browser opens here, so the view names the start address and the test takes the browser's part.
        await Desk.Until(() => desk.Find<TextBlock>("SignInMessage")!.Text!.Contains("http"));
        // The start address is the first run of non-space text beginning with http in the message.
        var start = Regex.Match(desk.Find<TextBlock>("SignInMessage")!.Text!, @"http\S+").Value;
        // Redirects are not followed, so each Location header can be read. The first one points
        // back to the app's callback.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // The appended email names the account for the provider step.
        var back = (await browser.GetAsync(start + "&email=bea@example.com")).Headers.Location!;
        var answered = browser.GetStringAsync(back);
        // Fetching that callback hands the result back to the window. Both the window's sign-in
        // and the browser's request must finish.
        await Desk.Until(() => desk.Window.Me is not null && answered.IsCompleted);
        // An account created by external sign-in has no password.
        Assert.Equal(("bea@example.com", false), (desk.Window.Me!.Email, desk.Window.Me.HasPassword));

        // Signing in again the same way opens the same account; the code it used is refused a second time.
        var verifier = "a-verifier-of-the-tests-own-that-is-long-enough-to-count";
        // The challenge is the unpadded base64url SHA-256 of the verifier, the PKCE S256 form.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The redirect address points at a port that nothing listens on. Only the code in the
        // returned Location query is used.
        var again = (await browser.GetAsync($"{desk.Url}/api/auth/external/google?code_challenge={challenge}&redirect_uri=http://127.0.0.1:9/&email=bea@example.com")).Headers.Location!;
        var exchange = new ExternalExchangeRequest { Code = HttpUtility.ParseQueryString(again.Query)["code"]!, CodeVerifier = verifier, DeviceName = "Tests" };
        var api = new SpindleApiClient(new HttpClient { BaseAddress = new Uri(desk.Url) }, new Spindle.Windows.SessionStore(Path.GetTempFileName()));
        // The exchange returns false here, and the session it opens belongs to the same user as
        // the window.
        Assert.False(await api.ExchangeExternalSignInAsync(exchange));
        Assert.Equal(desk.Window.Me.Id, (await api.GetMeAsync()).Id);
        // Exchanging the same code a second time throws an ApiException.
        await Assert.ThrowsAsync<ApiException>(() => api.ExchangeExternalSignInAsync(exchange));
    }

    [AvaloniaFact]
    public async Task TheServerFieldOffersEachProviderOnceAndPassesOverAnAddressWithoutItsScheme()
    {
        await using var desk = await Desk.OpenAsync();
        var server = desk.Find<TextBox>("ServerField")!;
        int Offered() => desk.Window.GetVisualDescendants().OfType<Button>().Count(b => b.Name == "SignInWithgoogle");
        // Two lookups under way at once, as showing the view and leaving the field can make.
        server.RaiseEvent(new FocusChangedEventArgs(InputElement.LostFocusEvent));
        server.RaiseEvent(new FocusChangedEventArgs(InputElement.LostFocusEvent));
        await Desk.Until(() => Offered() > 0);
        // The delay and running the dispatcher's queued jobs let a second lookup finish, so a
        // duplicate button would be counted.
        await Task.Delay(500);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, Offered());

        // Host and port alone: no server is asked, and the sign-in view stays.
        server.Text = new Uri(desk.Url).Authority.Replace("127.0.0.1", "localhost");
        server.RaiseEvent(new FocusChangedEventArgs(InputElement.LostFocusEvent));
        await Task.Delay(500);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(0, Offered());
    }

    [AvaloniaFact]
    public async Task AServerAnsweringWithAnErrorAtTheStartIsToldInTheSignInView()
    {
        var folder = Directory.CreateTempSubdirectory("spindle-start").FullName;
        await using var down = WebApplication.Create(["--urls=http://127.0.0.1:0"]);
        // A bare application answers every request with 503 and a JSON body whose title the view
        // is expected to show.
        down.Run(context =>
        {
            context.Response.StatusCode = 503;
            return context.Response.WriteAsJsonAsync(new { title = "Down for maintenance" });
        });
        await down.StartAsync();
        // The preferences point the app at that server, and the credentials hold a refresh token.
        // So the window meets the error while trying to resume a session at start.
        File.WriteAllText(Path.Combine(folder, "preferences.json"), $$"""{ "ServerUrl": "{{down.Urls.First()}}" }""");
        File.WriteAllText(Path.Combine(folder, "credentials.json"), """{ "RefreshToken": "kept" }""");

        var window = new Spindle.Windows.MainWindow(folder, folder);
        window.Show();
        TextBlock? Message() => window.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Name == "SignInMessage");
        await Desk.Until(() => Message() is { IsVisible: true });
        // The error title is shown, and no user is set.
        Assert.Equal(("Down for maintenance", null), (Message()!.Text, window.Me));
        window.Close();
        Directory.Delete(folder, true);
    }
}

public sealed class ShellTests
{
    [AvaloniaFact]
    public async Task EveryPageOpensFromTheShell()
    {
        await using var desk = await Desk.SignedInAsync();
        // Walks every Section value in the enum, so a section added there is covered too.
        var shell = desk.Window.GetVisualDescendants().OfType<Spindle.Windows.Views.Shell.ShellView>().Single();
        foreach (var section in Enum.GetValues<Spindle.Windows.Views.Shell.Section>())
        {
            await shell.NavigateAsync(section);
            Assert.Equal(section, shell.Section);
            // Opening a page must not leave any notice showing.
            Assert.Null(desk.Window.Notices.Current);
        }
    }
}
