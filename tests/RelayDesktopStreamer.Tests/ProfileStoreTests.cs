/*
 * Round-trips profiles through ProfileStore in a temporary folder. It also checks how Load handles
 * hand-edited values and a file that isn't JSON.
 */
using RelayDesktopStreamer.Models;
using RelayDesktopStreamer.Services;

namespace RelayDesktopStreamer.Tests;

public sealed class ProfileStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("profiles-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void ProfilesRoundTrip()
    {
        var store = new ProfileStore(_folder);
        // With no profiles.json yet, Load gives an empty list.
        Assert.Empty(store.Load());

        var saved = new StreamProfile
        {
            Name = "Lobby", UseHls = true, HlsPort = 8088, BitrateKbps = 6000, DurationUnit = DurationUnit.Hours,
            Destination2 = new StreamDestination { Enabled = true, Kind = DestinationKind.Rtp, Address = "239.5.5.5", Port = 5004 }
        };
        store.Save([saved, new StreamProfile { Name = "Second" }]);

        var loaded = new ProfileStore(_folder).Load();

        Assert.Equal(["Lobby", "Second"], loaded.Select(p => p.Name));
        // UseHls makes the first destination the HLS one on port 8088, and Destination2 follows it
        // in ActiveDestinations. A profile left at its defaults has a single active destination.
        Assert.Equal(DestinationKind.Hls, loaded[0].Destination1.Kind);
        Assert.Equal(8088, loaded[0].ActiveDestinations()[0].Port);
        Assert.Equal("239.5.5.5", loaded[0].ActiveDestinations()[1].Address);
        Assert.Equal((6000, DurationUnit.Hours), (loaded[0].BitrateKbps, loaded[0].DurationUnit));
        Assert.Single(loaded[1].ActiveDestinations());
        // Only profiles.json remains, so Save leaves no temporary file behind.
        Assert.Single(Directory.GetFiles(_folder));
    }

    [Fact]
    public void HandEditedValuesAreSanitizedOnLoad()
    {
        File.WriteAllText(Path.Combine(_folder, "profiles.json"), """
            [null, { "Name": null, "Address": null, "Port": 70000, "FrameRate": 0, "Ttl": 300, "EncodePreset": 9,
                     "AudioSourceId": null, "AudioDelayMs": 9000, "KeyframeIntervalSeconds": -1,
                     "Destination2": { "Enabled": true, "Kind": 2, "Address": null, "Port": -5 } }]
            """);

        // The null entry is dropped, so one profile loads. Each bad value is replaced: port 70000
        // becomes 1234, frame rate 0 becomes 25, TTL 300 becomes 1, preset 9 becomes Balanced,
        // delay 9000 becomes 2000 ms, keyframes −1 become 2 s, and Destination2's port −5 becomes
        // 8080.
        var profile = Assert.Single(new ProfileStore(_folder).Load());

        Assert.Equal(("Default", "", 1234, 25, 1), (profile.Name, profile.Address, profile.Port, profile.FrameRate, profile.Ttl));
        Assert.Equal((EncodePreset.Balanced, "loopback:default", 2000, 2d),
            (profile.EncodePreset, profile.AudioSourceId, profile.AudioDelayMs, profile.KeyframeIntervalSeconds));
        Assert.Equal(("", 8080), (profile.Destination2!.Address, profile.Destination2.Port));
    }

    [Fact]
    public void UnreadableFileIsSetAsideNotOverwritten()
    {
        string path = Path.Combine(_folder, "profiles.json");
        File.WriteAllText(path, "{ not json");
        var store = new ProfileStore(_folder);

        Assert.Empty(store.Load());
        // Load found nothing readable. Saving over the file must keep its old text in a
        // profiles.json.corrupt-* file, and the new list loads afterwards.
        store.Save([new StreamProfile()]);

        string quarantined = Assert.Single(Directory.GetFiles(_folder, "profiles.json.corrupt-*"));
        Assert.Equal("{ not json", File.ReadAllText(quarantined));
        Assert.Single(store.Load());
    }
}
