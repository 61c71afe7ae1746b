namespace RelayDesktopStreamer.Models;

/// <summary>One snapshot of ffmpeg's progress output.</summary>
public sealed record StreamStats
{
    public long Frames { get; init; }
    public double Fps { get; init; }
    public long TotalBytes { get; init; }
    public double SendKbps { get; init; }
    public long DroppedFrames { get; init; }
    public long DuplicatedFrames { get; init; }

    /// <summary>Encoding speed against real time; null while ffmpeg reports N/A.</summary>
    public double? Speed { get; init; }
}

public sealed class StreamStateChangedEventArgs(StreamState state, string? message) : EventArgs
{
    public StreamState State { get; } = state;

    /// <summary>What went wrong, for <see cref="StreamState.Error"/>.</summary>
    public string? Message { get; } = message;
}
