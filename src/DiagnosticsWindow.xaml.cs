using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RelayDesktopStreamer.Models;
using RelayDesktopStreamer.Services;

namespace RelayDesktopStreamer;

/// <summary>
/// A live look inside the running stream: what is being sent and where, the send
/// bitrate against the target, and the profile it was started with. Everything here
/// only reads from the engine - opening this window never changes what is being sent.
/// </summary>
public partial class DiagnosticsWindow : Window
{
    // Two minutes of per-second samples for the bitrate graph.
    private readonly StreamEngine _engine;
    private readonly DispatcherTimer _timer;
    private const int MaxSamples = 120;
    private readonly List<double> _bitrateSamplesKbps = new();

    // Value TextBlocks of the rows that update every tick, so the tick loop can update them
    // without re-scanning the panels every second. Null while the row doesn't exist for this
    // stream (e.g. audio off).
    private TextBlock? _uptimeValueText;
    private TextBlock? _sendBitrateValueText;
    private TextBlock? _sentValueText;
    private TextBlock? _fpsValueText;
    private TextBlock? _droppedValueText;
    private TextBlock? _speedValueText;
    private TextBlock? _audioLevelValueText;
    private TextBlock? _hlsViewersValueText;
    // What profile/audio/streaming state the rows were built for, so a tick that finds the
    // engine still on the SAME run leaves them alone instead of rebuilding.
    private (StreamProfile?, string?, bool)? _builtFor;

    public DiagnosticsWindow(StreamEngine engine)
    {
        InitializeComponent();
        _engine = engine;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
        // This first Tick runs before the timer starts, so the window opens already filled instead
        // of sitting blank for a second.
        Tick();
        _timer.Start();
    }

    // Maximize to the screen's work area, and keep this window out of screen capture.
    private void DiagnosticsWindow_SourceInitialized(object? sender, EventArgs e)
    {
        WorkAreaMaximize.Attach(this);
        Trace.WriteLine(WindowCaptureExclusion.TryExcludeFromCapture(this)
            ? "[DiagnosticsWindow] Capture exclusion accepted by Windows."
            : "[DiagnosticsWindow] Capture exclusion not applied - this window may appear in the outgoing stream.");
    }

    private void ShowInScreenshotsCheckBox_Changed(object? sender, RoutedEventArgs e)
        => WindowCaptureExclusion.SetExcludedFromCapture(this, ShowInScreenshotsCheckBox.IsChecked != true);

    /// <summary>
    /// Stopping the timer ends the once-per-second engine polling once the window is closed.
    /// </summary>
    private void DiagnosticsWindow_Closed(object? sender, EventArgs e) => _timer.Stop();
    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The session-info panel - what's running and when it stops - is static once built
    /// (it never reads live statistics), so it's built once per run rather than on every tick;
    /// only the uptime row below it keeps updating.
    /// </summary>
    private void BuildSessionInfo()
    {
        var profile = _engine.CurrentProfile;
        var monitor = _engine.CurrentMonitor;
        if (profile == null || monitor == null)
        {
            AddInfoRow(SessionInfoPanel, "Status", "Not currently streaming.");
            return;
        }

        AddInfoRow(SessionInfoPanel, "Profile", profile.Name);
        var destinations = profile.ActiveDestinations();
        for (var i = 0; i < destinations.Count; i++)
        {
            // The number suffix is added only when there is more than one destination. The copied
            // report always numbers them.
            AddInfoRow(SessionInfoPanel,
                destinations.Count == 1 ? "Destination" : $"Destination {i + 1}",
                DescribeDestination(destinations[i], profile));
        }
        AddInfoRow(SessionInfoPanel, "Send from", _engine.CurrentSendFrom ?? "Automatic (Windows routing)");
        AddInfoRow(SessionInfoPanel, "Monitor", monitor.DisplayLabel);
        AddInfoRow(SessionInfoPanel, "Encode",
            $"{profile.BitrateKbps} kbps target, {profile.FrameRate} fps, " +
            $"{(profile.OutputHeight > 0 ? $"{profile.OutputHeight}p" : "native size")}, " +
            $"{profile.EncodePreset} preset");
        AddInfoRow(SessionInfoPanel, "Keyframe every", $"{profile.KeyframeIntervalSeconds:0.#} sec");
        AddInfoRow(SessionInfoPanel, "Audio",
            !profile.IncludeAudio ? "Off" : (_engine.CurrentAudioDescription ?? "Starting…"));
        if (profile.IncludeAudio && profile.AudioDelayMs != 0)
            AddInfoRow(SessionInfoPanel, "Audio delay", $"{profile.AudioDelayMs} ms");
        // When both are set, a planned stop is shown in preference to the next auto-restart.
        if (profile.StopAfterDuration && _engine.PlannedStopAtUtc is { } plannedStop)
            AddInfoRow(SessionInfoPanel, "Stops at", FormatClockTime(plannedStop));
        else if (profile.AutoRestartEnabled && _engine.NextAutoRestartAtUtc is { } nextRestart)
            AddInfoRow(SessionInfoPanel, "Next restart", FormatClockTime(nextRestart));

        _uptimeValueText = AddInfoRow(SessionInfoPanel, "Uptime", "-");
    }

    /// <summary>Builds one "host:port (Transport, Multicast/Unicast[, TTL N])" line per active destination, e.g. "229.1.1.1:5004 (UDP, Multicast, TTL 2)".</summary>
    private static string DescribeDestination(StreamDestination d, StreamProfile profile)
    {
        if (d.IsHls)
            return "HLS at " + SendInterfaces.HlsUrl(d.Port, profile.SendInterfaceId).TrimEnd('/');
        var kind = d.Kind == DestinationKind.Rtp ? "RTP" : "UDP";
        return d.Transport == StreamTransport.Multicast
            ? $"{d.Address}:{d.Port} ({kind}, Multicast, TTL {profile.Ttl})"
            : $"{d.Address}:{d.Port} ({kind}, Unicast)";
    }

    /// <summary>
    /// Adds the live-statistics rows once per run - same panel-building vs. per-tick-update
    /// split as <see cref="BuildSessionInfo"/> above, so the 1s timer only updates stored
    /// TextBlock references and the bitrate graph instead of tearing down and recreating
    /// every row each tick.
    /// </summary>
    private void BuildLiveStatsRows()
    {
        // With no profile this counts as a single destination, so the label drops "(each)".
        var multipleDestinations = (_engine.CurrentProfile?.ActiveDestinations().Count ?? 1) > 1;
        _sendBitrateValueText = AddInfoRow(LiveStatsPanel, multipleDestinations ? "Send bitrate (each)" : "Send bitrate", "-");
        _sentValueText = AddInfoRow(LiveStatsPanel, "Sent", "-");
        _fpsValueText = AddInfoRow(LiveStatsPanel, "Frame rate", "-");
        _droppedValueText = AddInfoRow(LiveStatsPanel, "Dropped / repeated", "-");
        _speedValueText = AddInfoRow(LiveStatsPanel, "Encoder speed", "-");
        // Only while the profile sends audio.
        if (_engine.CurrentProfile?.IncludeAudio == true)
            _audioLevelValueText = AddInfoRow(LiveStatsPanel, "Audio level", "-");
        // Only shown while a profile actually has an HLS destination.
        _hlsViewersValueText = _engine.CurrentProfile?.ActiveDestinations().Any(d => d.IsHls) == true
            ? AddInfoRow(LiveStatsPanel, "HLS viewers", "-")
            : null;
    }

    /// <summary>
    /// Rebuilds both panels whenever the engine's current run differs from what those
    /// panels were last built for - a different profile, a different audio source, or the
    /// streaming state changing. Only rebuilds on an actual difference - see
    /// <see cref="_builtFor"/>.
    /// </summary>
    private void RebuildIfRunChanged()
    {
        var current = (_engine.CurrentProfile, _engine.CurrentAudioDescription, _engine.State == StreamState.Streaming);
        // Tuple equality compares each element with ==, so the profile is matched as
        // StreamProfile's == defines it and the audio description by string value. Any change in
        // the three parts triggers a full rebuild.
        if (_builtFor is { } built && built == current)
            return;
        // A new profile starts a fresh bitrate graph.
        bool profileChanged = !_builtFor.HasValue || !ReferenceEquals(_builtFor.Value.Item1, current.Item1);
        _builtFor = current;

        SessionInfoPanel.Children.Clear();
        LiveStatsPanel.Children.Clear();
        // These three are set only on some paths in the builders, so they must be nulled here.
        // Otherwise a row from the previous run would keep being written after its panel was
        // cleared. The other live-row fields are always reassigned by BuildLiveStatsRows.
        _uptimeValueText = null; _audioLevelValueText = null; _hlsViewersValueText = null;
        BuildSessionInfo();
        BuildLiveStatsRows();

        if (profileChanged && _bitrateSamplesKbps.Count > 0)
        {
            _bitrateSamplesKbps.Clear();
            RedrawGraph();
        }
    }

    private void Tick()
    {
        RebuildIfRunChanged();
        var streaming = _engine.State == StreamState.Streaming;
        NotStreamingText.Visibility = streaming ? Visibility.Collapsed : Visibility.Visible;
        LiveStatsPanel.Visibility = streaming ? Visibility.Visible : Visibility.Collapsed;
        if (_uptimeValueText != null)
            _uptimeValueText.Text = _engine.StreamingStartedAtUtc is { } startedAt
                ? FormatElapsed(DateTime.UtcNow - startedAt)
                : "-";

        // Passing null when not streaming clears the graph history, so a later run starts from an
        // empty plot.
        UpdateLiveStats(streaming ? _engine.GetStatistics() : null);
    }

    /// <summary>Patches each live-rows stored TextBlock's value in place and adds the per-second sample to the bitrate graph - see BuildLiveStatsRows() above.</summary>
    private void UpdateLiveStats(StreamStats? stats)
    {
        if (stats == null)
        {
            if (_bitrateSamplesKbps.Count > 0)
            {
                _bitrateSamplesKbps.Clear();
                RedrawGraph();
            }
            return;
        }
        var warnBrush = (Brush)FindResource("WarningBrush");
        var textBrush = (Brush)FindResource("TextBrush");
        // The null-forgiving operators hold because Tick always runs RebuildIfRunChanged first,
        // and BuildLiveStatsRows always assigns these fields, whatever the state.
        _sendBitrateValueText!.Text = $"{stats.SendKbps:0} kbit/s";
        if (_hlsViewersValueText is not null && _engine.HlsViewerCount is { } hlsViewerCount)
            // Combined send to them all = each full destination bitrate * viewer count - the
            // number an operator actually needs to check against a provider cap.
            _hlsViewersValueText.Text = hlsViewerCount == 0
                ? "None right now"
                : $"{hlsViewerCount} (about {(stats.SendKbps * hlsViewerCount) / 1000.0:0.#} Mbit/s in total)";
        _sentValueText!.Text = $"{FormatBytes(stats.TotalBytes)} ({stats.Frames:N0} frames)";
        _fpsValueText!.Text = $"{stats.Fps:0.#} fps (target {_engine.CurrentProfile?.FrameRate ?? 0})";
        _droppedValueText!.Text = $"{stats.DroppedFrames:N0} / {stats.DuplicatedFrames:N0}";
        _droppedValueText.Foreground = stats.DroppedFrames > 0 ? warnBrush : textBrush;
        _speedValueText!.Text = stats.Speed is { } speed ? $"{speed:0.00}x" : "-";
        // A null Speed fails the relational pattern, so an unknown speed stays in the normal
        // brush. Only a known value below 0.97x, meaning the encoder is falling behind real time,
        // is flagged.
        _speedValueText.Foreground = stats.Speed is < 0.97 ? warnBrush : textBrush;
        if (_audioLevelValueText != null)
        {
            var peakLinear = _engine.TakeAudioPeakLevel();
            // Genuine digital silence reads -inf dB on a plain 20*log10 conversion - rendered as "-inf dB"
            // literally, reads like a bug, not "nothing's playing". Treated as its own state below instead.
            if (peakLinear <= 0.00001)
            {
                _audioLevelValueText.Text = "silent (nothing playing)";
                _audioLevelValueText.Foreground = (Brush)FindResource("MutedTextBrush");
            }
            else
            {
                var db = 20 * Math.Log10(peakLinear);
                // Map -60..0 dB onto a 20-slot bar - purely cosmetic, clamped at both ends.
                var barFill = (int)Math.Round(Math.Clamp((db + 60) / 60, 0, 1) * 20);
                // The bar is left-aligned and padded to 20 characters, so the dB figure stays in
                // the same column as the bar grows and shrinks.
                _audioLevelValueText.Text = $"{new string('|', barFill),-20}  {db:0} dB";
                _audioLevelValueText.Foreground = textBrush;
            }
        }

        // Keep only the last MaxSamples samples for the graph's fixed-width window.
        _bitrateSamplesKbps.Add(stats.SendKbps);
        // Removing from the front is fine at this size. At most one element over MaxSamples is
        // ever held.
        if (_bitrateSamplesKbps.Count > MaxSamples)
            _bitrateSamplesKbps.RemoveAt(0);
        RedrawGraph();
    }

    private void GraphCanvas_SizeChanged(object? sender, SizeChangedEventArgs e) => RedrawGraph();

    /// <summary>
    /// Rescales against whichever is larger - the target bitrate or the window's own
    /// observed peak, both with the same 15% headroom, always above zero (so an empty or
    /// flat-at-zero window still gets a sane scale instead of dividing by nothing).
    /// </summary>
    private void RedrawGraph()
    {
        var width = GraphCanvas.ActualWidth;
        var height = GraphCanvas.ActualHeight;
        // Before layout, or while the canvas is collapsed, its size is 0. Drawing is skipped, and
        // SizeChanged redraws once a real size exists.
        if (width <= 0 || height <= 0) return;

        var target = _engine.CurrentProfile?.BitrateKbps ?? 0;
        var observedMax = _bitrateSamplesKbps.Count > 0 ? _bitrateSamplesKbps.Max() : 0;
        // Example: a target of 2000 with an observed peak of 2500 scales to 2875. With no target
        // and no samples, the floor of 1 keeps the division below finite.
        var scaleMax = Math.Max(1, Math.Max(target, observedMax) * 1.15);

        var points = new PointCollection();
        for (var i = 0; i < _bitrateSamplesKbps.Count; i++)
        {
            // X is spaced for a full MaxSamples window. Sample 119 lands at the right edge, so a
            // partly filled history occupies only the left part of the canvas and grows rightward.
            var x = width * i / (MaxSamples - 1.0);
            // Canvas Y grows downward, so values are subtracted from the height to plot higher
            // rates higher up.
            var y = height - (height * _bitrateSamplesKbps[i] / scaleMax);
            points.Add(new Point(x, y));
        }
        BitrateLine.Points = points;

        if (target > 0)
        {
            var targetY = height - (height * target / scaleMax);
            TargetLine.X1 = 0; TargetLine.X2 = width;
            TargetLine.Y1 = targetY; TargetLine.Y2 = targetY;
            TargetLine.Visibility = Visibility.Visible;
            TargetLineLabel.Text = $"target {target} kbps";
            Canvas.SetLeft(TargetLineLabel, 4);
            // The label sits 13 units above the target line. It is clamped at 0 so it stays inside
            // the canvas when the target is near the top.
            Canvas.SetTop(TargetLineLabel, Math.Max(0, targetY - 13));
            TargetLineLabel.Visibility = Visibility.Visible;
        }
        else
        {
            TargetLine.Visibility = Visibility.Collapsed;
            TargetLineLabel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Builds the same information the rows above show, as plain text, for pasting into
    /// an issue report or chat - intentionally not a file-save dialog: this is for
    /// getting something pasted, not saved.
    /// </summary>
    private void CopyDiagnosticsButton_Click(object? sender, RoutedEventArgs e)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Relay Desktop Streamer diagnostics");
        sb.AppendLine(DateTime.UtcNow.ToString("u", System.Globalization.CultureInfo.InvariantCulture));
        sb.AppendLine();

        var profile = _engine.CurrentProfile;
        var monitor = _engine.CurrentMonitor;
        if (profile == null || monitor == null)
        {
            sb.AppendLine("Not currently streaming.");
        }
        else
        {
            sb.AppendLine($"Profile: {profile.Name}");
            var destinations = profile.ActiveDestinations();
            for (var i = 0; i < destinations.Count; i++)
                sb.AppendLine($"Destination {i + 1}: {DescribeDestination(destinations[i], profile)}");
            // Only added when the engine reports a viewer count.
            if (_engine.HlsViewerCount is { } hlsViewerCount)
                sb.AppendLine($"HLS viewers: {hlsViewerCount}");
            sb.AppendLine($"Send from: {_engine.CurrentSendFrom ?? "Automatic (Windows routing)"}");
            sb.AppendLine($"Monitor: {monitor.DisplayLabel}");
            sb.AppendLine($"Encode: {profile.BitrateKbps} kbps target, {profile.FrameRate} fps, " +
                          $"{(profile.OutputHeight > 0 ? $"{profile.OutputHeight}p" : "native size")}, " +
                          $"keyframe every {profile.KeyframeIntervalSeconds:0.#}s, {profile.EncodePreset} preset");
            sb.AppendLine($"Audio: {(!profile.IncludeAudio ? "off" : (_engine.CurrentAudioDescription ?? "starting"))}" +
                          $"{(profile.IncludeAudio && profile.AudioDelayMs != 0 ? $", delay {profile.AudioDelayMs} ms" : "")}");
            // Only added once the engine has a start time. Before that there is no uptime to show.
            if (_engine.StreamingStartedAtUtc is { } startedAt)
                sb.AppendLine($"Uptime: {FormatElapsed(DateTime.UtcNow - startedAt)}");
            var stats = _engine.GetStatistics();
            if (stats != null)
            {
                sb.AppendLine();
                sb.AppendLine($"Send bitrate: {stats.SendKbps:0} kbit/s");
                sb.AppendLine($"Sent: {FormatBytes(stats.TotalBytes)} ({stats.Frames:N0} frames)");
                sb.AppendLine($"Frame rate: {stats.Fps:0.#} fps");
                sb.AppendLine($"Dropped: {stats.DroppedFrames:N0}, Repeated: {stats.DuplicatedFrames:N0}");
                sb.AppendLine($"Encoder speed: {(stats.Speed is { } speed ? $"{speed:0.00}x" : "-")}");
            }
        }
        sb.AppendLine();
        sb.AppendLine($"Engine log: {StreamEngine.LogPath}");

        try
        {
            // The clipboard can throw if another process holds it open. The catch keeps that from
            // escaping the click handler, and the "Copied!" feedback is then skipped.
            Clipboard.SetText(sb.ToString());
            // A brief "Copied!" confirmation, then back - gives the operator feedback
            // without a modal dialog.
            var original = CopyDiagnosticsButton.Content;
            CopyDiagnosticsButton.Content = "Copied!";
            // Each click creates its own timer, which stops itself after restoring the button text
            // once.
            var revertTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            revertTimer.Tick += (_, _) =>
            {
                CopyDiagnosticsButton.Content = original;
                revertTimer.Stop();
            };
            revertTimer.Start();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[DiagnosticsWindow] Clipboard copy failed: {ex}");
        }
    }

    private void OpenLogFolderButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // This creates the folder if it is missing, so the shell has something to open before
            // anything has been logged. It is a no-op if the folder already exists.
            Directory.CreateDirectory(StreamEngine.LogDirectory);
            // UseShellExecute opens the folder in Explorer.
            Process.Start(new ProcessStartInfo(StreamEngine.LogDirectory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[DiagnosticsWindow] Couldn't open log folder: {ex}");
        }
    }

    /// <summary>
    /// Adds one "label value" row to a panel at panel build time (BuildSessionInfo/BuildLiveStatsRows)
    /// and returns its value TextBlock for the rows that need to update in place on every tick.
    /// </summary>
    private static TextBlock AddInfoRow(Panel panel, string label, string value)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var labelBlock = new TextBlock
        {
            Text = label,
            Width = 120,
            Foreground = Application.Current.TryFindResource("MutedTextBrush") as Brush ?? Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(labelBlock, Dock.Left);
        var valueBlock = new TextBlock
        {
            Text = value,
            Foreground = Application.Current.TryFindResource("TextBrush") as Brush ?? Brushes.White,
            TextWrapping = TextWrapping.Wrap,
        };
        row.Children.Add(labelBlock);
        row.Children.Add(valueBlock);
        panel.Children.Add(row);
        return valueBlock;
    }

    /// <summary>Shows a DateTime the engine holds in UTC as this machine's own short clock time.</summary>
    private static string FormatClockTime(DateTime utc) => utc.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>mm:ss under an hour, h:mm:ss from there on, in whole hours (25:00:00 after a day).</summary>
    private static string FormatElapsed(TimeSpan span) => span.TotalHours >= 1
        ? $@"{(int)span.TotalHours}:{span:mm\:ss}"
        : span.ToString(@"mm\:ss");

    /// <summary>Binary-scaled, one decimal.</summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        double value = bytes;
        int i = 0;
        // Example: 1536 bytes becomes "1.5 KB". Scaling stops at GB, so larger totals stay in GB,
        // such as 5120 GB.
        while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        return $"{value:0.#} {units[i]}";
    }
}
