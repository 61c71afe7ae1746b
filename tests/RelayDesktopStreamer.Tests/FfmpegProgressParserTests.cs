/*
 * Feeds FfmpegProgressParser the key=value lines of ffmpeg's progress output. It returns null
 * until a progress= line ends a block, then returns that block's stats. The send rate comes from
 * the bytes and time since the previous block.
 */
using RelayDesktopStreamer.Services;

namespace RelayDesktopStreamer.Tests;

public class FfmpegProgressParserTests
{
    [Fact]
    public void ABlockBecomesStatsAtItsProgressLine()
    {
        var parser = new FfmpegProgressParser();
        foreach (var line in new[] { "frame=50", "fps=25.00", "total_size=250000", "dup_frames=2", "drop_frames=1", "speed=1.01x" })
        {
            Assert.Null(parser.Feed(line, TimeSpan.FromSeconds(2)));
        }

        var stats = parser.Feed("progress=continue", TimeSpan.FromSeconds(2))!;

        Assert.Equal(50, stats.Frames);
        Assert.Equal(25, stats.Fps);
        Assert.Equal(250000, stats.TotalBytes);
        Assert.Equal(1000, stats.SendKbps);   // 250000 bytes over 2 s
        Assert.Equal(2, stats.DuplicatedFrames);
        Assert.Equal(1, stats.DroppedFrames);
        Assert.Equal(1.01, stats.Speed);

        // The next block's rate is over the bytes and time since this one; N/A reads as unknown.
        parser.Feed("total_size=375000", TimeSpan.FromSeconds(3));
        parser.Feed("speed=N/A", TimeSpan.FromSeconds(3));
        var next = parser.Feed("progress=continue", TimeSpan.FromSeconds(3))!;
        // (375000 − 250000) bytes × 8 over the 1 s since the last block is again 1000 kbps. Frames
        // is 0 because this block had no frame= line.
        Assert.Equal(1000, next.SendKbps);
        Assert.Null(next.Speed);
        Assert.Equal(0, next.Frames);
    }

    [Fact]
    public void ExternalByteCountReplacesTotalSize()
    {
        // ExternalTotalBytes supplies the count in place of ffmpeg's N/A: 125000 bytes × 8 over 1
        // s gives 1000 kbps.
        var parser = new FfmpegProgressParser { ExternalTotalBytes = () => 125000 };
        parser.Feed("total_size=N/A", TimeSpan.FromSeconds(1));
        Assert.Null(parser.Feed("not a progress line", TimeSpan.FromSeconds(1)));

        var stats = parser.Feed("progress=end", TimeSpan.FromSeconds(1))!;

        Assert.Equal(125000, stats.TotalBytes);
        Assert.Equal(1000, stats.SendKbps);
    }
}
