namespace RelayDesktopStreamer.Models;

/// <summary>A connected display, as the monitor picker shows it.</summary>
public sealed record MonitorInfo(string Id, string FriendlyName, int X, int Y, int Width, int Height, bool IsPrimary)
{
    /// <summary>"Monitor 1 (1920 × 1080, primary)".</summary>
    public string DisplayLabel => $"{FriendlyName} ({Width} × {Height}{(IsPrimary ? ", primary" : "")})";

    public override string ToString() => DisplayLabel;
}
