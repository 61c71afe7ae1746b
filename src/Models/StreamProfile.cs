using System.Text.Json.Serialization;

namespace RelayDesktopStreamer.Models;

/// <summary>
/// Everything one stream needs, saved by name in profiles.json. The first destination is kept
/// as flat fields (older profiles only had those); <see cref="Destination1"/> builds it from them.
/// </summary>
public class StreamProfile
{
    public string Name { get; set; } = "Default";
    public string? MonitorId { get; set; }

    // ---- first destination ----
    public string Address { get; set; } = "239.1.1.1";
    public int Port { get; set; } = 1234;
    public StreamTransport Transport { get; set; } = StreamTransport.Multicast;
    public bool UseRtp { get; set; }
    public bool UseHls { get; set; }
    public int HlsPort { get; set; } = 8080;

    /// <summary>The optional second destination; null in profiles saved before it existed.</summary>
    public StreamDestination? Destination2 { get; set; }

    /// <summary>The network adapter to send from; null means Windows' routing decides.</summary>
    public string? SendInterfaceId { get; set; }
    public string? SendInterfaceName { get; set; }

    public int BitrateKbps { get; set; } = 4000;
    /// <summary>0 keeps the monitor's own height.</summary>
    public int OutputHeight { get; set; }
    public int FrameRate { get; set; } = 25;
    public int Ttl { get; set; } = 1;
    public double KeyframeIntervalSeconds { get; set; } = 2;
    public bool ShowCursor { get; set; } = true;
    public bool StopAfterDuration { get; set; }
    public int DurationValue { get; set; } = 30;
    public DurationUnit DurationUnit { get; set; } = DurationUnit.Minutes;
    public EncodePreset EncodePreset { get; set; } = EncodePreset.Balanced;
    public bool AutoRestartEnabled { get; set; }
    public double AutoRestartIntervalHours { get; set; } = 6;
    public bool IncludeAudio { get; set; }
    public string AudioSourceId { get; set; } = "loopback:default";
    public int AudioDelayMs { get; set; }
    public ResolutionMode ResolutionMode { get; set; } = ResolutionMode.Native;
    public double ScaleFactor { get; set; } = 1.0;

    /// <summary>The first destination, always enabled. For HLS its port is the web port.</summary>
    [JsonIgnore]
    public StreamDestination Destination1 => new()
    {
        Enabled = true,
        Kind = UseHls ? DestinationKind.Hls : UseRtp ? DestinationKind.Rtp : DestinationKind.Udp,
        Address = Address,
        Port = UseHls ? HlsPort : Port,
        Transport = Transport
    };

    /// <summary>The destinations a run sends to: the first, then the second when it is enabled.</summary>
    public List<StreamDestination> ActiveDestinations()
    {
        var active = new List<StreamDestination> { Destination1 };
        if (Destination2 is { Enabled: true } second)
        {
            active.Add(second);
        }

        return active;
    }

    /// <summary>
    /// Replaces nulls and out-of-range values - from a hand-edited profiles.json or odd field
    /// input - with the defaults, so nothing unusable reaches the pipeline.
    /// </summary>
    public void Sanitize()
    {
        var defaults = new StreamProfile();

        Name = string.IsNullOrWhiteSpace(Name) ? defaults.Name : Name;
        Address = Address?.Trim() ?? string.Empty;
        Port = ValidPort(Port, defaults.Port);
        HlsPort = ValidPort(HlsPort, defaults.HlsPort);
        Transport = Defined(Transport, defaults.Transport);

        if (Destination2 is { } second)
        {
            second.Address = second.Address?.Trim() ?? string.Empty;
            second.Port = ValidPort(second.Port, second.IsHls ? defaults.HlsPort : defaults.Port);
            second.Kind = Defined(second.Kind, DestinationKind.Udp);
            second.Transport = Defined(second.Transport, defaults.Transport);
        }

        BitrateKbps = BitrateKbps > 0 ? BitrateKbps : defaults.BitrateKbps;
        OutputHeight = Math.Max(0, OutputHeight);
        FrameRate = FrameRate is >= 1 and <= 120 ? FrameRate : defaults.FrameRate;
        Ttl = Ttl is >= 1 and <= 255 ? Ttl : defaults.Ttl;
        KeyframeIntervalSeconds = Positive(KeyframeIntervalSeconds, defaults.KeyframeIntervalSeconds);
        DurationValue = DurationValue > 0 ? DurationValue : defaults.DurationValue;
        DurationUnit = Defined(DurationUnit, defaults.DurationUnit);
        EncodePreset = Defined(EncodePreset, defaults.EncodePreset);
        AutoRestartIntervalHours = Positive(AutoRestartIntervalHours, defaults.AutoRestartIntervalHours);
        AudioSourceId = string.IsNullOrWhiteSpace(AudioSourceId) ? defaults.AudioSourceId : AudioSourceId;
        AudioDelayMs = Math.Clamp(AudioDelayMs, -2000, 2000);
        ResolutionMode = Defined(ResolutionMode, defaults.ResolutionMode);
        ScaleFactor = Positive(ScaleFactor, defaults.ScaleFactor);
    }

    private static int ValidPort(int port, int fallback) => port is >= 1 and <= 65535 ? port : fallback;

    private static double Positive(double value, double fallback) =>
        double.IsFinite(value) && value > 0 ? value : fallback;

    private static T Defined<T>(T value, T fallback) where T : struct, Enum =>
        Enum.IsDefined(value) ? value : fallback;
}
