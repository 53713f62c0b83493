using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.AspNetCore.Builder;
using Spindle.Core;
using Spindle.Windows;

namespace Spindle.Tests;

/// <summary>
/// The program as a user runs it: a stand-in server started here, and Spindle's own MainWindow over a
/// scratch data folder, shown headless. <see cref="SignInAsync"/> registers and signs in, as the sign-in
/// view does.
/// </summary>
public sealed class Desk : IAsyncDisposable
{
    /// <summary>
    /// The server and the folder are created in OpenAsync before the window exists, so Window
    /// starts null and is set only by RestartAsync.
    /// </summary>
    private Desk(WebApplication server, string folder)
    {
        Server = server;
        Folder = folder;
    }

    public WebApplication Server { get; private set; }
    public string Folder { get; }
    public string Url => Server.Urls.First();
    /// <summary>The user's home the program reads agents' logs under.</summary>
    public string Home => Path.Combine(Folder, "home");
    public MainWindow Window { get; private set; } = null!;

    /// <summary>A fresh server, and the program's window opened on it, still signed out.</summary>
    public static async Task<Desk> OpenAsync(params string[] serverArgs)
    {
        var folder = Directory.CreateTempSubdirectory("spindle-desk").FullName;
        // Port 0 lets each desk bind any free port, so tests can run side by side. Url reads the
        // bound address back afterwards.
        var server = await SpindleServer.Server.StartAsync(["--urls=http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning",
            $"--DataFile={Path.Combine(folder, "server.json")}", .. serverArgs]);
        var desk = new Desk(server, folder);
        // Written after the server starts, because it needs the bound Url, and before the first
        // window opens, so the first start finds this server with Copilot logs off.
        File.WriteAllText(Path.Combine(desk.Folder, "preferences.json"), $$"""{ "ServerUrl": "{{desk.Url}}", "ReadCopilotLogs": false }""");
        await desk.RestartAsync();
        return desk;
    }

    /// <summary>A fresh server, and the program signed in to a new account on it.</summary>
    public static async Task<Desk> SignedInAsync(string name = "Ann Example", string email = "ann@example.com")
    {
        var desk = await OpenAsync();
        await desk.SignInAsync(name, email);
        return desk;
    }

    /// <summary>Closes the window and opens the program again over the same data folder, as a new start does.</summary>
    public async Task RestartAsync()
    {
        Window?.Close();
        Window = new MainWindow(Folder, Home);
        Window.Show();
        // Either outcome counts as loaded: a kept session signs in on its own, and a fresh folder
        // shows the sign-in form.
        await Until(() => Window.Me is not null || Find<TextBox>("EmailField") is not null);
    }

    /// <summary>Stops the server, runs what happens while it is away, and starts it again on the same port with what it kept.</summary>
    public async Task ServerAwayAsync(Func<Task> meanwhile)
    {
        // Read before disposing, because Url asks the server being stopped. The same port keeps
        // the saved ServerUrl valid, and the same data file brings back what the server held.
        var url = Url;
        await Server.DisposeAsync();
        await meanwhile();
        Server = await SpindleServer.Server.StartAsync([$"--urls={url}", "--Logging:LogLevel:Default=Warning", $"--DataFile={Path.Combine(Folder, "server.json")}"]);
    }

    public async Task SignInAsync(string name = "Ann Example", string email = "ann@example.com")
    {
        await Window.SignInAsync(Url, api => api.RegisterAsync(new RegisterRequest
        {
            Email = email, Password = "secret123", FullName = name, TimeZone = "UTC", DeviceName = "Tests", AcceptTerms = true,
        }));
        await Until(() => Window.Me is not null);
    }

    /// <summary>Runs the dispatcher until the condition holds, or fails after a few seconds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        // Only the 20 ms delays are counted, so with the default 10 seconds it gives up after
        // about 500 rounds. Time spent in the condition or in RunJobs makes the real wait longer.
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > seconds * 1000) throw new TimeoutException("The program never got there.");
            // Drains the queued UI work so bindings and continuations posted to the dispatcher run
            // between checks.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>The control of a type and name anywhere in the window, dialogs included.</summary>
    public T? Find<T>(string name) where T : Control =>
        Window.GetVisualDescendants().OfType<T>().FirstOrDefault(c => c.Name == name);

    public async ValueTask DisposeAsync()
    {
        // A folder that is still in use is left behind rather than failing the test.
        Window?.Close();
        await Server.DisposeAsync();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
