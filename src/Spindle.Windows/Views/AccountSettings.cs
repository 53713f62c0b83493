/*
 * Builds the Account settings page as an Avalonia UserControl from the owner window's current user
 * and API client. The constructor reads the user once and assembles sections for profile, date and
 * time preferences, password, signed-in devices and links to the web account. Each Save button
 * reads the controls' current values, sends one request, reloads the account on the owner and
 * posts a success notice; invalid input throws InvalidOperationException before any request is
 * sent. Time zones are turned into IANA names by Iana before they are listed or saved. The device
 * list lives in the shared sessions panel, which LoadSessionsAsync rebuilds each time the control
 * is attached to the visual tree and after each sign-out.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives; // SelectingItemsControl.SelectedIndex is declared here
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>
/// Settings → Account: profile and time zone, date and time formats, password,
/// the devices you're signed in on, and links to passkeys and export/delete on the web.
/// </summary>
public sealed class AccountSettings : UserControl
{
    /// <summary>
    /// Kept so LoadSessionsAsync and the sign-out buttons can still reach Api and Notify after
    /// construction.
    /// </summary>
    private readonly MainWindow owner;
    /// <summary>
    /// The one panel the device list is drawn into; it is placed in the layout once and only its
    /// children are replaced on each load.
    /// </summary>
    private readonly StackPanel sessions = new() { Spacing = 4 };

    public AccountSettings(MainWindow owner)
    {
        this.owner = owner;
        var me = owner.Me;
        var api = owner.Api;

        var name = new TextBox { Text = me.FullName, Width = 280, Name = "ProfileName" };

        // Every zone this PC knows, by IANA name, plus the one the server has, plus
        // this PC's own zone at the end if it isn't in the list yet.
        string[] zones = [.. System.TimeZoneInfo.GetSystemTimeZones()
            .Select(z => Iana(z.Id))
            .Append(me.TimeZone)
            .Distinct()
            .OrderBy(z => z)];
        // This PC's zone is appended after sorting, so it can be the one entry out of order; for
        // example, a name sorting before "Africa/..." would still sit last.
        string local = Iana(System.TimeZoneInfo.Local.Id);
        if (!zones.Contains(local)) zones = [.. zones, local];

        // The display list only swaps underscores for spaces and keeps the same order as zones, so
        // a SelectedIndex maps straight back to the real name on save.
        var zone = new ComboBox
        {
            ItemsSource = zones.Select(z => z.Replace('_', ' ')).ToArray(),
            SelectedIndex = System.Array.IndexOf(zones, me.TimeZone),
            Width = 280,
        };
        // Only moves the selection; nothing is stored until Save is pressed.
        var useLocal = Ui.Button($"Use this PC's time zone ({local.Replace('_', ' ')})",
            () => { zone.SelectedIndex = System.Array.IndexOf(zones, local); }, "link");
        // Hidden when the PC's zone and the saved zone follow the same rules, so two different
        // names for one zone do not prompt a change.
        useLocal.IsVisible = !SameRules(local, me.TimeZone);

        var save = Ui.Button("Save", async () =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) throw new System.InvalidOperationException("Enter your name.");
            // Math.Max turns an index of -1, meaning nothing selected, into 0, the first zone in
            // the list.
            await api.UpdateProfileAsync(new ProfileRequest
            {
                FullName = name.Text.Trim(),
                TimeZone = zones[System.Math.Max(0, zone.SelectedIndex)],
            });
            // Reloads the account on the owner so the rest of the app picks up the saved name and
            // zone.
            await owner.ReloadAccountAsync();
            owner.Notify("Profile saved", Shell.NoticeKind.Success);
        }, owner.Notify, "primary");

        var preferences = me.Preferences;
        // Save sends week.SelectedIndex as WeekStart, which is right only because each value
        // equals its position, 0 Sunday through 6 Saturday. Reordering the list would change what
        // is stored. The change callbacks here and below do nothing; values are read when Save is
        // pressed.
        var week = SettingsView.Choice<int>([
            (0,"Sunday"),(1,"Monday"),(2,"Tuesday"),(3,"Wednesday"),
            (4,"Thursday"),(5,"Friday"),(6,"Saturday"),
        ], preferences.WeekStart, _ => { }, 160);

        // A day above 12 keeps day and month apart in the labels: "dd.MM.yyyy" shows 28.09.2026
        // and "yyyy-MM-dd" shows 2026-09-28.
        var sample = new System.DateTime(2026, 9, 28);
        // Save maps date.SelectedIndex back into this array, so its order must match the choice
        // list built from it.
        string[] dateFormats = ["d MMM yyyy", "dd.MM.yyyy", "dd/MM/yyyy", "MM/dd/yyyy", "yyyy-MM-dd"];
        var date = SettingsView.Choice<string>(dateFormats.Select(f =>
            (f, sample.ToString(f, BritishEnglish.Culture))).ToArray(), preferences.DateFormat, _ => { }, 160);

        // Any stored value other than "12h", null included, is shown as 24-hour.
        var clock = SettingsView.Choice<string>([("24h", "24-hour (13:30)"), ("12h", "12-hour (1:30 PM)")],
            preferences.TimeFormat is "12h" ? "12h" : "24h", _ => { }, 160);

        // A null or empty stored format is shown as "hms".
        var durations = SettingsView.Choice<string>([("hms", "1:30:00"), ("hm", "1:30"), ("decimal", "1.50 h")],
            string.IsNullOrEmpty(preferences.DurationFormat) ? "hms" : preferences.DurationFormat, _ => { }, 160);

        var savePreferences = Ui.Button("Save", async () =>
        {
            // Fetches the current preferences because the request carries the Pomodoro fields too.
            // They are not on this page, so the server's current values are copied unchanged.
            var settings = (await api.GetMeAsync()).Preferences;
            // Same order as the clock and duration choices above, so each SelectedIndex picks the
            // matching value.
            string[] clockValues = ["24h", "12h"];
            string[] durationValues = ["hms", "hm", "decimal"];
            await api.UpdatePreferencesAsync(new PreferencesRequest
            {
                WeekStart = week.SelectedIndex,
                DateFormat = dateFormats[System.Math.Max(0, date.SelectedIndex)],
                TimeFormat = clockValues[System.Math.Max(0, clock.SelectedIndex)],
                DurationFormat = durationValues[System.Math.Max(0, durations.SelectedIndex)],
                PomodoroEnabled = settings.PomodoroEnabled,
                PomodoroMinutes = settings.PomodoroMinutes,
                PomodoroBreakMinutes = settings.PomodoroBreakMinutes,
                PomodoroAutoStop = settings.PomodoroAutoStop,
            });
            await owner.ReloadAccountAsync();
            owner.Notify("Preferences saved", Shell.NoticeKind.Success);
        }, owner.Notify, "primary");

        // Password.
        var current = new TextBox { PasswordChar = '●', Width = 240 };
        var next = new TextBox { PasswordChar = '●', Width = 240 };
        var repeat = new TextBox { PasswordChar = '●', Width = 240 };
        var change = Ui.Button("Change password", async () =>
        {
            // A null Text counts as length 0. The length check runs before the match check, so a
            // short password is reported first.
            if ((next.Text?.Length ?? 0) < 8) throw new System.InvalidOperationException("Use at least 8 characters.");
            if (next.Text != repeat.Text) throw new System.InvalidOperationException("The new passwords don't match.");
            // A null current password is sent as an empty string.
            await api.ChangePasswordAsync(new ChangePasswordRequest { CurrentPassword = current.Text ?? "", NewPassword = next.Text });
            // All three boxes are cleared only after the call succeeds; if it throws, they keep
            // what was typed.
            current.Text = next.Text = repeat.Text = "";
            owner.Notify("Password changed. Your other devices are signed out.", Shell.NoticeKind.Success);
        }, owner.Notify, "primary");

        // No password (signed in with Google or Apple): nothing to change. Offer to
        // add one: a reset mail lets them choose it.
        Control password = me.HasPassword == false
            ? SettingsView.Section("Password",
                SettingsView.Card("IconShield", "No password yet",
                    "You sign in with Google or Apple, so your account has no password. " +
                    "Add one to also sign in with your email address.",
                    Ui.Named(Ui.Button("Email me a link to set a password", async () =>
                    {
                        // Sends a reset mail to the account's email; the password is chosen
                        // through that link, not on this page.
                        await api.ForgotPasswordAsync(me.Email);
                        owner.Notify($"We sent a link to {me.Email}. Open it to choose your password.",
                            Shell.NoticeKind.Success);
                    }, owner.Notify), "SetPasswordLink")))
            : SettingsView.Section("Password",
                SettingsView.Card("IconShield", "Current password", null, current),
                SettingsView.Card(null, "New password", "At least 8 characters; a few words make a strong one.", next),
                SettingsView.Card(null, "Repeat the new password", null, repeat),
                SettingsView.Footer("Changing it signs you out on every other device."),
                Right(change));

        // The time zone card gets the useLocal button only if it was made visible above; this is
        // decided once, when the page is built.
        Content = Ui.Stack(0,
            SettingsView.Section("Profile",
                SettingsView.Card("IconPersonCircle", "Email", null, Ui.Text(me.Email + (me.EmailConfirmed ? "" : " · not confirmed"), "secondary")),
                SettingsView.Card(null, "Full name", "Your name is how teammates see you.", name),
                SettingsView.Card(null, "Time zone", "Days and times are counted in your time zone.", zone,
                    useLocal.IsVisible ? useLocal : null),
                Right(save)),
            SettingsView.Section("Dates and times",
                SettingsView.Card("IconCalendarLtr", "First day of the week", null, week),
                SettingsView.Card(null, "Date format", null, date),
                SettingsView.Card(null, "Time format", null, clock),
                SettingsView.Card(null, "Duration format", null, durations),
                SettingsView.Footer("How dates, times and durations are shown to you, on every device."),
                Right(savePreferences)),
            password,
            SettingsView.Section("Where you're signed in",
                sessions,
                SettingsView.Footer("Sign out of a device you no longer use or don't recognize.")),
            SettingsView.Section("Passkeys and your data",
                SettingsView.Card("IconOpen", "Passkeys", "Add or remove passkeys in your account on the web.",
                    Ui.Button("Open on the web", () => owner.OpenWeb("account"))),
                SettingsView.Card("IconArrowDownload", "Export or delete your account", "A copy of your profile and every time entry, or deleting the account, on the web.",
                    Ui.Button("Open on the web", () => owner.OpenWeb("account")))));

        // Load the devices whenever the page is shown.
        AttachedToVisualTree += async (_, _) => await LoadSessionsAsync();
    }

    /// <summary>Right-align one button, with a gap above it.</summary>
    private static Control Right(Button button)
    {
        // Changes the button passed in and returns that same instance.
        button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        button.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        return button;
    }

    /// <summary>Where you're signed in: every session, so one you don't recognise can be signed out.</summary>
    private async System.Threading.Tasks.Task LoadSessionsAsync()
    {
        // If the list can't be loaded, say so in place instead of failing the whole page.
        try
        {
            // The old list stays on screen while this request is in flight, because the panel is
            // cleared only after it returns.
            var loaded = await owner.Api.GetAsync<DeviceSession[]>("/api/me/sessions");
            sessions.Children.Clear();
            // The current device comes first, then the others from most to least recently active.
            foreach (var session in loaded.OrderByDescending(s => s.IsCurrent)
                                          .ThenByDescending(s => s.LastActiveAt))
            {
                // The current device gets no sign-out button, so it can only be signed out
                // elsewhere.
                Control? signOut = session.IsCurrent ? null : Ui.Button("Sign out", async () =>
                {
                    // Reloads after the delete so the signed-out device disappears.
                    await owner.Api.DeleteAsync($"/api/me/sessions/{session.Id}");
                    await LoadSessionsAsync();
                }, owner.Notify);

                sessions.Children.Add(SettingsView.Card("IconDesktop",
                    session.DeviceName ?? "Unknown device",
                    session.IsCurrent ? "This PC" : "Last active " + Relative(session.LastActiveAt),
                    signOut));
            }

            // Shown only when more than one session exists, meaning there is at least one other
            // device to sign out.
            if (loaded.Length > 1)
            {
                sessions.Children.Add(Right(Ui.Button("Sign out everywhere else", async () =>
                {
                    await owner.Api.PostAsync("/api/me/sessions/revoke-others", null);
                    owner.Notify("Signed out everywhere else", Shell.NoticeKind.Success);
                    await LoadSessionsAsync();
                }, owner.Notify)));
            }
        }
        catch (System.Exception)
        {
            // Any failure, including one thrown while building the cards, replaces the list with a
            // single message.
            sessions.Children.Clear();
            sessions.Children.Add(SettingsView.Footer("Couldn't load your devices."));
        }
    }

    /// <summary>How long ago, in words.</summary>
    internal static string Relative(System.DateTimeOffset when)
    {
        // Worked cases: 150 minutes ago gives TotalHours 2.5, so "2 hours ago"; 36 hours gives
        // "yesterday"; 50 hours gives "2 days ago". A time in the future gives a negative span,
        // which returns "just now".
        var since = System.DateTimeOffset.UtcNow - when;
        if (since.TotalMinutes < 1) return "just now";
        if (since.TotalHours < 1) return $"{(int)since.TotalMinutes} minutes ago";
        if (since.TotalDays < 1) return $"{(int)since.TotalHours} hours ago";
        return since.TotalDays < 2 ? "yesterday" : $"{(int)since.TotalDays} days ago";
    }

    /// <summary>
    /// The zone's IANA name, the form the server stores. A Windows zone ID can map to
    /// several IANA names; the region this machine is set to picks the right one.
    /// </summary>
    private static string Iana(string id)
    {
        // An id that converts from IANA is already an IANA name and is returned unchanged.
        if (System.TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out _)) return id;       // already IANA

        // The current region picks among the IANA names a Windows id can map to.
        var region = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
        if (System.TimeZoneInfo.TryConvertWindowsIdToIanaId(id, region, out var iana)) return iana;
        // Falls back to the default mapping for the id, and returns the id itself if no mapping
        // exists.
        return System.TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var any) ? any! : id;
    }

    /// <summary>
    /// Whether two zone names follow the same rules; if either can't be found,
    /// whether they are the same name.
    /// </summary>
    private static bool SameRules(string first, string second)
    {
        // FindSystemTimeZoneById throws for a name this PC does not know, which leads to the
        // exact-name comparison.
        try
        {
            return System.TimeZoneInfo.FindSystemTimeZoneById(first)
                .HasSameRules(System.TimeZoneInfo.FindSystemTimeZoneById(second));
        }
        catch (System.Exception) { return first == second; }
    }

    /// <summary>One signed-in device, as the server lists it.</summary>
    public sealed record DeviceSession
    {
        public System.Guid Id { get; init; }
        public string? DeviceName { get; init; }
        public System.DateTimeOffset LastActiveAt { get; init; }
        /// <summary>
        /// Sorting and the missing sign-out button both rely on this flag to single out this
        /// device.
        /// </summary>
        public bool IsCurrent { get; init; }
    }
}
