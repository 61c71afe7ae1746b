namespace RelayDesktopStreamer.Services;

/// <summary>The window's own settings, kept apart from the profiles in settings.json.</summary>
public class AppSettings
{
    public bool ShowGetStartedOnLaunch { get; set; } = true;
    public bool ResumeStreamingOnLaunch { get; set; }
    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; }

    /// <summary>Whether the "still running beside the clock" note has been shown once.</summary>
    public bool TrayHintShown { get; set; }

    public bool WasStreamingAtLastExit { get; set; }
    public string? LastStreamingProfileName { get; set; }
    public string? LastProfileName { get; set; }

    /// <summary>The window's normal (not maximized) bounds; null until it has been closed once.</summary>
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
}
