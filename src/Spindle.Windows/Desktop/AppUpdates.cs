using System.Reflection;
using Avalonia.Threading;
using Velopack;

namespace Spindle.Windows.Desktop;

/// <summary>
/// Updates the app from its release feed (the README's "Releases and updates") without ever pulling the window
/// out from under someone: an update is downloaded in the background, then taken the next time
/// the app is quitted.
/// </summary>
public sealed class AppUpdates
{
    /// <summary>
    /// The first check comes 30 seconds after Start. The first tick then switches the timer to
    /// every six hours.
    /// </summary>
    private static readonly TimeSpan FirstLook = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);

    /// <summary>
    /// A feed URL stamped into the assembly metadata under SpindleUpdatesUrl wins over the built-in
    /// default.
    /// </summary>
    public static string Feed { get; } =
        typeof(AppUpdates).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "SpindleUpdatesUrl")?.Value
        ?? "https://updates.example/downloads/spindle-windows";

    /// <summary>
    /// The version as the build stamped it, or "development build" for one nothing stamped.
    /// </summary>
    public static string Version { get; } =
        (Assembly.GetEntryAssembly()
            ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? "development build").Split('+')[0];

    private readonly UpdateManager? manager;
    /// <summary>Taken rather than asked of the manager, so the menu says "restart" at once.</summary>
    private VelopackAsset? pending;
    private readonly DispatcherTimer timer = new() { Interval = FirstLook };
    private bool restartAfterQuit;

    public AppUpdates()
    {
        // Off Windows the manager stays null and the timer is neither wired nor started, so
        // IsInstalled is false and nothing here touches updates.
        if (!OperatingSystem.IsWindows())
            return;

        // A manager that fails to build leaves manager null, the same as a build that isn't
        // installed.
        try
        {
            var m = new UpdateManager(Feed);

            // A build run straight from the build output has nowhere to be updated from; only
            // the installed app has that.
            if (m.IsInstalled)
                manager = m;
        }
        catch (Exception)
        {
        }

        timer.Tick += async (_, _) =>
        {
            timer.Interval = Every;
            await CheckAsync();
        };
    }

    public bool IsInstalled => manager is not null;

    public bool IsChecking { get; private set; }

    /// <summary>The version downloaded and waiting on the next quit, or null.</summary>
    public string? Ready => pending?.Version.ToString() ?? manager?.UpdatePendingRestart?.Version.ToString();

    /// <summary>What went wrong the last time, or null when nothing has.</summary>
    public string? LastError { get; private set; }

    public DateTimeOffset? LastChecked { get; private set; }

    /// <summary>What changed, so the menu redraws.</summary>
    public event Action? Changed;

    public void Start()
    {
        if (manager is not null)
            timer.Start();
    }

    public async Task CheckAsync()
    {
        // A check requested while one is running is dropped, not queued.
        if (manager is null || IsChecking)
            return;

        IsChecking = true;
        LastError = null;
        Changed?.Invoke();

        try
        {
            var update = await manager.CheckForUpdatesAsync();
            if (update is not null)
            {
                await manager.DownloadUpdatesAsync(update);
                // pending is set only once the download has finished, so Ready never names a
                // version still downloading.
                pending = update.TargetFullRelease;
            }

            LastChecked = DateTimeOffset.Now;
        }
        catch (Exception e)
        {
            LastError = e.Message;
        }
        finally
        {
            IsChecking = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// "Restart to update" in Settings: quits and comes straight back up on the new version.
    /// </summary>
    public void RestartAfterQuit() => restartAfterQuit = true;

    public void OnExit()
    {
        // The timer is stopped first so no new check starts while the app is going.
        timer.Stop();

        // This run's download is preferred, else one an earlier run left waiting. restartAfterQuit
        // decides whether the new version is started after it is applied. A failure is swallowed
        // so quitting still completes.
        if (manager is not null && (pending ?? manager.UpdatePendingRestart) is { } waiting)
        {
            // Waits for the app to be gone before replacing what is on disk.
            try { manager.WaitExitThenApplyUpdates(waiting, silent: true, restart: restartAfterQuit); }
            catch (Exception)
            {
            }
        }
    }
}
