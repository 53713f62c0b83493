using System.Net;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Spindle.Activity;
using Spindle.Core;
using Spindle.Platform;

namespace Spindle.Windows.Model;

/// <summary>Uploads this machine's agent sessions to the account, once a while, until it's switched off.</summary>
public sealed class ActivitySync
{
    // Generous, because an agent session can run for hours and the file still gets new lines while it does; checking is just asking
    // the account for its settings, which is nearly nothing.
    internal static readonly TimeSpan UploadInterval = TimeSpan.FromMinutes(5), CheckInterval = TimeSpan.FromMinutes(15);

    private readonly MainWindow owner;
    private readonly AgentActivityService reader;
    private readonly AgentActivityUploader uploader;
    private readonly string deviceFile;

    // What the account allows, fetched rather than kept from sign-in, because the user can change it anywhere and "no" must take effect here.
    private AgentActivitySettingsResponse? account;

    // Whether we saw the account syncing on the last pass, so we notice it being switched off and take the digest with us.
    private bool? wasSyncing;
    private bool working;
    private DateTimeOffset lastUpload = DateTimeOffset.MinValue, lastCheck = DateTimeOffset.MinValue;

    public ActivitySync(MainWindow owner, string dataDirectory, string home)
    {
        this.owner = owner;
        reader = new(home);
        uploader = new(Path.Combine(dataDirectory, "AgentActivityUploads.json"));
        deviceFile = Path.Combine(dataDirectory, "AgentActivityDevice.txt");
    }

    /// <summary>Why the last upload didn't go through, in words the user can act on; null while everything is fine.</summary>
    public string? Problem { get; private set; }

    /// <summary>The account's settings changed, or an upload finished; the window shows it.</summary>
    public event Action? Changed;

    /// <summary>
    /// Falls back to the sign-in profile until a fetch succeeds. Forget clears the fetched value,
    /// so the fallback applies again.
    /// </summary>
    private AgentActivitySettingsResponse? Account => account ?? owner.Me?.AgentActivity;

    /// <summary>Whether the account is taking this machine's sessions.</summary>
    public bool IsSyncing => Account?.Sync ?? false;

    /// <summary>Whether the asks, rather than just how long a session took, are the user's too.</summary>
    public bool IncludesTitles => Account?.Titles ?? false;

    /// <summary>The id made here, kept for the run even where it can't be recorded.</summary>
    private Guid? made;

    /// <summary>Which machine these sessions came from: ours, recorded in the data directory, made once and kept.</summary>
    internal Guid Device()
    {
        try
        {
            // A missing, unreadable or unparsable file falls through to a new id, which then
            // overwrites it.
            if (File.Exists(deviceFile) && Guid.TryParse(File.ReadAllText(deviceFile).Trim(), out var stored))
                return stored;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        // Reused for the rest of the run when the file can't be read or written, so every call in
        // one run returns the same id. A readable stored id always wins.
        var device = made ??= Guid.NewGuid();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(deviceFile)!);
            File.WriteAllText(deviceFile, device.ToString("D"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Without it the next launch makes a new one and the account grows a machine that was already there.
        }

        return device;
    }

    /// <summary>Upload now, because the settings were just changed.</summary>
    public void UploadSoon() => lastUpload = DateTimeOffset.MinValue;

    /// <summary>Forget that it was read back, so the window doesn't show it while the logs are away.</summary>
    public void Clear() => reader.Clear();

    /// <summary>The account is gone: show nothing, and upload nothing until there is one again.</summary>
    public void Forget()
    {
        reader.Clear();
        uploader.Reset();
        account = null;
        // Null, so a new account's first pass can't read as being switched off.
        wasSyncing = null;
        Problem = null;
        // Both at MinValue, so the first tick for the next account is due at once.
        lastUpload = lastCheck = DateTimeOffset.MinValue;
    }

    /// <summary>Called with the loop's clock; uploads when it's due.</summary>
    public async Task TickAsync(DateTimeOffset now)
    {
        // A tick that lands while a pass is still awaiting returns at once, so passes never
        // overlap. Returning for a missing client, user or setting leaves both clocks alone, so
        // the first tick after they return is due.
        if (working || owner.Api is not { } api || owner.Me is not { } me || !owner.AgentLogsEnabled)
            return;

        // While syncing, come back on the upload interval; otherwise only check now and then whether the account was switched on.
        var due = IsSyncing ? now - lastUpload >= UploadInterval : now - lastCheck >= CheckInterval;
        if (!due)
            return;

        working = true;
        try
        {
            // Stamped before asking, so a failed request still waits the full check interval
            // instead of retrying on every tick.
            lastCheck = now;
            await RefreshAccountAsync(api);
            // Sessions go up only when the account syncs and has a start point. Without
            // SyncedSince nothing is sent.
            if (Account is { Sync: true } settings && settings.SyncedSince is { } since)
                await UploadAsync(api, me.Id, since, settings.Titles, now);
        }
        finally
        {
            working = false;
        }
    }

    /// <summary>Ask the account what it allows now, so that switching it off here stops every machine and not only this one.</summary>
    private async Task RefreshAccountAsync(SpindleApiClient api)
    {
        try
        {
            account = await api.GetAgentActivitySettingsAsync(CancellationToken.None);
        }
        catch (Exception)
        {
            // Asking failed (offline, or an old server): keep what we knew; the next pass asks again.
        }

        // Switched off somewhere else: the user asked for every trace of their activity to go, ours included.
        if (wasSyncing == true && !IsSyncing)
        {
            // Only a true-to-false change resets. Null (the first pass after start or Forget)
            // never counts, so starting with sync off removes nothing.
            uploader.Reset();
            Changed?.Invoke();
        }

        // Recorded after the comparison, so the next pass compares against this one.
        wasSyncing = IsSyncing;
    }

    private async Task UploadAsync(SpindleApiClient api, Guid accountId, DateTimeOffset since, bool titles, DateTimeOffset now)
    {
        var device = Device();
        var sources = owner.AgentSources;

        // One upload at a time, and abandoned without touching the recorded place when the account or what it syncs changed under it:
        // the server also drops the asks then, which would make the place we remember wrong.
        void Guard()
        {
            // Compared with the snapshot taken when this pass began. SetEquals ignores order, so
            // only a real change of sources cancels.
            if (owner.Me?.Id != accountId || !owner.AgentLogsEnabled || !owner.AgentSources.SetEquals(sources)
                || Account is not { Sync: true } settings || settings.SyncedSince != since || settings.Titles != titles)
                throw new OperationCanceledException();
        }

        reader.Sources = sources;
        // Set before the upload, so a failure also waits UploadInterval. Only a cancellation
        // clears it for an immediate retry.
        lastUpload = now;
        try
        {
            var result = await uploader.UploadAsync(
                since, titles, now,
                async (from, changed, ct) => { var sessions = await Task.Run(() => reader.ReadSessionsAsync(from, changed, ct), ct); Guard(); return sessions; },
                async (batch, ct) =>
                {
                    Guard();
                    try
                    {
                        await api.UploadAgentSessionsAsync(device, [.. batch], ct);
                    }
                    catch (ApiException exception) when (exception.StatusCode == HttpStatusCode.BadRequest)
                    {
                        // Only a 400 becomes AgentActivityUploadRejected. Every other failure is
                        // thrown as it came.
                        throw new AgentActivityUploadRejected("The server refused the sessions.");
                    }
                },
                sources: sources);

            // A pass that goes through clears a Problem left by an earlier one.
            Problem = result.Rejected > 0 ? "Some sessions couldn't be uploaded: the server refused them." : null;
        }
        catch (OperationCanceledException)
        {
            // It changed or was switched off under us; the next pass knows, and the recorded place must do too.
            lastUpload = DateTimeOffset.MinValue;
            // Skips Changed. Nothing was finished here for the window to show.
            return;
        }
        catch (ApiException exception) when (exception.StatusCode == HttpStatusCode.Conflict)
        {
            // The account's settings changed between asking and uploading: ask again, and the next pass uploads what was left behind.
            await RefreshAccountAsync(api);
        }
        catch (Exception exception)
        {
            // Shows the exception's own message, or a fallback when it is blank.
            Problem = string.IsNullOrWhiteSpace(exception.Message) ? "The activity couldn't be uploaded." : exception.Message;
        }

        Changed?.Invoke();
    }

    /// <summary>Whether the account's settings are being changed from here right now.</summary>
    public bool IsChanging { get; private set; }

    /// <summary>Turn the account's agent activity on or off, with or without the asks.</summary>
    /// <remarks>
    /// <paramref name="sync"/>: Whether this machine's sessions should be uploaded at all.<br/>
    /// <paramref name="titles"/>: Whether the asks should go up too; sent as off when <paramref name="sync"/> is off, since asks without sessions are not expressible.
    /// </remarks>
    public async Task ChangeAsync(bool sync, bool titles)
    {
        // Checked before IsChanging, so being signed out is always an error, even while a change
        // is in flight.
        var api = owner.Api ?? throw new InvalidOperationException("Sign in first.");
        if (IsChanging)
            return; // A second click while the request is in flight would race the first one's answer.

        IsChanging = true;
        Changed?.Invoke();
        try
        {
            account = await api.UpdateAgentActivitySettingsAsync(new()
            {
                Sync = sync,
                Titles = sync && titles,
            }, CancellationToken.None);

            // Switched off here: the other machines take their uploads away the same way, and this one would only find out 15 minutes late and still taking them.
            wasSyncing = account.Sync;
            // Reached only after the server has answered. A thrown update skips the reset and
            // leaves the state as it was.
            if (!sync)
                uploader.Reset();

            Problem = null;
            // Makes the next tick due at once when the account now syncs. When it doesn't, the
            // check interval still applies.
            UploadSoon();
        }
        finally
        {
            // In finally, so a failed request can't leave IsChanging stuck true and block every
            // later change.
            IsChanging = false;
            Changed?.Invoke();
        }
    }
}

/// <summary>Which agent applications' logs are read here.</summary>
public static class AgentSources
{
    public static bool Reads(this DesktopPreferences preferences, AgentSource source) => source switch
    {
        AgentSource.Claude => preferences.ReadClaudeLogs,
        AgentSource.Codex => preferences.ReadCodexLogs,
        AgentSource.Copilot => preferences.ReadCopilotLogs,
        _ => false,
    };

    public static DesktopPreferences Reading(this DesktopPreferences preferences, AgentSource source, bool on) => source switch
    {
        AgentSource.Claude => preferences with { ReadClaudeLogs = on },
        AgentSource.Codex => preferences with { ReadCodexLogs = on },
        AgentSource.Copilot => preferences with { ReadCopilotLogs = on },
        _ => preferences,
    };
}
