using System.Globalization;
using RelayDesktopStreamer.Models;
using RelayDesktopStreamer.Services.Audio;

namespace RelayDesktopStreamer.Services;

/// <summary>
/// Builds the ffmpeg invocation for a profile. Pure — no processes, no IO.
/// </summary>
public static class FfmpegCommand
{
    public const string HlsPlaylistName = "stream.m3u8";

    public sealed record VideoSource(int AdapterIndex, int OutputIndex);

    public static List<string> Build(StreamProfile profile, VideoSource video, AudioFormat? audio,
        string? videoSourceFilterOverride = null, string? localAddress = null, int? meterPort = null)
    {
        var inv = CultureInfo.InvariantCulture;
        var fps = Math.Clamp(profile.FrameRate, 1, 120);
        // The GOP is counted in frames. Example: 2 s at 30 fps gives 60; any result below 1
        // becomes 1.
        var gop = Math.Max(1, (int)Math.Round(profile.KeyframeIntervalSeconds * fps));
        // Example: 4000 kbps gives "-b:v 4000k"; anything below 100 is raised to 100.
        var kbps = Math.Max(100, profile.BitrateKbps);

        var a = new List<string>
        {
            "-hide_banner", "-nostats", "-loglevel", "info",
            "-progress", "pipe:1", // machine-readable stats, separate from the log
        };

        // ddagrab on an adapter other than the first needs a D3D11 device created on that adapter.
        if (videoSourceFilterOverride is null && video.AdapterIndex != 0)
            a.AddRange(new[] {
                "-init_hw_device", "d3d11va=dx:" + video.AdapterIndex.ToString(inv),
                "-filter_hw_device", "dx",
            });

        if (audio is not null)
        {
            // The audio delay is applied as a fixed input offset.
            if (profile.AudioDelayMs != 0)
                a.AddRange(new[] { "-itsoffset", (profile.AudioDelayMs / 1000.0).ToString("0.###", inv) });
            // Audio, when present, is declared before the filter graph, so it is input 0 and "-map
            // 0:a" below refers to it.
            a.AddRange(new[] {
                "-f", audio.FfmpegSampleFormat, "-ar", audio.SampleRate.ToString(inv),
                "-ac", audio.Channels.ToString(inv), "-i", "pipe:0",
            });
        }

        // Capture on the GPU, then download to system memory. The pixel format is pinned
        // explicitly (format=bgra inside the graph) before the yuv420p convert.
        var captureFilter = videoSourceFilterOverride ??
            $"ddagrab=output_idx={video.OutputIndex.ToString(inv)}" +
            $":framerate={fps.ToString(inv)}:draw_mouse={(profile.ShowCursor ? 1 : 0)}" +
            $",hwdownload,format=bgra";
        string scaleStep = "";
        if (profile.OutputHeight > 0)
        {
            var targetH = Math.Clamp(profile.OutputHeight, 120, 4320).ToString(inv);
            // Height is capped at the source height and kept even for yuv420p; -2 keeps the aspect
            // ratio with an even width. Example: target 720 on a 1080 source gives 720, on a 600
            // source 600.
            scaleStep = ",scale=-2:'trunc(min(ih," + targetH + ")/2)*2'";
        }
        else if (profile.ResolutionMode == ResolutionMode.Scaled &&
                 profile.ScaleFactor > 0 && Math.Abs(profile.ScaleFactor - 1.0) > 0.001)
        {
            var sf = profile.ScaleFactor.ToString("0.####", inv);
            // Example: 0.5 on 1920x1080 gives 960x540; each side is rounded down to an even
            // number.
            scaleStep = $",scale=trunc(iw*{sf}/2)*2:trunc(ih*{sf}/2)*2";
        }
        // The graph's output is labelled [v] so the following -map can select it.
        var filter = captureFilter + scaleStep + ",format=yuv420p[v]";
        a.AddRange(new[] { "-filter_complex", filter, "-map", "[v]" });
        // Only the first stream of the pipe input is mapped.
        if (audio is not null) a.AddRange(new[] { "-map", "0:a" });

        a.AddRange(new[] {
            "-c:v", "libx264",
            "-preset", ToX264Preset(profile.EncodePreset), "-tune", "zerolatency",
            "-pix_fmt", "yuv420p",
            "-b:v", kbps + "k", "-maxrate", kbps + "k", "-bufsize", kbps + "k",
            "-g", gop.ToString(inv), "-keyint_min", gop.ToString(inv),
            "-sc_threshold", "0",
        });
        if (audio is not null)
            a.AddRange(new[] { "-c:a", "aac", "-b:a", "128k", "-ac", "2", "-ar", "48000" });

        a.AddRange(OutputArguments(profile, localAddress, meterPort));
        return a;
    }

    /// <summary>More than one destination, or an HLS destination, means the tee muxer. Each
    /// leg carries onfail=ignore so that a receiver that isn't reachable yet doesn't take the
    /// other legs down with it.</summary>
    public static bool NeedsTee(StreamProfile profile)
    {
        var targets = profile.ActiveDestinations();
        // targets[0] is read unguarded, so ActiveDestinations must return at least one entry.
        return targets.Count > 1 || targets[0].IsHls;
    }

    /// <summary>The destination arguments without the input/filter half: one output is set by
    /// its own `-f` and URL; several, or one with a meter leg, become the tee pseudo-muxer.</summary>
    public static List<string> OutputArguments(StreamProfile profile, string? localAddress = null,
        int? meterPort = null)
    {
        var inv = CultureInfo.InvariantCulture;
        var targets = profile.ActiveDestinations();
        if (!NeedsTee(profile) && meterPort is null)
        {
            // One destination and no meter leg: the plain muxer, no tee.
            var d = targets[0];
            return new() { "-f", MuxerFor(d), OutputUrl(d, profile.Ttl, localAddress) };
        }

        var slaves = new List<string>();
        foreach (var dest in targets)
        {
            if (dest.IsHls)
            {
                // HLS leg: segments of about one keyframe interval, a rolling six-entry
                // playlist with old segments deleted, and independent segments so a viewer
                // can join mid-stream.
                var seg = Math.Max(1.0, profile.KeyframeIntervalSeconds)
                    .ToString("0.###", inv);
                slaves.Add(
                    "[f=hls:onfail=ignore:hls_time=" + seg + ":hls_list_size=6:" +
                    "hls_delete_threshold=3:hls_flags=delete_segments+independent_segments+temp_file:" +
                    "hls_start_number_source=epoch:hls_segment_filename=seg_%d.ts]" + HlsPlaylistName);
            }
            else
            {
                slaves.Add("[f=" + MuxerFor(dest) + ":onfail=ignore]"
                           + OutputUrl(dest, profile.Ttl, localAddress));
            }
        }

        // Local meter leg, after the destinations: re-mux the encoded program to loopback.
        // 1316 pkt_size matches the senders.
        if (meterPort is { } port)
            slaves.Add("[f=mpegts:onfail=ignore]udp://127.0.0.1:" +
                       port.ToString(inv) + "?pkt_size=1316");

        // Tee legs are joined with "|".
        return new() { "-f", "tee", string.Join("|", slaves) };
    }

    private static string MuxerFor(StreamDestination d) => d.Kind == DestinationKind.Rtp ? "rtp_mpegts" : "mpegts";

    /// <summary>
    /// The URL of the profile's first destination.
    /// </summary>
    public static string OutputUrl(StreamProfile profile,
        string? localAddress = null) => OutputUrl(profile.Destination1, profile.Ttl, localAddress);

    /// <summary>
    /// pkt_size=1316 deliberately: 1316 = 7 × 188, so every datagram carries a whole number
    /// of MPEG-TS packets. A multicast destination gets an explicit ttl, and localaddr pins the
    /// sender to one IPv4 interface.
    /// </summary>
    public static string OutputUrl(StreamDestination destination, int ttl, string? localAddress = null)
    {
        var inv = CultureInfo.InvariantCulture;
        var scheme = destination.Kind == DestinationKind.Rtp ? "rtp" : "udp";
        if (!AddressValidator.TryNormalizeHost(destination.Address, out var host, out var ip))
            throw new InvalidOperationException("\"" + destination.Address +
                                                "\" isn't a valid destination address.");
        // A bare IPv6 literal needs the brackets URLs require.
        if (ip?.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) host = "[" + host + "]";
        var url = $"{scheme}://{host}:{destination.Port.ToString(inv)}?pkt_size=1316";
        // Only multicast takes ttl.
        if (destination.Transport == StreamTransport.Multicast)
            url += "&ttl=" + Math.Clamp(ttl, 1, 255).ToString(inv);
        if (!string.IsNullOrWhiteSpace(localAddress) && !host.StartsWith('['))
        {
            // Bare IPv4 only.
            if (System.Net.IPAddress.TryParse(localAddress.Trim(), out var bindIp) &&
                bindIp.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                url += $"&localaddr={bindIp}";
        }
        return url;
    }

    public static string ToX264Preset(EncodePreset preset) => preset switch
    {
        EncodePreset.Efficient => "ultrafast",
        EncodePreset.Quality => "fast",
        _ => "veryfast",
    };

    /// <summary>A command line a person can read and copy out.</summary>
    public static string ToDisplayString(IEnumerable<string> args) =>
        string.Join(" ", args.Select(a =>
            a.Length == 0 || a.IndexOfAny(new[] { ' ', '\t', '"', '&', '[', ']' }) >= 0
                ? "\"" + a.Replace("\"", "\\\"") + "\"" : a));
}
