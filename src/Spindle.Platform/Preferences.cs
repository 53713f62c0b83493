using System.Text.Json;
using System.Text.Json.Serialization;

namespace Spindle.Platform;

/// <summary>
/// Desktop-only settings kept in preferences.json in the local application
/// data folder. The access token and refresh token are deliberately absent:
/// those live in the credentials file and never leave it.
/// </summary>
public sealed record DesktopPreferences
{
    /// <summary>Base URL of the Spindle instance the desktop talks to.</summary>
    public string ServerUrl { get; init; } = "https://app.timetracker.example";

    /// <summary>Where the login came from, so the next login pre-selects it.</summary>
    public Guid? WorkspaceId { get; init; }

    public bool LaunchAtLogin { get; init; }

    /// <summary>Closing the window keeps Spindle in the tray rather than exiting.</summary>
    public bool MinimizeToTray { get; init; } = true;

    public bool GlobalShortcutEnabled { get; init; }

    /// <summary>Consent to read provider logs at all. Every flow refuses without it.</summary>
    public bool AgentLogsEnabled { get; init; } = true;

    /// <summary>Gaps wider than this on a timed day read as "what happened here?".</summary>
    public int IdleReminderMinutes { get; init; } = 10;

    /// <summary>
    /// The off-timer manual-entry surface: the dialog's day view, the day surface's
    /// Manual add, and the ctrl + shift + N entry. Spindle is timer-first; this is
    /// the escape hatch for adding time the timer could not track.
    /// </summary>
    public bool ManualEntry { get; init; } = true;

    /// <summary>Watch for gaps in tracked time at all.</summary>
    public bool DetectIdle { get; init; } = true;

    /// <summary>How long a gap must run before it counts.</summary>
    public int IdleMinutes { get; init; } = 5;

    public bool RemindToTrack { get; init; } = true;

    /// <summary>Seven bits, Sunday ascending: 62 is the working week.</summary>
    public int ReminderDayMask { get; init; } = 0b111110;

    /// <summary>Weekday numbers, Sunday ascending: 0 Sun ... 6 Sat.</summary>
    public bool RemindsOn(int weekday) => (ReminderDayMask & (1 << weekday)) != 0;

    /// <summary>
    /// Derived from ReminderDayMask and never written to the file; the mask is the stored form.
    /// With 62 (0b0111110) this yields days 1 through 5.
    /// </summary>
    [JsonIgnore]
    public int[] ReminderDays
        => Enumerable.Range(0, 7).Where(RemindsOn).ToArray();

    public int ReminderFrom { get; init; } = 540;

    public int ReminderTo { get; init; } = 1020;

    public int ReminderEveryMinutes { get; init; } = 30;

    public bool NotifySwitches { get; init; } = true;

    public bool NotifyDayReview { get; init; } = true;

    /// <summary>
    /// Read Claude provider logs for agent-activity drafts. The master
    /// switch AgentLogsEnabled overrides each one for all three flows.
    /// </summary>
    public bool ReadClaudeLogs { get; init; } = true;

    /// <summary>Read Codex provider logs for agent-activity drafts.</summary>
    public bool ReadCodexLogs { get; init; } = true;

    /// <summary>
    /// Read Copilot provider logs for agent-activity drafts. Ships off:
    /// Copilot's logs record the prompt and files in the clear, so this is a
    /// deliberate turn-on. A file written before this setting existed gets it
    /// derived once by Load, which writes the result back.
    /// </summary>
    public bool ReadCopilotLogs { get; init; }

    /// <summary>Set the first time AgentLogsEnabled carries a non-empty detected set.</summary>
    public bool AgentLogsDecided { get; init; }

    /// <summary>
    /// Beta-gated features (past-dated timer starts are the gate's first
    /// feature, shipping off).
    /// </summary>
    public bool BetaFeatures { get; init; }

    /// <summary>
    /// Show agent activity summaries in Spindle: the quick panel's agent
    /// reply and thinking notes. Spindle's own setting, separate from the
    /// provider log readers, whose drafts these provenance summaries are derived
    /// from. Ships on.
    /// </summary>
    public bool ShowAgentActivity { get; init; } = true;

    /// <summary>
    /// An editable shortcut in the settings window, like ToggleTimerShortcut and
    /// NewEntryShortcut: stored as the shortcut text ("Ctrl+Alt+Space") and read
    /// by NativeShortcut.Parse.
    /// </summary>
    public string QuickEntryShortcut { get; init; } = "Ctrl+Alt+Space";

    /// <summary>Timer shortcut: starts Spindle's primary workspace timer when stopped, stops it when running.</summary>
    public string ToggleTimerShortcut { get; init; } = "";

    /// <summary>Manual-entry shortcut: opens the desktop entry surface.</summary>
    public string NewEntryShortcut { get; init; } = "";

    /// <summary>
    /// Desktop calendar presentation: whole-day "Save day" stage vs a
    /// saved day. The web's calendar style setting is deliberately not used here.
    /// </summary>
    public bool CalendarDayMode { get; init; }

    /// <summary>
    /// Progress markers for agent-entry splits, keyed by entry id: the
    /// segment texts for re-split, the first-seen stamp marking the idle pass at
    /// the desktop, Notified set when the desktop raises its one local
    /// notification (desktop only - the companion banner has its own marker),
    /// and Answered set when either client asks the question - the desktop opens
    /// its picker, the companion shows its banner; the splitting client links to
    /// the web question. Split history is only ever overwritten by a re-split.
    /// </summary>
    public SplitStatements SplitStatements { get; init; } = new();

    /// <summary>
    /// Untracked stretches the user dismissed from the day surface's list
    /// by UntrackedBlock.Id - comma-free, invariant time-of-day
    /// span. Local to the desktop: the shared prompt queue keeps tracking them
    /// for the web's inbox. Keys rather than raw stretches, so equality is
    /// value-based and the file stores the key alone. Capped at KeptList.Limit.
    /// </summary>
    public KeptList DismissedUntrackedTime { get; init; } = new();

    /// <summary>
    /// Prompts the user put off, by ReviewItem.Id - comma-free, time-of-day spans.
    /// Local to the desktop: the shared queue keeps the prompt open for the
    /// web's inbox. Capped at KeptList.Limit.
    /// </summary>
    public KeptList ReviewPutOff { get; init; } = new();

    /// <summary>
    /// Set when the user closes the today card without resolving it - today's
    /// zero-prompt cards stop interrupting. Local to the
    /// desktop: the web still shows the card from localStorage.
    /// </summary>
    public string ReviewCardDismissed { get; init; } = "";

    /// <summary>
    /// The local day (yyyy-MM-dd) the end-of-day notification already fired for
    /// (once a day, never repeats).
    /// </summary>
    public string DayReviewOffered { get; init; } = "";
}

/// <summary>
/// A bounded recency list of dismissed/put-off prompt keys. Equality is by
/// element, so the settings equality stays value-based.
/// </summary>
public sealed class KeptList : List<string>
{
    /// <summary>
    /// Adding keeps only the newest 500 keys, dropping from the front. The oldest dismissals go
    /// first.
    /// </summary>
    public const int Limit = 500;

    public KeptList()
    {
    }

    public KeptList(IEnumerable<string> keys) : base(keys)
    {
    }

    /// <summary>Appends <paramref name="key"/> (already present returns this), capped at <see cref="Limit"/>.</summary>
    public KeptList Adding(string key) =>
        Contains(key) ? this :
        new KeptList(this.Append(key).TakeLast(Limit));

    /// <summary>Removes <paramref name="key"/> (absent returns this).</summary>
    public KeptList Removing(string key) =>
        Contains(key) ? new KeptList(this.Where(k => k != key)) : this;

    /// <summary>
    /// Order-sensitive: the same keys in a different order are not equal.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is KeptList other && this.SequenceEqual(other);

    /// <summary>
    /// Consistent with Equals, because element-wise equal lists always have the same Count.
    /// </summary>
    public override int GetHashCode() => Count;
}

/// <summary>
/// Progress markers for agent-entry splits: how far each entry's
/// desktop split got, so re-splits never duplicate work. A dictionary, keyed
/// by entry id.
/// </summary>
public sealed class SplitStatements : Dictionary<Guid, SplitStatement>
{
    public SplitStatements()
    {
    }

    public SplitStatements(IEnumerable<KeyValuePair<Guid, SplitStatement>> statements)
        : base(statements)
    {
    }

    /// <summary>Element-wise: equal Count and every key's value equal.</summary>
    public override bool Equals(object? obj) =>
        obj is SplitStatements other &&
        Count == other.Count &&
        this.All(s => other.TryGetValue(s.Key, out var value) && value == s.Value);

    /// <summary>
    /// Consistent with Equals, because equal dictionaries always have the same Count.
    /// </summary>
    public override int GetHashCode() => Count;
}

/// <summary>The split record for one agent entry.</summary>
/// <param name="Parts">The segment texts the desktop segmented the entry into.</param>
/// <param name="At">First-seen stamp: the finished marker for the idle pass, and - once Parts is empty - what marks an entry idle-raised or deferred.</param>
/// <param name="Answered">Set when either client asks the split question: the desktop picker here, the companion banner there. Never reset: an untouched entry is never re-asked, on any client.</param>
public sealed record SplitStatement(
    string Parts,
    DateTimeOffset At,
    bool Notified = false,
    bool Answered = false);

/// <summary>
/// Reads and writes preferences.json atomically: the current document is
/// written to a temp file and moved over the target so a crash mid-write
/// never leaves a truncated file behind.
/// </summary>
public sealed class PreferencesStore
{
    private readonly string path;

    public PreferencesStore(string? path = null)
    {
        // Without a path, the file lives at LocalApplicationData/Spindle/preferences.json. A given
        // path is used as is.
        this.path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Spindle",
            "preferences.json");
    }

    /// <summary>
    /// Missing, empty or corrupt files all read as defaults: losing a
    /// preference must never stop the desktop from opening.
    /// </summary>
    public DesktopPreferences Load()
    {
        // A missing file reads as defaults and is not written here.
        if (!File.Exists(path)) return new DesktopPreferences();

        DesktopPreferences preferences;
        bool needsCarrying;
        try
        {
            // Parsed once, so the same root serves both the deserialization and the property check
            // below.
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // A JSON null literal deserializes to null, which also reads as defaults.
            preferences = document.RootElement.Deserialize<DesktopPreferences>()
                ?? new DesktopPreferences();
            // Only an object without the property needs carrying. TryGetProperty matches the name
            // case-sensitively, in the form Save writes it.
            needsCarrying = document.RootElement.ValueKind == JsonValueKind.Object
                && !document.RootElement.TryGetProperty(nameof(DesktopPreferences.ReadCopilotLogs), out _);
        }
        catch (JsonException)
        {
            // Malformed JSON or mismatched value types fall back to defaults. Only JsonException
            // is caught here; errors reading the file still propagate.
            return new DesktopPreferences();
        }

        // A file written before the Copilot switch existed: derive it once and
        // write it back so later loads read the stored value.
        if (needsCarrying)
        {
            // Copilot reading follows the master switch on such a file. AgentLogsEnabled false
            // gives ReadCopilotLogs false.
            preferences = preferences with { ReadCopilotLogs = preferences.AgentLogsEnabled };
            // A failed write-back is ignored and the derived value is still returned. The file
            // still lacks the property, so the next load derives it again.
            try { Save(preferences); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        return preferences;
    }

    public void Save(DesktopPreferences preferences)
    {
        // GetFullPath gives even a bare file name a directory to create.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);

        // The temp file sits in the same directory so the move is a rename on one volume. The
        // random name keeps concurrent saves from sharing a temp file.
        var temp = Path.Combine(directory, $".{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(
                preferences,
                new JsonSerializerOptions { WriteIndented = true }));
            // Replaces any existing file in one step, so readers see either the old document or
            // the new one.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only removes a partly written
            // temp. The exception itself still reaches the caller.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
