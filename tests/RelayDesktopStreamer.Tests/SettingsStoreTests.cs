/*
 * Round-trips AppSettings through SettingsStore in a temporary folder, and checks that a broken
 * settings.json falls back to defaults.
 */
using RelayDesktopStreamer.Services;

namespace RelayDesktopStreamer.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void SettingsRoundTrip()
    {
        var store = new SettingsStore(_folder);
        var fresh = store.Load();
        // With no file yet, Load gives new AppSettings: ShowGetStartedOnLaunch is on and no window
        // position is stored.
        Assert.True(fresh.ShowGetStartedOnLaunch);
        Assert.Null(fresh.WindowLeft);

        store.Save(new AppSettings
        {
            ShowGetStartedOnLaunch = false, MinimizeToTray = true, WasStreamingAtLastExit = true,
            LastStreamingProfileName = "Lobby", WindowLeft = -1200.5, WindowMaximized = true
        });
        var loaded = new SettingsStore(_folder).Load();

        Assert.Equal((false, true, true, "Lobby", -1200.5, true),
            (loaded.ShowGetStartedOnLaunch, loaded.MinimizeToTray, loaded.WasStreamingAtLastExit,
             loaded.LastStreamingProfileName, loaded.WindowLeft, loaded.WindowMaximized));
        // Save writes settings.json.tmp and then moves it over settings.json, so exactly one file
        // must remain.
        Assert.Single(Directory.GetFiles(_folder));
    }

    [Fact]
    public void UnreadableFileGivesDefaults()
    {
        // Truncated JSON makes the deserializer throw; Load catches that and returns new
        // AppSettings.
        File.WriteAllText(Path.Combine(_folder, "settings.json"), "{ \"MinimizeToTray\": ");

        var settings = new SettingsStore(_folder).Load();

        Assert.True(settings.ShowGetStartedOnLaunch);
        Assert.False(settings.MinimizeToTray);
    }
}
