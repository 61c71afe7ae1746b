using System.Globalization;
using RelayDesktopStreamer.Models;

namespace RelayDesktopStreamer.Services;

/// <summary>
/// Reads ffmpeg's <c>-progress</c> output: blocks of key=value lines, each ended by a
/// <c>progress=continue</c> (or <c>progress=end</c>) line.
/// </summary>
public sealed class FfmpegProgressParser
{
    private readonly Dictionary<string, string> _block = new(StringComparer.Ordinal);
    private long _lastBytes;
    private TimeSpan _lastElapsed;

    /// <summary>
    /// When set, replaces ffmpeg's total_size - which the tee muxer reports as N/A - with a
    /// byte count measured elsewhere (the loopback meter).
    /// </summary>
    public Func<long>? ExternalTotalBytes { get; set; }

    /// <summary>
    /// Takes one line of output. Returns the statistics at the line that ends a block, else null.
    /// The send bitrate is the bytes sent since the previous block over the time between them.
    /// </summary>
    public StreamStats? Feed(string line, TimeSpan elapsed)
    {
        int equals = line.IndexOf('=');
        if (equals <= 0)
        {
            return null;
        }

        string key = line[..equals].Trim();
        string value = line[(equals + 1)..].Trim();

        if (key != "progress")
        {
            _block[key] = value;
            return null;
        }

        long bytes = ExternalTotalBytes?.Invoke() ?? Long("total_size");
        double seconds = (elapsed - _lastElapsed).TotalSeconds;
        double kbps = seconds > 0 ? Math.Max(0, bytes - _lastBytes) * 8 / 1000d / seconds : 0;
        _lastBytes = bytes;
        _lastElapsed = elapsed;

        var stats = new StreamStats
        {
            Frames = Long("frame"),
            Fps = Double("fps") ?? 0,
            TotalBytes = bytes,
            SendKbps = kbps,
            DroppedFrames = Long("drop_frames"),
            DuplicatedFrames = Long("dup_frames"),
            // "1.02x", or "N/A" before ffmpeg knows.
            Speed = _block.TryGetValue("speed", out var speed) ? ParseDouble(speed.TrimEnd('x')) : null
        };

        _block.Clear();
        return stats;
    }

    private long Long(string key) =>
        _block.TryGetValue(key, out var text) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
            ? value
            : 0;

    private double? Double(string key) => _block.TryGetValue(key, out var text) ? ParseDouble(text) : null;

    private static double? ParseDouble(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;
}
