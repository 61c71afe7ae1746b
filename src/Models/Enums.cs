namespace RelayDesktopStreamer.Models;

/// <summary>How a destination receives the stream.</summary>
public enum DestinationKind
{
    Udp,
    Rtp,
    /// <summary>Served to web browsers by this PC's own HTTP server.</summary>
    Hls
}

/// <summary>Whether a UDP or RTP destination is a multicast group or one receiver.</summary>
public enum StreamTransport
{
    Multicast,
    Unicast
}

/// <summary>How hard the H.264 encoder works (see <c>FfmpegCommand.ToX264Preset</c>).</summary>
public enum EncodePreset
{
    Efficient,
    Balanced,
    Quality
}

public enum DurationUnit
{
    Minutes,
    Hours,
    Days
}

/// <summary>Native size, or scaled by <c>StreamProfile.ScaleFactor</c> when no output height is set.</summary>
public enum ResolutionMode
{
    Native,
    Scaled
}

public enum StreamState
{
    Idle,
    Starting,
    Streaming,
    Stopping,
    Error
}
