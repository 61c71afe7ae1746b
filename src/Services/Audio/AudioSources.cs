using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace RelayDesktopStreamer.Services.Audio;

public enum AudioSourceKind
{
    /// <summary>What an output device plays (loopback).</summary>
    Output,
    /// <summary>A microphone or other input.</summary>
    Microphone
}

/// <summary>One entry of the sound picker; <see cref="Id"/> is what a profile saves.</summary>
public sealed record AudioSourceOption(string Id, string Name, AudioSourceKind Kind, bool IsStereoMix)
{
    public override string ToString() => Name;
}

/// <summary>The sound devices a stream can take its audio from.</summary>
public static class AudioSources
{
    /// <summary>
    /// "Computer sound" (the default output's loopback) first, then each output and input device.
    /// When the devices can't be listed, only "Computer sound" is offered.
    /// </summary>
    public static List<AudioSourceOption> List()
    {
        var options = new List<AudioSourceOption> { new("loopback:default", "Computer sound", AudioSourceKind.Output, false) };

        try
        {
            using var devices = new MMDeviceEnumerator();
            foreach (var device in devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                options.Add(new AudioSourceOption("loopback:" + device.ID, device.FriendlyName, AudioSourceKind.Output, false));
            }

            foreach (var device in devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                options.Add(new AudioSourceOption("input:" + device.ID, device.FriendlyName, AudioSourceKind.Microphone,
                    device.FriendlyName.Contains("Stereo Mix", StringComparison.OrdinalIgnoreCase)));
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[AudioSources] Couldn't list the sound devices: {ex.Message}");
            options.RemoveRange(1, options.Count - 1);
        }

        return options;
    }

    public static AudioSourceKind KindOf(string id) =>
        id.StartsWith("input:", StringComparison.Ordinal) ? AudioSourceKind.Microphone : AudioSourceKind.Output;
}
