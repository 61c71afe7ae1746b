/*
 * Pins the ffmpeg argument lists that FfmpegCommand builds: the capture filter, the hardware
 * device and audio inputs, the encoder settings, and the output muxer or tee. Several assertions
 * index fixed slices of the list, so reordering arguments in Build breaks them even where ffmpeg
 * would accept the new order.
 */
using RelayDesktopStreamer.Models;
using RelayDesktopStreamer.Services;
using RelayDesktopStreamer.Services.Audio;

namespace RelayDesktopStreamer.Tests;

public class FfmpegCommandTests
{
    /// <summary>
    /// The first value picks the D3D11 device and the second the ddagrab output, as the (1, 2) case
    /// shows with "dx:1" and "output_idx=2". With both 0 the expected list has no -init_hw_device.
    /// </summary>
    private static readonly FfmpegCommand.VideoSource FirstOutput = new(0, 0);

    [Fact]
    public void OneMulticastDestinationIsAPlainMuxerWithTtlAndSendAddress()
    {
        var profile = new StreamProfile { Ttl = 4, UseRtp = true };

        var args = FfmpegCommand.Build(profile, FirstOutput, null, localAddress: "192.0.2.7");

        Assert.Equal(["-f", "rtp_mpegts", "rtp://239.1.1.1:1234?pkt_size=1316&ttl=4&localaddr=192.0.2.7"], args[^3..]);
        Assert.Contains("ddagrab=output_idx=0:framerate=25:draw_mouse=1,hwdownload,format=bgra,format=yuv420p[v]", args);
        Assert.DoesNotContain("-init_hw_device", args);
        Assert.DoesNotContain("-i", args);
    }

    [Fact]
    public void UnicastGetsNoTtlAndIpv6IsBracketed()
    {
        var unicast = new StreamDestination { Address = "fd00::5", Port = 5000, Transport = StreamTransport.Unicast };

        // This IPv6 unicast URL carries neither the TTL of 8 nor the local address.
        Assert.Equal("udp://[fd00::5]:5000?pkt_size=1316", FfmpegCommand.OutputUrl(unicast, 8, "192.0.2.7"));
        Assert.Throws<InvalidOperationException>(() => FfmpegCommand.OutputUrl(new StreamDestination { Address = "a b" }, 1));
    }

    [Fact]
    public void SecondDestinationOrHlsMeansTeeWithAMeterLeg()
    {
        var profile = new StreamProfile
        {
            UseHls = true, HlsPort = 8081, KeyframeIntervalSeconds = 0.5,
            Destination2 = new StreamDestination { Enabled = true, Address = "239.2.2.2", Port = 5004 }
        };

        // Meter port 40000 adds a last tee leg of plain MPEG-TS to 127.0.0.1. With onfail=ignore
        // on every leg, ffmpeg's tee keeps the other legs going when one fails.
        var args = FfmpegCommand.OutputArguments(profile, meterPort: 40000);

        Assert.True(FfmpegCommand.NeedsTee(profile));
        Assert.Equal("tee", args[1]);
        var legs = args[2].Split('|');
        Assert.StartsWith("[f=hls:onfail=ignore:hls_time=1:", legs[0]);
        Assert.EndsWith("]stream.m3u8", legs[0]);
        Assert.Equal("[f=mpegts:onfail=ignore]udp://239.2.2.2:5004?pkt_size=1316&ttl=1", legs[1]);
        Assert.Equal("[f=mpegts:onfail=ignore]udp://127.0.0.1:40000?pkt_size=1316", legs[2]);

        profile.UseHls = false;
        profile.Destination2.Enabled = false;
        Assert.False(FfmpegCommand.NeedsTee(profile));
        // A single plain destination still gets the meter leg when a meter port is asked for.
        Assert.Equal("[f=mpegts:onfail=ignore]udp://127.0.0.1:40000?pkt_size=1316",
            FfmpegCommand.OutputArguments(profile, meterPort: 40000)[2].Split('|')[1]);
    }

    [Fact]
    public void EncodeSettingsAudioAndScaling()
    {
        var profile = new StreamProfile
        {
            FrameRate = 30, KeyframeIntervalSeconds = 2, BitrateKbps = 50, OutputHeight = 720,
            EncodePreset = EncodePreset.Quality, ShowCursor = false, AudioDelayMs = 250
        };

        // Worked numbers: 30 fps with 2 s keyframes gives -g 60, AudioDelayMs 250 becomes
        // -itsoffset 0.25, and the requested 50 kbps comes out as 100k.
        var args = FfmpegCommand.Build(profile, new FfmpegCommand.VideoSource(1, 2), new AudioFormat("f32le", 44100, 2));

        Assert.Equal(["-init_hw_device", "d3d11va=dx:1", "-filter_hw_device", "dx"], args[6..10]);
        Assert.Equal(["-itsoffset", "0.25", "-f", "f32le", "-ar", "44100", "-ac", "2", "-i", "pipe:0"], args[10..20]);
        // The height is kept when it is under 720, capped at 720 otherwise, and rounded down to
        // even; -2 lets ffmpeg choose an even width that keeps the aspect.
        Assert.Contains("ddagrab=output_idx=2:framerate=30:draw_mouse=0,hwdownload,format=bgra,scale=-2:'trunc(min(ih,720)/2)*2',format=yuv420p[v]", args);
        // Video is a filter, not an input, so the piped audio is input 0 and is mapped as 0:a two
        // places after the [v] label.
        Assert.Equal("0:a", args[args.IndexOf("[v]") + 2]);
        Assert.Equal("60", args[args.IndexOf("-g") + 1]);
        Assert.Equal("100k", args[args.IndexOf("-b:v") + 1]);
        Assert.Equal("fast", args[args.IndexOf("-preset") + 1]);

        profile.OutputHeight = 0;
        profile.ResolutionMode = ResolutionMode.Scaled;
        profile.ScaleFactor = 0.5;
        // A scale factor of 0.5 halves each side and rounds it down to even. The fourth argument
        // replaces ddagrab as the source filter.
        Assert.Contains("testsrc2,scale=trunc(iw*0.5/2)*2:trunc(ih*0.5/2)*2,format=yuv420p[v]",
            FfmpegCommand.Build(profile, FirstOutput, null, "testsrc2"));
    }

    [Fact]
    public void DisplayStringQuotesWhatAShellWouldSplit() =>
        Assert.Equal("-i \"a b\" \"\" \"[v]\" \"say \\\"hi\\\"\"", FfmpegCommand.ToDisplayString(["-i", "a b", "", "[v]", "say \"hi\""]));
}
