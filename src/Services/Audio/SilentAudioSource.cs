using System.Diagnostics;
using System.IO;

namespace RelayDesktopStreamer.Services.Audio;

/// <summary>
/// Feeds ffmpeg at the real-time rate until stopped: silence here, and for a capture device
/// whatever it has captured, padded with silence (see <see cref="Fill"/>), so ffmpeg never waits on audio.
/// </summary>
public class SilentAudioSource : IAudioSource
{
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(10);

    private volatile bool _stopRequested;
    private Thread? _pump;

    /// <summary>The engine's fallback when the chosen device can't be opened.</summary>
    public SilentAudioSource(string reason)
        : this(new AudioFormat("s16le", 48000, 2), $"Silence ({reason})")
    {
    }

    protected SilentAudioSource(AudioFormat format, string description)
    {
        Format = format;
        Description = description;
    }

    public AudioFormat Format { get; }
    public string Description { get; }
    public event EventHandler<string>? Problem;

    public void Start(Stream output)
    {
        _pump = new Thread(() => Pump(output)) { IsBackground = true, Name = "Audio pump" };
        _pump.Start();
    }

    /// <summary>Writes every byte due by now - the sample count follows a clock, not the device.</summary>
    private void Pump(Stream output)
    {
        int bytesPerSecond = Format.SampleRate * Format.Channels * BytesPerSample(Format.FfmpegSampleFormat);
        int blockAlign = bytesPerSecond / Format.SampleRate;
        var buffer = new byte[bytesPerSecond];
        var clock = Stopwatch.StartNew();
        long written = 0;

        try
        {
            while (!_stopRequested)
            {
                long due = (long)(clock.Elapsed.TotalSeconds * bytesPerSecond) / blockAlign * blockAlign - written;
                int count = (int)Math.Min(due, buffer.Length);
                if (count > 0)
                {
                    output.Write(buffer, 0, Fill(buffer, count));
                    output.Flush();
                    written += count;
                }

                Thread.Sleep(Tick);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // ffmpeg closed its stdin: it is stopping, and the engine reports why.
        }
    }

    /// <summary>Fills <paramref name="buffer"/> with <paramref name="count"/> bytes to send; here, silence.</summary>
    protected virtual int Fill(byte[] buffer, int count)
    {
        Array.Clear(buffer, 0, count);
        return count;
    }

    protected void RaiseProblem(string message) => Problem?.Invoke(this, message);

    protected static int BytesPerSample(string sampleFormat) => sampleFormat == "s16le" ? 2 : 4;

    public void RequestStop() => _stopRequested = true;

    public virtual double TakePeakLevel() => 0d;

    public virtual void Dispose()
    {
        RequestStop();
        _pump?.Join(TimeSpan.FromSeconds(1));
    }
}
