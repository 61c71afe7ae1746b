/*
 * Runs StreamEngine end to end with ffmpeg from PATH and a testsrc2 pattern, sending to receivers
 * on loopback. Each test starts a profile, waits until the StateChanged events report a state, and
 * then checks what arrived over UDP or HTTP. The event handler appends to a shared list that
 * WaitFor polls. Small helpers build the profile, pick free ports and read datagrams with a
 * timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using RelayDesktopStreamer.Models;
using RelayDesktopStreamer.Services;

namespace RelayDesktopStreamer.Tests;

/// <summary>
/// Drives the real engine with Debian's ffmpeg and a test pattern in place of Desktop
/// Duplication. Everything is sent to 127.0.0.1 on free ports.
/// </summary>
public sealed class StreamEngineTests : IDisposable
{
    /// <summary>
    /// Its 320×240 size matches the testsrc2 pattern the engine captures instead.
    /// </summary>
    private static readonly MonitorInfo Monitor = new("test", "Test pattern", 0, 0, 320, 240, true);
    private readonly StreamEngine _engine = new()
    {
        FfmpegPathOverride = FindOnPath("ffmpeg"),
        VideoSourceFilterOverride = "testsrc2=size=320x240:rate=25"
    };
    /// <summary>
    /// Holds every StateChanged event in order. It is locked on each add and read because the
    /// handler and WaitFor's polling both use it.
    /// </summary>
    private readonly List<StreamStateChangedEventArgs> _states = new();

    public StreamEngineTests() => _engine.StateChanged += (_, e) => { lock (_states) _states.Add(e); };

    public void Dispose() => _engine.Dispose();

    [Fact]
    public void UdpStreamReachesStreamingAndSendsDatagrams()
    {
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var profile = UnicastProfile(Port(receiver));

        _engine.Start(profile, Monitor);
        WaitFor(StreamState.Streaming);

        var datagram = Receive(receiver);
        // 1316 bytes is seven 188-byte MPEG-TS packets, the pkt_size the command sets.
        Assert.Equal(1316, datagram.Length);
        Assert.Equal(0x47, datagram[0]); // an MPEG-TS sync byte
        Assert.NotNull(_engine.GetStatistics());

        _engine.Stop();
        Assert.Equal(StreamState.Idle, _engine.State);
        Assert.Null(_engine.CurrentProfile);
    }

    [Fact]
    public void AutoRestartStreamsAgainAfterTheInterval()
    {
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var profile = UnicastProfile(Port(receiver));
        profile.AutoRestartEnabled = true;
        profile.AutoRestartIntervalHours = 0.01; // the 36 s floor

        _engine.Start(profile, Monitor);
        WaitFor(StreamState.Streaming);
        // After clearing, any Idle event seen must come from the automatic restart, not from
        // before Streaming.
        lock (_states) _states.Clear();

        Assert.True(SpinWait.SpinUntil(() => { lock (_states) return _states.Any(s => s.State == StreamState.Idle); },
            TimeSpan.FromSeconds(45)), "The restart never stopped the stream.");
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (receiver.Available > 0) receiver.Receive(ref from); // datagrams from before the restart

        WaitFor(StreamState.Streaming);
        // After the restart a next restart time is set again. The datagram read after draining
        // belongs to the new run.
        Assert.NotNull(_engine.NextAutoRestartAtUtc);
        Assert.Equal(0x47, Receive(receiver)[0]);
    }

    [Fact]
    public void TwoDestinationsBothReceiveAndTheMeterCountsBytes()
    {
        using var first = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var second = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The first destination uses RTP and the second plain MPEG-TS, so each datagram's first
        // byte shows which leg sent it.
        var profile = UnicastProfile(Port(first));
        profile.UseRtp = true;
        profile.Destination2 = new StreamDestination
        {
            Enabled = true, Address = "127.0.0.1", Port = Port(second), Transport = StreamTransport.Unicast
        };

        _engine.Start(profile, Monitor);
        WaitFor(StreamState.Streaming);

        Assert.Equal(0x80, Receive(first)[0] & 0xC0);   // RTP version 2
        Assert.Equal(0x47, Receive(second)[0]);
        // TotalBytes is polled for up to 10 s rather than read once, so a count that is still zero
        // at first doesn't fail the test.
        Assert.True(SpinWait.SpinUntil(() => _engine.GetStatistics()?.TotalBytes > 0, TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void OneFailedDestinationIsReportedWhileTheOtherStreams()
    {
        using var ipv6 = new UdpClient(new IPEndPoint(IPAddress.IPv6Loopback, 0));
        var profile = UnicastProfile(Port(ipv6));
        profile.Address = "::1";
        // The send-from address isn't on this machine, so the IPv4 leg can't bind; IPv6 legs don't take it.
        profile.SendInterfaceId = "gone";
        profile.Destination2 = new StreamDestination { Enabled = true, Address = "127.0.0.1", Port = 9, Transport = StreamTransport.Unicast };
        // Replaces the adapter lookup: whatever the id, the send-from address is 192.0.2.1.
        _engine.LocalAddressResolver = _ => "192.0.2.1";
        string? problem = null;
        _engine.DestinationProblem += (_, message) => problem = message;

        _engine.Start(profile, Monitor);
        WaitFor(StreamState.Streaming);

        Assert.Equal(0x47, Receive(ipv6)[0]);
        Assert.True(SpinWait.SpinUntil(() => problem is not null, TimeSpan.FromSeconds(10)));
        // The IPv4 leg's failure arrives only as a DestinationProblem message, naming the leg by
        // number and address, while the engine stays Streaming through the IPv6 leg.
        Assert.Equal("Destination 2 (127.0.0.1:9) stopped. The other destination is still streaming.", problem);
        Assert.Equal(StreamState.Streaming, _engine.State);
    }

    [Fact]
    public async Task HlsDestinationIsServedToBrowsers()
    {
        int port = FreeTcpPort();
        // UseHls alone gives one destination: the web server on a free TCP port.
        var profile = new StreamProfile { UseHls = true, HlsPort = port, KeyframeIntervalSeconds = 1, EncodePreset = EncodePreset.Efficient };

        _engine.Start(profile, Monitor);
        WaitFor(StreamState.Streaming);
        Assert.Equal(0, _engine.HlsViewerCount);

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        Assert.Contains("<video", await http.GetStringAsync("/"));
        Assert.Contains("Hls", await http.GetStringAsync("hls.min.js"));

        string playlist = "";
        // Polls the playlist every 200 ms, up to 100 times (about 20 s), until it lists a seg_
        // file. A failed request counts as an empty playlist.
        for (int i = 0; i < 100 && !playlist.Contains("seg_"); i++)
        {
            await Task.Delay(200);
            var response = await http.GetAsync("stream.m3u8?t=1");
            playlist = response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : "";
        }

        // Segment names in the playlist are relative, so the request resolves them against the
        // base address.
        string segment = playlist.Split('\n').First(l => l.StartsWith("seg_")).Trim();
        var bytes = await http.GetByteArrayAsync(segment);
        Assert.Equal(0x47, bytes[0]);
        // After this one client fetched the page, the script, the playlist and a segment, the
        // viewer count is 1.
        Assert.Equal(1, _engine.HlsViewerCount);
    }

    [Fact]
    public void AudioThatCantBeOpenedFallsBackToSilence()
    {
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var profile = UnicastProfile(Port(receiver));
        // The test expects the profile's audio source to fail to open here, so IncludeAudio must
        // fall back to silence instead of failing the start.
        profile.IncludeAudio = true;
        string? problem = null;
        _engine.AudioProblem += (_, message) => problem = message;

        _engine.Start(profile, Monitor);
        WaitFor(StreamState.Streaming);

        Assert.EndsWith("Streaming silence instead.", problem);
        Assert.StartsWith("Silence", _engine.CurrentAudioDescription);
        // Silence gives a peak level of exactly 0, and datagrams still arrive.
        Assert.Equal(0d, _engine.TakeAudioPeakLevel());
        Receive(receiver);
    }

    [Fact]
    public void FailedStartsEndInError()
    {
        // The engine itself is missing.
        _engine.FfmpegPathOverride = "/nonexistent/ffmpeg";
        Assert.Throws<InvalidOperationException>(() => _engine.Start(UnicastProfile(1234), Monitor));
        Assert.Equal(StreamState.Error, _engine.State);

        // A blocking destination is refused before ffmpeg runs.
        var blocked = UnicastProfile(1234);
        blocked.Address = "not an address";
        var ex = Assert.Throws<InvalidOperationException>(() => _engine.Start(blocked, Monitor));
        Assert.StartsWith("Send to:", ex.Message);

        // ffmpeg dies at once: the tail of its output becomes the message.
        _engine.FfmpegPathOverride = FindOnPath("ffmpeg");
        _engine.VideoSourceFilterOverride = "nosuchsource";
        lock (_states) _states.Clear();
        // This time Start returns normally. The failure shows up later as an Error event once
        // ffmpeg exits.
        _engine.Start(UnicastProfile(1234), Monitor);
        var error = WaitFor(StreamState.Error);
        Assert.StartsWith("The streaming engine stopped unexpectedly:", error.Message);
        // Reaching Error also clears the current profile, as Stop does.
        Assert.Null(_engine.CurrentProfile);
    }

    private static StreamProfile UnicastProfile(int port) => new()
    {
        Address = "127.0.0.1", Port = port, Transport = StreamTransport.Unicast,
        BitrateKbps = 500, EncodePreset = EncodePreset.Efficient
    };

    /// <summary>
    /// Spins for up to 20 s until some recorded event has this state, and returns the last such
    /// event. On timeout, the failure lists every state and message seen, in order.
    /// </summary>
    private StreamStateChangedEventArgs WaitFor(StreamState state)
    {
        StreamStateChangedEventArgs? seen = null;
        bool reached = SpinWait.SpinUntil(() =>
        {
            lock (_states) seen = _states.LastOrDefault(s => s.State == state);
            return seen is not null;
        }, TimeSpan.FromSeconds(20));
        Assert.True(reached, $"Never reached {state}: {string.Join(", ", _states.Select(s => $"{s.State} {s.Message}"))}");
        return seen!;
    }

    private static byte[] Receive(UdpClient client)
    {
        // The 10 s timeout makes a missing datagram throw a SocketException instead of hanging the
        // test.
        client.Client.ReceiveTimeout = 10000;
        var from = new IPEndPoint(IPAddress.Any, 0);
        return client.Receive(ref from);
    }

    /// <summary>
    /// Receivers bind port 0, so this reads the port the system assigned.
    /// </summary>
    private static int Port(UdpClient client) => ((IPEndPoint)client.Client.LocalEndPoint!).Port;

    /// <summary>
    /// Binds port 0 on loopback to learn a free port, then releases it at once. HlsServerTests uses
    /// this too and binds the port again.
    /// </summary>
    internal static int FreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Returns the first PATH directory entry holding the named file; First throws when none does.
    /// </summary>
    private static string FindOnPath(string name) =>
        Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
            .Select(dir => Path.Combine(dir, name)).First(File.Exists);
}
