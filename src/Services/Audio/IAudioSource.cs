using System.IO;

namespace RelayDesktopStreamer.Services.Audio;

/// <summary>The raw PCM layout an audio source writes, as ffmpeg's <c>-f/-ar/-ac</c> input options name it.</summary>
public sealed record AudioFormat(string FfmpegSampleFormat, int SampleRate, int Channels);

/// <summary>A sound device (or silence) that feeds raw PCM into ffmpeg's stdin.</summary>
public interface IAudioSource : IDisposable
{
    AudioFormat Format { get; }

    /// <summary>What is being streamed, for the log and Diagnostics.</summary>
    string Description { get; }

    /// <summary>Raised when the source runs into trouble mid-run; the message is short enough for a note.</summary>
    event EventHandler<string>? Problem;

    /// <summary>Starts writing PCM into <paramref name="output"/> at the real-time rate.</summary>
    void Start(Stream output);

    /// <summary>Stops writing, without waiting; <see cref="IDisposable.Dispose"/> releases the device.</summary>
    void RequestStop();

    /// <summary>The highest sample level (0 to 1) since the last call.</summary>
    double TakePeakLevel();
}

/// <summary>A sound device that couldn't be opened; the message says why, for the person streaming.</summary>
public sealed class AudioCaptureException(string message, Exception? inner = null) : Exception(message, inner);
