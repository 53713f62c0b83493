/*
 * Checks that PreferencesStore reads a missing or broken file as defaults, and that saved
 * preferences round-trip through JSON. It also checks that an older file without the Copilot
 * switch gets that switch set from its agent-log consent, and that the store writes the switch
 * back.
 */
using Spindle.Platform;

namespace Spindle.Tests;

public sealed class PreferencesStoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("spindle-prefs").FullName;
    private string File => Path.Combine(folder, "preferences.json");

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void MissingOrCorruptFileReadsAsDefaults()
    {
        var store = new PreferencesStore(File);
        Assert.Equal(new DesktopPreferences(), store.Load());

        // Text that is not JSON also loads as defaults rather than throwing.
        System.IO.File.WriteAllText(File, "{ not json");
        Assert.Equal(new DesktopPreferences(), store.Load());
    }

    [Fact]
    public void SavedPreferencesReadBack()
    {
        var store = new PreferencesStore(File);
        var saved = new DesktopPreferences
        {
            ServerUrl = "http://127.0.0.1:5080",
            ReminderDayMask = 0b0000110,
            DismissedUntrackedTime = new KeptList(["09:00-10:00"]),
        };
        store.Save(saved);

        var loaded = store.Load();
        Assert.Equal(saved, loaded);
        // The mask 0b0000110 has bits 1 and 2 set, so ReminderDays gives 1 and 2.
        Assert.Equal([1, 2], loaded.ReminderDays);
    }

    [Fact]
    public void FileFromBeforeCopilotSwitchDerivesItFromConsentOnceAndWritesItBack()
    {
        System.IO.File.WriteAllText(File, """{ "AgentLogsEnabled": true }""");

        var loaded = new PreferencesStore(File).Load();

        Assert.True(loaded.ReadCopilotLogs);
        // Loading alone rewrites the file, so the derived value is now stored in it.
        Assert.Contains("\"ReadCopilotLogs\": true", System.IO.File.ReadAllText(File));
    }
}
