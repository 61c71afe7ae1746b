using System.Diagnostics;
using System.IO;

namespace RelayDesktopStreamer.Services;

// Opens the operating handbook. Prefers the copy under AppContext.BaseDirectory over the
// online guide, so a locally installed Streamer reads its own manual.
public static class GuideLauncher
{
    public static string LocalGuidePath =>
        Path.Combine(AppContext.BaseDirectory, "Docs", "index.html");

    public static void Open()
    {
        // If the local copy is missing, the online guide is opened instead.
        var target = File.Exists(LocalGuidePath)
            ? LocalGuidePath
            : "https://www.privodor.com/relaydesktopstreamer/guide";
        try
        {
            // UseShellExecute lets the shell pick the default handler for both a file path and a
            // URL.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A launch failure is only traced; Open never throws to its caller.
            Trace.WriteLine("[GuideLauncher] Couldn't open " + target + ": " + ex.Message);
        }
    }
}
