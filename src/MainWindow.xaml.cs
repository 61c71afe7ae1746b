/*
 * Runs the main window of a screen streamer: it edits stream profiles, checks two destinations,
 * and drives a StreamEngine through start, stop and its state changes. The controls hold a working
 * copy of the selected profile. BindProfileToFields loads a profile into them, and ApplyFieldsTo
 * writes them back; these run when the selection changes, when profiles are added or copied, and
 * on close. Engine events arrive on other threads and go through the Dispatcher to
 * OnStreamStateChanged, which updates the button, the status ticker, the live dot, the tray and
 * the resume retries. Settings are read in the constructor and profiles on Loaded; SaveState
 * writes both once, on close or session end, guarded by _closing.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using RelayDesktopStreamer.Models;
using RelayDesktopStreamer.Services;
using RelayDesktopStreamer.Services.Audio;
using System.Linq;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using Debug = System.Diagnostics.Debug;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using System.Windows.Input;
using System.Windows.Media;
using System.Net.NetworkInformation;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MouseButton = System.Windows.Input.MouseButton;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace RelayDesktopStreamer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads and writes the profile list. LoadState loads it, and SaveState saves it together with
    /// the settings.
    /// </summary>
    private readonly ProfileStore _profileStore = new();
    private readonly SettingsStore _settingsStore = new();
    /// <summary>
    /// The single engine this window starts and stops. Its State is the source for IsStreamRunning,
    /// the tray text and the status line.
    /// </summary>
    private readonly StreamEngine _streamEngine = new();

    /// <summary>
    /// A one-second timer that rewrites the status line while streaming. It is created on first use
    /// and reused for later runs.
    /// </summary>
    private DispatcherTimer? _statusTicker;
    /// <summary>
    /// Set when the Streaming state arrives, and used by the ticker to show elapsed time when there
    /// is no planned stop.
    /// </summary>
    private DateTime _streamStartedUtc;
    /// <summary>
    /// Shows whether the pulse storyboard was begun, so StopLiveDot stops it only when it is
    /// running.
    /// </summary>
    private bool _liveDotActive;
    private DiagnosticsWindow? _diagnosticsWindow;
    /// <summary>
    /// The index of the selected profile in this list is kept in _selectedProfileIndex; -1 means no
    /// profile's fields are on screen.
    /// </summary>
    private List<StreamProfile> _profiles = new();
    private AppSettings _settings = new();
    /// <summary>
    /// The profile whose values the fields currently show. ProfileComboBox_SelectionChanged writes
    /// the fields back into this index before it moves it.
    /// </summary>
    private int _selectedProfileIndex = -1;
    /// <summary>
    /// Set when Windows is ending the session, so Closing skips the stop-streaming prompt.
    /// </summary>
    private bool _sessionEnding;
    /// <summary>
    /// Suppresses the startup and minimize-to-tray checkbox handlers while the code sets those
    /// boxes itself.
    /// </summary>
    private bool _loadingStartupState;
    /// <summary>
    /// Whether editing is allowed, i.e. not during a run. RefreshDestinations uses it for the
    /// destination rows, which also depend on each row's own on switch.
    /// </summary>
    private bool _fieldsEnabled = true;

    private DestinationFields? _dest1;
    private DestinationFields? _dest2;
    /// <summary>
    /// True while AddressTextBox_LostFocus rewrites a pasted address, so the text-changed handler
    /// doesn't treat those writes as user edits.
    /// </summary>
    private bool _tidying;
    /// <summary>
    /// Flags that add warnings to the status line for the rest of the current run. They are reset
    /// when the next run starts.
    /// </summary>
    private bool _destinationProblemThisRun;
    private bool _audioProblemThisRun;

    /// <summary>~60 seconds at most: a PC that's slow to come out of sleep often can't even see
    /// its network card for a short while after waking.</summary>
    private const int MaxResumeAttempts = 6;
    /// <summary>
    /// True from a resume-on-launch until it either streams, runs out of attempts or is cancelled.
    /// While it is set, Error schedules a retry and Idle leaves the saved streaming flag alone.
    /// </summary>
    private bool _resuming;
    /// <summary>
    /// The number of resume attempts made so far. It is compared with MaxResumeAttempts.
    /// </summary>
    private int _resumeAttempts;
    private DispatcherTimer? _resumeRetryTimer;

    /// <summary>True once the real shutdown has already run, so a re-entrant Closing isn't double-saved.</summary>
    private bool _closing;

    // The tray icon and what the window was last like open, for hiding to the tray and reopening.
    private TrayIcon? _tray;
    /// <summary>
    /// The last non-minimized state. OpenFromTray restores to it, and SaveWindowBounds uses it to
    /// record "maximized" for a window minimized from maximized.
    /// </summary>
    private WindowState _lastOpenState = WindowState.Normal;

    /// <summary>The monitor the loaded profile refers to but that isn't connected - kept as a
    /// placeholder rather than a substitute, so the profile isn't silently rewritten the next time
    /// it's saved. Null when the profile's monitor was connected, or the profile has none.</summary>
    private MonitorInfo? _monitorKeptForMissing;

    /// <summary>
    /// The order matters. Settings are loaded first so RestoreWindowBounds can use them. The
    /// destination rows are built before anything binds a profile to them. Profiles themselves are
    /// loaded only on Loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        _settings = _settingsStore.Load();

        // This runs before the window is shown, so the saved position and size take effect when it
        // first appears.
        RestoreWindowBounds();
        InitDestinations();
        ResolutionComboBox.ItemsSource = ResolutionOptions.ToList();
        DurationUnitComboBox.ItemsSource = Enum.GetValues(typeof(DurationUnit));
        EncodePresetComboBox.ItemsSource = Enum.GetValues(typeof(EncodePreset));
        // Both lists are filled here. Binding a profile can then select a saved device or adapter
        // in them, or add a placeholder for one.
        RefreshAudioDeviceList();
        RefreshSendFromList();
        // NetworkChange events are static and fire on other threads. Each handler only queues a
        // rebuild of the send-from list on the UI thread.
        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        // The static NetworkChange subscriptions are removed on Closed, so the closed window is no
        // longer referenced by them.
        Closed += (_, _) =>
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        };

        // State changes are handled synchronously with Invoke, so the UI has applied each state
        // before the engine's thread goes on. The two problem notes are queued with InvokeAsync.
        _streamEngine.StateChanged += (_, e) => Dispatcher.Invoke(() => OnStreamStateChanged(e));
        _streamEngine.AudioProblem += (_, message) => Dispatcher.InvokeAsync(() => ShowAudioProblem(message));
        _streamEngine.DestinationProblem += (_, message) => Dispatcher.InvokeAsync(() => ShowDestinationProblem(message));

        StateChanged += (_, _) =>
        {
            UpdateMaximizeRestoreIcon();
            OnWindowStateChanged();
        };
        UpdateMaximizeRestoreIcon();
        // WorkAreaMaximize needs the window handle, which exists only from SourceInitialized
        // onward.
        SourceInitialized += (_, _) => WorkAreaMaximize.Attach(this);
        Loaded += (_, _) => LoadState();
        Closing += MainWindow_Closing;
        if (Application.Current is { } app)
        {
            // Saves before Windows ends the session. _sessionEnding lets the Closing that may
            // follow skip its prompt, and SaveState's _closing guard makes it skip the second
            // save.
            app.SessionEnding += (_, _) =>
            {
                _sessionEnding = true;
                SaveState();
            };
        }
    }

    /// <summary>
    /// Starting counts as running, so closing or exiting during a start also asks before stopping.
    /// </summary>
    private bool IsStreamRunning
        => _streamEngine.State is StreamState.Streaming or StreamState.Starting;

    /// <summary>
    /// Asks before a close would stop a running stream, then saves everything. Cancelling the
    /// prompt cancels the close, and nothing is saved.
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // SaveState has already run, from session end or an earlier close, so the close goes ahead
        // without another save or prompt.
        if (_closing)
        {
            return;
        }

        if (!_sessionEnding && IsStreamRunning)
        {
            var prompt = new PromptWindow("Stop streaming?", "A stream is running. Closing Relay Desktop Streamer stops it.",
                null,
                "Stop and close");

            // The prompt is owned by the window only when it is on screen. A hidden or minimized
            // owner would leave the prompt hard to find.
            if (IsVisible && WindowState != WindowState.Minimized)
            {
                prompt.Owner = this;
            }
            else
            {
                // Closed from the tray: there's no visible window to sit over.
                prompt.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                prompt.Topmost = true;
            }

            // A null result, from closing the prompt, counts as a refusal along with an explicit
            // cancel.
            if (prompt.ShowDialog() != true)
            {
                e.Cancel = true;
                return;
            }
        }

        // SaveState also stops the engine if it is running, so the prompt's "Stop and close" is
        // carried out here.
        SaveState();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void MinimizeLink_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void MaximizeRestoreButton_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void CloseButton_Click(object sender, RoutedEventArgs e)
        => Close();

    private void UpdateMaximizeRestoreIcon()
    {
        // The maximized glyph draws two overlapping squares for "restore"; otherwise it draws one
        // square for "maximize".
        MaximizeRestoreIcon.Data = WindowState == WindowState.Maximized
            ? Geometry.Parse("M0,2 L8,2 L8,10 L0,10 Z M2,2 L2,0 L10,0 L10,8 L8,8")
            : Geometry.Parse("M0,0 L10,0 L10,10 L0,10 Z");
        MaximizeRestoreButton.ToolTip = WindowState == WindowState.Maximized ? "Restore" : "Maximize";
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it with the default browser.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A link that can't be opened is only logged. The event is still marked handled, so
            // nothing else tries to navigate.
            Trace.WriteLine($"[MainWindow] Couldn't open {e.Uri}: {ex}");
        }
        e.Handled = true;
    }

    private void AboutLink_Click(object sender, RoutedEventArgs e)
        => new AboutWindow { Owner = this }.ShowDialog();

    private void GetStartedLink_Click(object sender, RoutedEventArgs e)
        => ShowGetStarted();

    private void GuideLink_Click(object sender, RoutedEventArgs e)
        => GuideLauncher.Open();

    private void ShowGetStarted()
    {
        // The dialog reports changes to its show-on-launch box through this callback, which saves
        // the settings straight away rather than waiting for close.
        new GetStartedWindow(_settings.ShowGetStartedOnLaunch, on =>
        {
            _settings.ShowGetStartedOnLaunch = on;
            _settingsStore.Save(_settings);
        }) { Owner = this }.ShowDialog();
    }

    private void DiagnosticsLink_Click(object sender, RoutedEventArgs e)
    {
        // Only one diagnostics window exists at a time. A window that is still loaded is brought
        // forward instead of opening another.
        if (_diagnosticsWindow is { IsLoaded: true })
        {
            _diagnosticsWindow.Activate();
            return;
        }

        // The window is opened modeless, so it can sit beside the main window while a stream runs.
        _diagnosticsWindow = new DiagnosticsWindow(_streamEngine) { Owner = this };
        _diagnosticsWindow.Show();
    }

    private void DurationLimitCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        DurationValuePanel.IsEnabled = DurationLimitCheckBox.IsChecked == true;
    }

    private void AutoRestartCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        AutoRestartValuePanel.IsEnabled = AutoRestartCheckBox.IsChecked == true;
    }

    private void ResumeOnLaunchCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        // This only changes the in-memory settings. They are written to disk by SaveState or by
        // the next settings save.
        _settings.ResumeStreamingOnLaunch = ResumeOnLaunchCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Selects the option whose Height matches, where 0 means Native. A height not in the list is
    /// added as a new option labelled with it, so 900 becomes "900p" and stays selectable instead
    /// of falling back.
    /// </summary>
    private void SelectResolution(int height)
    {
        // If the ItemsSource isn't a List, the built-in options are used as a starting point.
        if (ResolutionComboBox.ItemsSource is not List<ResolutionOption> options)
        {
            options = ResolutionOptions.ToList();
        }

        var match = options.FirstOrDefault(o => o.Height == height);

        if (match is null)
        {
            match = new ResolutionOption(height, $"{height}p");
            // A new list is assigned, rather than adding to the old one, so the ComboBox picks up
            // the added option.
            options = options.Append(match).ToList();
            ResolutionComboBox.ItemsSource = options;
        }

        ResolutionComboBox.SelectedItem = match;
    }

    /// <summary>
    /// Tries to change the Windows startup registration. The setting is stored only if Windows
    /// accepted the change.
    /// </summary>
    private void StartWithWindowsCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingStartupState)
        {
            return;
        }

        bool enable = StartWithWindowsCheckBox.IsChecked == true;

        if (!StartupRegistration.SetEnabled(enable))
        {
            // Windows refused the change - so the box is reset to what's actually set in
            // Windows rather than what was just clicked.
            _loadingStartupState = true;
            StartWithWindowsCheckBox.IsChecked = StartupRegistration.IsEnabled();
            _loadingStartupState = false;

            // During a run the status line belongs to the stream, so the message is shown only
            // when idle or after an error.
            if (_streamEngine.State is StreamState.Idle or StreamState.Error)
            {
                StatusText.Text = "Windows wouldn't let the app change its startup setting.";
                StatusText.Foreground = (Brush)FindResource("WarningBrush");
            }
            return;
        }

        _settings.StartWithWindows = enable;
    }

    // ---- Destinations ------------------------------------------------------

    private void InitDestinations()
    {
        // Each row gets its own list instance. With a shared list, the two ComboBoxes could follow
        // each other's selection through a shared collection view.
        Dest1TypeComboBox.ItemsSource = DestinationTypes.ToList();
        Dest2TypeComboBox.ItemsSource = DestinationTypes.ToList();
        TransportComboBox.ItemsSource = Enum.GetValues(typeof(StreamTransport));
        Dest2TransportComboBox.ItemsSource = Enum.GetValues(typeof(StreamTransport));

        // Ties each on-screen row to a DestinationFields object, so validation, captions, binding
        // and reading work the same way for both. Only the second row has an EnabledBox; with
        // none, the first is treated as always on.
        _dest1 = new DestinationFields
        {
            Number = 1,
            Type = Dest1TypeComboBox,
            Address = AddressTextBox,
            Port = PortTextBox,
            HlsPort = Dest1HlsPortTextBox,
            Transport = TransportComboBox,
            NetworkPanel = Dest1NetworkPanel,
            HlsPanel = Dest1HlsPanel,
            Caption = Dest1CaptionText,
        };
        _dest2 = new DestinationFields
        {
            Number = 2,
            Type = Dest2TypeComboBox,
            Address = Dest2AddressTextBox,
            Port = Dest2PortTextBox,
            HlsPort = Dest2HlsPortTextBox,
            Transport = Dest2TransportComboBox,
            NetworkPanel = Dest2NetworkPanel,
            HlsPanel = Dest2HlsPanel,
            Caption = Dest2CaptionText,
            EnabledBox = Dest2EnabledCheckBox
        };

        // Until a profile says otherwise, the first destination is on by default.
        var defaults = new StreamDestination();
        _dest1.Bind(new StreamDestination { Enabled = true, Address = "239.1.1.1" }, 1234, 8080);
        // The second destination gets a fresh StreamDestination's own values, with 8080 as its HLS
        // port, until a profile is bound.
        _dest2.Bind(defaults, defaults.Port, 8080);
        RefreshDestinations();
    }

    /// <summary>
    /// Runs on every text change in a destination field and re-lays out both rows, because either
    /// row's caption can depend on the other.
    /// </summary>
    private void DestinationField_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_tidying)
        {
            // A fixed problem shouldn't linger once it's edited away.
            foreach (var d in new[] { _dest1, _dest2 })
            {
                // Only the address and port boxes clear the row's note. A Problem from the engine
                // is not cleared here and stays for the rest of the run.
                if (d is not null && (sender == d.Address || sender == d.Port))
                {
                    d.Note = null;
                }
            }
        }

        RefreshDestinations();
    }

    private void DestinationType_Changed(object sender, SelectionChangedEventArgs e)
        => RefreshDestinations();

    private void Dest2EnabledCheckBox_Changed(object sender, RoutedEventArgs e)
        => RefreshDestinations();

    private void SendFromComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => RefreshDestinations();

    /// <summary>
    /// Tidies a pasted address when its box loses focus. The matching row is found by reference,
    /// and any other sender is ignored.
    /// </summary>
    private void AddressTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var d = sender == _dest1?.Address ? _dest1 : sender == _dest2?.Address ? _dest2 : null;
        if (d is null)
        {
            return;
        }

        // Receiver apps hand out "udp://@239.1.1.1:1234" - tidy that up here rather than
        // rejecting it, so the address box and its port always match.
        if (AddressValidator.TidyPasted(d.Address.Text) is not { } tidied)
        {
            return;
        }

        // Each Text assignment below raises DestinationField_Changed. _tidying stops those calls
        // from treating them as user edits, and the finally block makes sure the flag is cleared
        // even if an assignment throws.
        _tidying = true;
        try
        {
            d.Address.Text = tidied.Address;

            if (tidied.Port is { } port)
            {
                d.Port.Text = port.ToString();
            }

            // A scheme in the pasted text also sets the row's type: RTP when IsRtp is true, UDP
            // when false. The type is left alone when the paste has no scheme.
            if (tidied.IsRtp is { } isRtp)
            {
                var kind = isRtp ? DestinationKind.Rtp : DestinationKind.Udp;
                d.Type.SelectedItem = (d.Type.ItemsSource as IEnumerable<DestinationTypeOption>)?.FirstOrDefault(o => o.Kind == kind);
            }

            // The note tells the user that their text was changed. It stays until they edit the
            // address or port again.
            d.Note = tidied.Port is null
                ? "Tidied the pasted address."
                : "Tidied the pasted address and moved its port across.";
        }
        finally
        {
            _tidying = false;
        }

        RefreshDestinations();
    }

    /// <summary>How a destination's own fields are checked, including for the second one being the
    /// same as - or an HLS duplicate of - the first.</summary>
    private AddressValidationResult ValidateDestination(DestinationFields d, DestinationFields other)
    {
        if (!d.IsOn)
        {
            return AddressValidationResult.Ok;
        }

        if (d.IsHls)
        {
            // One HLS destination is all there is a point to: it serves everyone watching.
            if (d.Number == 2 && other.IsHls)
            {
                return new AddressValidationResult(AddressSeverity.Blocking,
                    "Only one destination can be HLS.",
                    "Both destinations are set to HLS. One HLS destination already serves every viewer, so a second adds nothing. Set one of them to UDP or RTP.");
            }

            return AddressValidator.ValidateHlsPort(d.WebPort);
        }

        // Multicast is passed on when that transport is chosen, so the validator can judge the
        // address for it.
        var result = AddressValidator.ValidateDestination(d.Address.Text, d.NetworkPort, d.TransportValue == StreamTransport.Multicast);

        // A duplicate is checked only on the second row, only if its own check didn't already
        // block, and only when the first row isn't HLS. The addresses are trimmed and compared
        // ignoring case, so " Host:1234" and "host:1234" count as the same.
        if (result.Severity != AddressSeverity.Blocking
            && d.Number == 2
            && !other.IsHls
            && string.Equals(d.Address.Text.Trim(), other.Address.Text.Trim(), StringComparison.OrdinalIgnoreCase)
            && d.NetworkPort == other.NetworkPort)
        {
            return new AddressValidationResult(AddressSeverity.Blocking, "Same address and port as the first destination.", null);
        }

        return result;
    }

    /// <summary>The first destination that won't work, for Start to refuse on.</summary>
    private string? FirstBlockingDestinationProblem()
    {
        if (_dest1 is null || _dest2 is null)
        {
            return null;
        }

        foreach (var (d, other, label) in new[] { (_dest1, _dest2, "Send to"), (_dest2, _dest1, "Also to") })
        {
            var result = ValidateDestination(d, other);
            if (result is not null && result.Severity == AddressSeverity.Blocking)
            {
                return $"{label}: {result.Message}";
            }
        }

        return null;
    }

    /// <summary>Re-lays-out both destination rows and their captions.</summary>
    private void RefreshDestinations()
    {
        if (_dest1 is null || _dest2 is null)
        {
            // Change handlers can fire while the XAML loads, before InitDestinations has created
            // the rows, so those calls do nothing.
            return;
        }

        foreach (var d in new[] { _dest1, _dest2 })
        {
            var other = ReferenceEquals(d, _dest1) ? _dest2 : _dest1;

            d.NetworkPanel.Visibility = d.IsHls ? Visibility.Collapsed : Visibility.Visible;
            d.HlsPanel.Visibility = d.IsHls ? Visibility.Visible : Visibility.Collapsed;
            d.Transport.Visibility = d.IsHls ? Visibility.Collapsed : Visibility.Visible;

            bool editable = _fieldsEnabled && d.IsOn;
            foreach (var control in new Control[] { d.Type, d.Address, d.Port, d.HlsPort, d.Transport })
            {
                control.IsEnabled = editable;
            }

            if (d.EnabledBox is not null)
            {
                // The second row's on switch follows only _fieldsEnabled. Otherwise a row switched
                // off could never be switched back on.
                d.EnabledBox.IsEnabled = _fieldsEnabled;
            }

            UpdateCaption(d, other);
        }
    }

    /// <summary>What the destination points at right now, and anything worth warning about.</summary>
    private void UpdateCaption(DestinationFields d, DestinationFields other)
    {
        var label = d.Caption;
        // The caption is reset every time, so inlines, tooltip or colour from an earlier state
        // don't carry over.
        label.Inlines.Clear();
        label.ToolTip = null;
        label.Foreground = (Brush)FindResource("MutedTextBrush");

        if (!d.IsOn)
        {
            return;
        }

        if (d.Problem is not null)
        {
            label.Text = d.Problem;
            label.Foreground = (Brush)FindResource("WarningBrush");
            return;
        }

        var state = ValidateDestination(d, other);

        // Blocking messages use the stop colour and warnings the warning colour. The Detail text
        // goes in the tooltip.
        if (state.Severity != AddressSeverity.Ok)
        {
            label.Text = state.Message ?? string.Empty;
            label.ToolTip = state.Detail;
            label.Foreground = (Brush)FindResource(state.Severity == AddressSeverity.Blocking ? "StopBrush" : "WarningBrush");
            return;
        }

        if (d.IsHls)
        {
            const string FirewallNote =
                "The first time you start an HLS stream, Windows Firewall may ask whether to allow " +
                "Relay Desktop Streamer on your network. Choose Allow, or other devices won't be able to connect. " +
                "The address works while the stream is running.";

            // The viewer URL depends on the selected send-from adapter, which is why changing that
            // selection refreshes the destinations.
            string url = SendInterfaces.HlsUrl(d.WebPort, (SendFromComboBox.SelectedItem as SendInterfaceOption)?.Id);

            label.Inlines.Add(new Run("Viewers open "));
            var link = new Hyperlink(new Run(url.TrimEnd('/')));
            // The link is made clickable only when the URL parses as absolute. Otherwise it still
            // shows, as plain text.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                link.NavigateUri = uri;
                link.RequestNavigate += Hyperlink_RequestNavigate;
            }
            label.Inlines.Add(link);
            label.Inlines.Add(new Run(" in a web browser. Each viewer takes its own copy, so it suits a handful of devices, not a whole site. Windows Firewall may ask for permission when you start: choose Allow."));

            // Estimates the bandwidth for ten viewers, using the bitrate box or 4000 if its text
            // doesn't parse. At 4000 kbps this gives 4000 × 10 / 1000 = 40 Mbit/s.
            int bitrate = int.TryParse(BitrateTextBox.Text, out int kbps) ? kbps : 4000;
            label.ToolTip =
                "HLS is for web browsers, phones and tablets. This PC serves the stream itself, and every device watching pulls its own copy: " +
                $"at {bitrate:N0} kbps, 10 viewers is about {bitrate * 10 / 1000d:0.#} Mbit/s leaving this PC. " +
                "That's fine for a handful of devices. For screens across a whole site, multicast UDP reaches any number of receivers with one copy.\n\n" +
                "HLS runs several seconds behind live - that's how the format works.\n\n" +
                "There's no password: anyone on your network who has the address can watch while the stream is running.\n\n" +
                FirewallNote;
            return;
        }

        // The tidy note appears only for a row that passed validation and isn't HLS. The other
        // cases return earlier.
        if (d.Note is not null)
        {
            label.Text = d.Note;
        }
    }

    /// <summary>Where a failure from the encode pipeline belongs.</summary>
    private void ShowDestinationProblem(string message)
    {
        var d = message.StartsWith("Destination 2", StringComparison.Ordinal) ? _dest2 : _dest1;

        if (d is null)
        {
            return;
        }

        // The Problem replaces that row's caption until the next Starting clears it or a profile
        // is bound.
        d.Problem = "Stopped - couldn't send here. The other destination is still streaming.";
        _destinationProblemThisRun = true;
        RefreshDestinations();

        // While streaming, the ticker is redrawn now so "one destination stopped" appears at once,
        // not at the next tick.
        if (_streamEngine.State == StreamState.Streaming)
        {
            UpdateStatusTicker();
        }
    }
    private void IncludeAudioCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        => AudioDevicePanel.IsEnabled = IncludeAudioCheckBox.IsChecked == true;

    /// <summary>
    /// Rebuilds the device list but keeps the current selection by Id. If that device is gone,
    /// SelectAudioSource adds a placeholder for it.
    /// </summary>
    private void RefreshAudioDeviceList()
    {
        string? selected = (AudioDeviceComboBox.SelectedItem as AudioSourceOption)?.Id;
        AudioDeviceComboBox.ItemsSource = AudioSources.List().ToList();
        SelectAudioSource(selected);
    }

    /// <summary>
    /// A null id means the default loopback source. An id not in the list gets a "not connected"
    /// placeholder, so the profile keeps its saved device instead of being switched to another.
    /// </summary>
    private void SelectAudioSource(string? id)
    {
        id ??= "loopback:default";

        var options = AudioDeviceComboBox.ItemsSource as List<AudioSourceOption> ?? AudioSources.List().ToList();
        var match = options.FirstOrDefault(o => o.Id == id);

        if (match is null)
        {
            match = new AudioSourceOption(id, "Saved device - not connected right now", AudioSources.KindOf(id), false);
            options = options.Append(match).ToList();
        }

        // The list is assigned again even when nothing was added, so the placeholder case and the
        // normal case end the same way.
        AudioDeviceComboBox.ItemsSource = options;
        AudioDeviceComboBox.SelectedItem = match;
        UpdateAudioCaption();
    }

    private void AudioDeviceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateAudioCaption();

    /// <summary>
    /// Sets the helper text for the chosen source. The checks run in order, so Stereo Mix comes
    /// before microphone, microphone before the default loopback, and any other output device falls
    /// to the last message.
    /// </summary>
    private void UpdateAudioCaption()
    {
        var option = AudioDeviceComboBox.SelectedItem as AudioSourceOption;
        AudioHelperText.Foreground = (Brush)FindResource("MutedTextBrush");

        if (option?.IsStereoMix == true)
        {
            AudioHelperText.Text = "Works, but usually quieter: Stereo Mix picks up sound after Windows' volume and its own recording level. \"Computer sound\" streams the same thing at full level.";
            AudioHelperText.Foreground = (Brush)FindResource("WarningBrush");
            return;
        }

        if (option?.Kind == AudioSourceKind.Microphone)
        {
            // A microphone that Windows blocks for desktop apps gets the warning instead of the
            // plain description.
            if (MicrophonePrivacy.IsBlockedForDesktopApps())
            {
                AudioHelperText.Text = "Windows is blocking desktop apps from using microphones. Turn on Settings > Privacy & security > Microphone > \"Let desktop apps access your microphone\", or pick \"Computer sound\" instead.";
                AudioHelperText.Foreground = (Brush)FindResource("WarningBrush");
                return;
            }

            AudioHelperText.Text = "Streams this microphone or input.";
            return;
        }

        if (option?.Id == "loopback:default")
        {
            AudioHelperText.Text = "Streams everything you'd hear from this PC - music, video, system sounds. Nothing to set up in Windows.";
            return;
        }

        AudioHelperText.Text = "Streams everything playing on this output device.";
    }

    private void ShowAudioProblem(string message)
    {
        // The flag keeps "no audio" in the status line for the rest of the run. It is cleared when
        // the next run starts.
        _audioProblemThisRun = true;

        AudioHelperText.Text = message;
        AudioHelperText.Foreground = (Brush)FindResource("WarningBrush");

        if (_streamEngine.State == StreamState.Streaming)
        {
            // The ticker rewrites the whole status line every second, so it also has to know
            // about a note that turns up later in the run.
            UpdateStatusTicker();
        }
    }

    private void AudioRefreshButton_Click(object sender, RoutedEventArgs e)
        => RefreshAudioDeviceList();

    /// <summary>
    /// Raised on a network thread, so the rebuild is queued on the UI thread.
    /// </summary>
    private void OnNetworkChanged(object? sender, EventArgs e)
        => Dispatcher.InvokeAsync(RefreshSendFromList);

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        => Dispatcher.InvokeAsync(RefreshSendFromList);

    /// <summary>
    /// Rebuilds the adapter list and reselects the previous one by Id. If it has gone, its name is
    /// carried into the placeholder.
    /// </summary>
    private void RefreshSendFromList()
    {
        var selected = SendFromComboBox.SelectedItem as SendInterfaceOption;
        SendFromComboBox.ItemsSource = SendInterfaces.List();
        SelectSendInterface(selected?.Id, selected?.Name);
    }

    /// <summary>
    /// With no id the first option is chosen. Ids match ignoring case. An unknown id becomes a
    /// placeholder such as "Saved adapter - not connected right now" when there is no name, so its
    /// Id is kept and written back.
    /// </summary>
    private void SelectSendInterface(string? id, string? name)
    {
        var options = SendFromComboBox.ItemsSource as List<SendInterfaceOption> ?? SendInterfaces.List();

        SendInterfaceOption selected;

        if (string.IsNullOrEmpty(id))
        {
            selected = options[0];
        }
        else
        {
            var match = options.FirstOrDefault(o => string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase));

            if (match is null)
            {
                match = new SendInterfaceOption(id, (name ?? "Saved adapter") + " - not connected right now", name);
            }

            selected = match;

            if (!options.Contains(selected))
            {
                options = options.Append(selected).ToList();
            }
        }

        SendFromComboBox.ItemsSource = options;
        SendFromComboBox.SelectedItem = selected;
    }

    /// <summary>
    /// Saves the fields into the outgoing profile before loading the new one, so switching profiles
    /// keeps edits. The range checks skip the -1 and out-of-range indexes left by deletes and by
    /// empty selections.
    /// </summary>
    private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_selectedProfileIndex >= 0 && _selectedProfileIndex < _profiles.Count)
        {
            ApplyFieldsTo(_profiles[_selectedProfileIndex]);
        }

        _selectedProfileIndex = ProfileComboBox.SelectedIndex;

        if (_selectedProfileIndex >= 0 && _selectedProfileIndex < _profiles.Count)
        {
            BindProfileToFields(_profiles[_selectedProfileIndex]);
        }
    }

    private void ProfileMenuButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's context menu below the button on a normal click, not only on
        // right-click.
        var button = (Button)sender;
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    private void NewProfileMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var prompt = new PromptWindow("New profile", "Name for the new profile:", "New profile",
            "OK")
        {
            Owner = this
        };

        if (prompt.ShowDialog() != true)
        {
            return;
        }

        string name = prompt.ResponseText.Trim();

        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        // Saves edits to the current profile before the new one is selected, because selecting it
        // binds its defaults over the fields.
        CommitCurrentFields();

        var profile = new StreamProfile { Name = name };
        _profiles.Add(profile);
        RefreshProfileList(profile);
    }

    private void DuplicateProfileMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedProfileIndex < 0 || _selectedProfileIndex >= _profiles.Count)
        {
            return;
        }

        // Fields are committed before cloning, so the copy includes edits not yet written back.
        CommitCurrentFields();
        var source = _profiles[_selectedProfileIndex];

        var prompt = new PromptWindow("Duplicate profile", "Name for the copy:", source.Name + " copy",
            "OK")
        {
            Owner = this
        };

        if (prompt.ShowDialog() != true)
        {
            return;
        }

        string name = prompt.ResponseText.Trim();

        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        var copy = Clone(source);
        copy.Name = name;

        _profiles.Add(copy);
        RefreshProfileList(copy);
    }

    private void RenameProfileMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedProfileIndex < 0 || _selectedProfileIndex >= _profiles.Count)
        {
            return;
        }

        var profile = _profiles[_selectedProfileIndex];

        var prompt = new PromptWindow("Rename profile", "New name:", profile.Name,
            "OK")
        {
            Owner = this
        };

        if (prompt.ShowDialog() != true)
        {
            return;
        }

        string name = prompt.ResponseText.Trim();

        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        // The rename changes the list entry in place. RefreshProfileList then rebuilds the names
        // shown and reselects it.
        profile.Name = name;
        RefreshProfileList(profile);
    }

    private void DeleteProfileMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // This rule is checked before the selection, so the last profile can never be removed. It
        // also lets _profiles[0] below assume the list is not empty.
        if (_profiles.Count <= 1)
        {
            new PromptWindow("Can't delete", "At least one profile has to remain.",
                null,
                "OK")
            { Owner = this }.ShowDialog();
            return;
        }

        if (_selectedProfileIndex < 0 || _selectedProfileIndex >= _profiles.Count)
        {
            return;
        }

        var profile = _profiles[_selectedProfileIndex];

        var confirm = new PromptWindow("Delete profile", $"Delete \"{profile.Name}\"? This can't be undone.",
            null,
            "Delete")
        {
            Owner = this
        };

        if (confirm.ShowDialog() != true)
        {
            return;
        }

        _profiles.RemoveAt(_selectedProfileIndex);
        // Cleared before reselecting, so the selection handler doesn't write the deleted profile's
        // fields into whichever profile now sits at its old index.
        _selectedProfileIndex = -1;

        RefreshProfileList(_profiles[0]);
    }

    /// <summary>
    /// The ComboBox holds names, not profiles. Setting SelectedIndex raises the selection handler,
    /// which binds the chosen profile.
    /// </summary>
    private void RefreshProfileList(StreamProfile select)
    {
        ProfileComboBox.ItemsSource = _profiles.Select(p => p.Name).ToList();
        ProfileComboBox.SelectedIndex = _profiles.IndexOf(select);
    }

    private void CommitCurrentFields()
    {
        if (_selectedProfileIndex >= 0 && _selectedProfileIndex < _profiles.Count)
        {
            ApplyFieldsTo(_profiles[_selectedProfileIndex]);
        }
    }

    /// <summary>
    /// Makes a deep copy by a JSON round trip, so the copy shares no nested objects, such as
    /// destinations, with the source. Only what System.Text.Json serializes is copied.
    /// </summary>
    private static StreamProfile Clone(StreamProfile source)
    {
        string json = System.Text.Json.JsonSerializer.Serialize(source);
        return System.Text.Json.JsonSerializer.Deserialize<StreamProfile>(json)!;
    }

    // ---- State -------------------------------------------------------------

    private void LoadState()
    {
        _profiles = _profileStore.Load();

        if (_profiles.Count == 0)
        {
            // With no saved profiles, one named "Default" is created, so there is always a profile
            // to bind and delete keeps at least one.
            _profiles.Add(new StreamProfile { Name = "Default" });
        }

        MonitorComboBox.ItemsSource = MonitorEnumerator.GetMonitors();
        // The first monitor is selected before any profile is bound. A profile whose monitor is
        // missing then keeps this monitor as its placeholder.
        MonitorComboBox.SelectedIndex = 0;

        ProfileComboBox.ItemsSource = _profiles.Select(p => p.Name).ToList();

        // A saved name that no longer exists gives -1 from FindIndex and falls back to the first
        // profile.
        int restoredIndex = _settings.LastProfileName is not null
            ? _profiles.FindIndex(p => p.Name == _settings.LastProfileName)
            : 0;
        ProfileComboBox.SelectedIndex = restoredIndex >= 0 ? restoredIndex : 0;

        ResumeOnLaunchCheckBox.IsChecked = _settings.ResumeStreamingOnLaunch;

        // The box shows what Windows actually has registered, and the setting is made to match it
        // rather than the other way round.
        StartupRegistration.RefreshPath();
        _loadingStartupState = true;
        StartWithWindowsCheckBox.IsChecked = StartupRegistration.IsEnabled();
        _loadingStartupState = false;
        _settings.StartWithWindows = StartWithWindowsCheckBox.IsChecked == true;

        // Set without running the box's change handler, which would write the setting straight back.
        _loadingStartupState = true;
        MinimizeToTrayCheckBox.IsChecked = _settings.MinimizeToTray;
        _loadingStartupState = false;

        CreateTrayIcon();

        bool resumeRequested = false;

        // Resumes only when the user opted in and the app was streaming when it last exited. A
        // saved profile name that no longer exists means no resume.
        if (_settings.ResumeStreamingOnLaunch && _settings.WasStreamingAtLastExit)
        {
            int resumeIndex = _settings.LastStreamingProfileName is not null
                ? _profiles.FindIndex(p => p.Name == _settings.LastStreamingProfileName)
                : -1;

            if (resumeIndex >= 0)
            {
                ProfileComboBox.SelectedIndex = resumeIndex;
            }

            string? wantedMonitor = resumeIndex >= 0 ? _profiles[resumeIndex].MonitorId : null;
            var picked = MonitorComboBox.SelectedItem as MonitorInfo;
            // After binding, the selected monitor is the profile's own only if it is connected. A
            // profile with no monitor accepts whatever is selected; with no monitors at all,
            // nothing is available.
            bool monitorAvailable = picked is not null && (string.IsNullOrEmpty(wantedMonitor) || picked.Id == wantedMonitor);

            if (resumeIndex >= 0 && !monitorAvailable)
            {
                StatusText.Text = "Didn't resume streaming: the monitor this profile uses isn't connected.";
                StatusText.Foreground = (Brush)FindResource("WarningBrush");
            }

            if (resumeIndex >= 0 && monitorAvailable)
            {
                resumeRequested = true;
                _resuming = true;
                _resumeAttempts = 0;
                // The first attempt runs at once. Further attempts come from the Error state
                // through ScheduleResumeRetryIfResuming.
                AttemptResume();
            }
        }

        // Started by Windows at sign-in rather than by someone opening it - don't throw a full
        // window on top of whatever they were doing.
        if (StartupRegistration.LaunchedByWindowsStartup)
        {
            WindowState = WindowState.Minimized;
        }

        // The get-started dialog is skipped when a resume is under way or Windows launched the app
        // at sign-in.
        if (_settings.ShowGetStartedOnLaunch && !resumeRequested && !StartupRegistration.LaunchedByWindowsStartup)
        {
            // Next wave, so the rest of the window (and its Loaded handlers) have already
            // settled before the dialog opens.
            Dispatcher.InvokeAsync(ShowGetStarted, DispatcherPriority.ApplicationIdle);
        }
    }

    /// <summary>
    /// Makes one resume start with the current fields and monitor. An exception is only logged;
    /// retries are scheduled from the engine's Error state, not here.
    /// </summary>
    private void AttemptResume()
    {
        if (!_resuming)
        {
            return;
        }

        var monitor = MonitorComboBox.SelectedItem as MonitorInfo;

        if (monitor is null)
        {
            // Without a monitor there is nothing to stream, so the resume ends for good.
            _resuming = false;
            return;
        }

        // Counted before Start, so the number includes an attempt that fails at once.
        _resumeAttempts++;

        try
        {
            _streamEngine.Start(CurrentProfileFromFields(), monitor);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[MainWindow] Resume-on-launch attempt {_resumeAttempts} failed: {ex.Message}");
        }
    }

    /// <summary>Called from the stream Error branch: if the attempt budget isn't spent, schedules
    /// the next attempt and returns a status note for the user; null otherwise (no retry in
    /// progress, or the budget is spent).</summary>
    private string? ScheduleResumeRetryIfResuming()
    {
        if (!_resuming)
        {
            return null;
        }

        if (_resumeAttempts >= MaxResumeAttempts)
        {
            _resuming = false;
            return null;
        }

        if (_resumeRetryTimer is null)
        {
            // The timer is created once. Its handler stops it before each attempt, so each Error
            // schedules exactly one next try.
            _resumeRetryTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            _resumeRetryTimer.Tick += (_, _) =>
            {
                _resumeRetryTimer.Stop();
                AttemptResume();
            };
        }
        // Stop then Start restarts the full ten-second wait even if the timer was already running.
        _resumeRetryTimer.Stop();
        _resumeRetryTimer.Start();

        return $"Trying again in 10 seconds (attempt {_resumeAttempts + 1} of {MaxResumeAttempts}).";
    }

    /// <summary>
    /// Used by Start/Stop, by streaming successfully and by SaveState. Any of these ends automatic
    /// retries.
    /// </summary>
    private void CancelResumeRetry()
    {
        _resuming = false;
        _resumeRetryTimer?.Stop();
    }

    /// <summary>
    /// Writes at once whether the app is streaming, so an unexpected exit still leaves the
    /// resume-on-launch flag correct. The profile name is recorded only when streaming starts.
    /// </summary>
    private void RememberStreamingState(bool streaming)
    {
        // The state change from Stop can land after the window has started closing - saving
        // here then would overwrite what SaveState just recorded.
        if (_closing)
        {
            return;
        }

        _settings.WasStreamingAtLastExit = streaming;

        if (streaming)
        {
            _settings.LastStreamingProfileName = ProfileComboBox.SelectedItem as string;
        }

        _settingsStore.Save(_settings);
    }

    /// <summary>
    /// Creates the tray icon and connects its three requests. If creation throws, _tray stays null,
    /// and the window falls back to a normal minimize.
    /// </summary>
    private void CreateTrayIcon()
    {
        try
        {
            _tray = new TrayIcon();
        }
        catch (Exception ex)
        {
            // Without a tray icon Minimize still works; only hiding to the tray is unavailable.
            Trace.WriteLine($"[MainWindow] Tray icon unavailable: {ex}");
            return;
        }

        _tray.OpenRequested += OpenFromTray;
        _tray.StartStopRequested += () => StartStopButton_Click(this, new RoutedEventArgs());
        _tray.ExitRequested += () =>
        {
            // Opens the window first, so the stop-streaming prompt in Closing is owned by a
            // visible window.
            if (IsStreamRunning)
            {
                OpenFromTray();
            }

            Close();
        };

        // The icon is disposed with the window, so it doesn't stay in the notification area.
        Closed += (_, _) => _tray?.Dispose();

        UpdateTray();
    }

    private void MinimizeToTrayCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingStartupState)
        {
            return;
        }

        _settings.MinimizeToTray = MinimizeToTrayCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Remembers each non-minimized state. On minimize, and only when the tray option is on and an
    /// icon exists, the window hides to the tray and shows a note.
    /// </summary>
    private void OnWindowStateChanged()
    {
        if (WindowState != WindowState.Minimized)
        {
            _lastOpenState = WindowState;
            return;
        }

        if (!_settings.MinimizeToTray || _tray is null)
        {
            return;
        }

        Hide();

        // While streaming, the note shows on every hide to the tray. The hint flag is still
        // recorded, so the idle note isn't shown later as well.
        if (_streamEngine.State == StreamState.Streaming)
        {
            if (!_settings.TrayHintShown)
            {
                _settings.TrayHintShown = true;
                _settingsStore.Save(_settings);
            }

            // The one running stream the user could quietly lose - so this is the note that earns its place.
            _tray.ShowNote("Relay Desktop Streamer is still streaming", "It's beside the clock, or under the ^ arrow. Double-click the icon to open it, or right-click it to stop streaming.");
            return;
        }

        // Nothing running: say where the app went, but only the first time.
        if (!_settings.TrayHintShown)
        {
            _settings.TrayHintShown = true;
            _settingsStore.Save(_settings);
            _tray.ShowNote("Relay Desktop Streamer is still running", "It's here beside the clock. Double-click the icon to open it again.");
        }
    }

    /// <summary>
    /// Show must come before the state change, because the window is hidden. It returns to
    /// maximized or normal, whichever it last was.
    /// </summary>
    private void OpenFromTray()
    {
        Show();

        if (WindowState == WindowState.Minimized)
        {
            WindowState = _lastOpenState;
        }

        Activate();
    }

    /// <summary>
    /// Updates the tray icon from the engine state. Starting and Streaming count as running;
    /// Starting and Stopping count as busy.
    /// </summary>
    private void UpdateTray()
    {
        if (_tray is null)
        {
            return;
        }

        var state = _streamEngine.State;
        bool running = state is StreamState.Starting or StreamState.Streaming;
        bool busy = state is StreamState.Starting or StreamState.Stopping;

        string status;

        if (state == StreamState.Streaming && _streamEngine.CurrentProfile is { } profile)
        {
            var targets = profile.ActiveDestinations().Select(d => d.IsHls ? "HLS" : $"{d.Address}:{d.Port}");
            status = "Streaming to " + string.Join(" + ", targets);
        }
        else
        {
            status = state switch
            {
                StreamState.Starting => "Starting…",
                StreamState.Stopping => "Stopping…",
                StreamState.Error => "Stopped with a problem",
                _ => "Idle"
            };
        }

        _tray.Update(running, busy, $"Relay Desktop Streamer - {status}");
    }

    // ---- Window position and size ------------------------------------------

    private void RestoreWindowBounds()
    {
        if (_settings.WindowLeft is { } left && _settings.WindowTop is { } top
            && _settings.WindowWidth is { } width && _settings.WindowHeight is { } height)
        {
            // A saved size below the window's own minimum is raised to it before checking
            // whether the position is still on a screen.
            width = Math.Max(MinWidth, width);
            height = Math.Max(MinHeight, height);

            var wanted = new Rect(left, top, width, height);
            var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);

            // Only some of it may be on screen (another monitor disconnected since last run),
            // so at least a quarter has to still land on one rather than merely intersecting with a pixel.
            Rect overlap = Rect.Intersect(wanted, virtualScreen);

            if (!overlap.IsEmpty && overlap.Width * overlap.Height >= wanted.Width * wanted.Height / 4)
            {
                // Manual before Left/Top/Width/Height go in, so CenterScreen doesn't move the
                // window away from its saved position.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
                Width = width;
                Height = height;
            }
        }

        // Maximized is applied even when the saved position was rejected. The window then
        // maximizes on whichever screen it opens on.
        if (_settings.WindowMaximized)
        {
            WindowState = WindowState.Maximized;
            // Before the window has a handle no StateChanged is raised, so it is remembered here.
            _lastOpenState = WindowState.Maximized;
        }
    }

    /// <summary>
    /// Copies the bounds into the settings. A maximized or minimized window saves its
    /// RestoreBounds. Empty, NaN or infinite positions are skipped, so the last good position is
    /// kept.
    /// </summary>
    private void SaveWindowBounds()
    {
        // In the normal state the live position is saved; maximized or minimized, the position
        // the window will return to.
        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;

        if (!bounds.IsEmpty && !double.IsNaN(bounds.Left) && !double.IsNaN(bounds.Top)
            && !double.IsInfinity(bounds.Left) && !double.IsInfinity(bounds.Top))
        {
            _settings.WindowLeft = bounds.Left;
            _settings.WindowTop = bounds.Top;
            _settings.WindowWidth = bounds.Width;
            _settings.WindowHeight = bounds.Height;
        }

        // A window minimized from maximized is saved as maximized, using _lastOpenState.
        _settings.WindowMaximized = WindowState == WindowState.Maximized
            || (WindowState == WindowState.Minimized && _lastOpenState == WindowState.Maximized);
    }

    /// <summary>
    /// Saves everything once. _closing is set first, so the Idle that follows Stop can't overwrite
    /// WasStreamingAtLastExit. The streaming state is recorded before Stop, for resume-on-launch.
    /// </summary>
    private void SaveState()
    {
        if (_closing)
        {
            return;
        }

        _closing = true;
        CancelResumeRetry();

        SaveWindowBounds();
        _settings.LastProfileName = ProfileComboBox.SelectedItem as string;

        _settings.WasStreamingAtLastExit = _streamEngine.State == StreamState.Streaming;
        if (_settings.WasStreamingAtLastExit)
        {
            _settings.LastStreamingProfileName = ProfileComboBox.SelectedItem as string;
        }

        // The fields are written back into the selected profile before the profile list is saved.
        CommitCurrentFields();
        _settingsStore.Save(_settings);
        _profileStore.Save(_profiles);

        if (IsStreamRunning)
        {
            _streamEngine.Stop();
        }
    }

    // ---- Binding -----------------------------------------------------------

    private void BindProfileToFields(StreamProfile profile)
    {
        _monitorKeptForMissing = null;

        if (!string.IsNullOrEmpty(profile.MonitorId)
            && MonitorComboBox.ItemsSource is IEnumerable<MonitorInfo> monitors
            && monitors.FirstOrDefault(m => m.Id == profile.MonitorId) is { } monitor)
        {
            MonitorComboBox.SelectedItem = monitor;
        }
        else if (!string.IsNullOrEmpty(profile.MonitorId))
        {
            // The profile refers to a monitor that isn't connected - remember what's selected
            // instead, so saving doesn't replace the profile's own monitor unless another is picked.
            _monitorKeptForMissing = MonitorComboBox.SelectedItem as MonitorInfo;
        }

        // Profiles saved before there were two destinations have no second one - it goes back to
        // what a fresh profile gets.
        var stored = profile.Destination2 ?? new StreamDestination();
        _dest1!.Bind(profile.Destination1, profile.Port, profile.HlsPort);
        // This mirrors DestinationFields.Read: an HLS second destination with Port 8081 gives 1234
        // in the port box and 8081 in the HLS box.
        _dest2!.Bind(stored, stored.IsHls ? 1234 : stored.Port, stored.IsHls ? stored.Port : 8080);

        SelectSendInterface(profile.SendInterfaceId, profile.SendInterfaceName);
        // Runs after SelectSendInterface, because the HLS caption's URL depends on the adapter
        // chosen.
        RefreshDestinations();
        BitrateTextBox.Text = profile.BitrateKbps.ToString();
        SelectResolution(profile.OutputHeight);
        FrameRateTextBox.Text = profile.FrameRate.ToString();
        TtlTextBox.Text = profile.Ttl.ToString();
        KeyframeIntervalTextBox.Text = profile.KeyframeIntervalSeconds.ToString();
        AudioDelayTextBox.Text = profile.AudioDelayMs.ToString();
        ShowCursorCheckBox.IsChecked = profile.ShowCursor;
        DurationLimitCheckBox.IsChecked = profile.StopAfterDuration;
        DurationValueTextBox.Text = profile.DurationValue.ToString();
        DurationUnitComboBox.SelectedItem = profile.DurationUnit;
        DurationValuePanel.IsEnabled = profile.StopAfterDuration;
        EncodePresetComboBox.SelectedItem = profile.EncodePreset;
        AutoRestartCheckBox.IsChecked = profile.AutoRestartEnabled;
        AutoRestartIntervalTextBox.Text = profile.AutoRestartIntervalHours.ToString();
        AutoRestartValuePanel.IsEnabled = profile.AutoRestartEnabled;
        IncludeAudioCheckBox.IsChecked = profile.IncludeAudio;
        SelectAudioSource(profile.AudioSourceId);
        AudioDevicePanel.IsEnabled = profile.IncludeAudio;
    }

    // ---- Streaming control -------------------------------------------------

    private void StartStopButton_Click(object sender, RoutedEventArgs e)
    {
        // A retry in progress is itself the "waiting" state this button could
        // otherwise catch in its gap between a failed start and the next attempt.
        CancelResumeRetry();

        // Starting counts here too, so the button can cancel a start in progress.
        if (_streamEngine.State is StreamState.Streaming or StreamState.Starting)
        {
            _streamEngine.Stop();
            return;
        }

        var monitor = MonitorComboBox.SelectedItem as MonitorInfo;

        if (monitor is null)
        {
            StatusText.Text = "Select a monitor first.";
            StatusText.Foreground = (Brush)FindResource("WarningBrush");
            return;
        }

        // Destinations are checked before the profile is built. A blocking problem leaves the
        // engine untouched.
        string? blocked = FirstBlockingDestinationProblem();
        if (blocked is not null)
        {
            // Refuse here rather than stopping mid-start a moment later.
            StatusText.Text = "Can't start. " + blocked;
            StatusText.Foreground = (Brush)FindResource("StopBrush");
            return;
        }

        var profile = CurrentProfileFromFields();

        try
        {
            _streamEngine.Start(profile, monitor);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[MainWindow] Start failed: {ex}");
            StatusText.Text = "Couldn't start streaming: " + ex.Message;
            StatusText.Foreground = (Brush)FindResource("StopBrush");
        }
    }

    /// <summary>
    /// Builds a throwaway profile from the fields, named after the selected profile or "New
    /// profile". The stored profile is not changed.
    /// </summary>
    private StreamProfile CurrentProfileFromFields()
    {
        var profile = new StreamProfile
        {
            Name = _selectedProfileIndex >= 0 && _selectedProfileIndex < _profiles.Count
                ? _profiles[_selectedProfileIndex].Name
                : "New profile"
        };

        ApplyFieldsTo(profile);
        return profile;
    }

    /// <summary>
    /// Copies every field into a profile. Text that doesn't parse gets a default: bitrate 4000,
    /// frame rate 25, TTL 1, keyframe 2 s, duration 30, restart 6 h. Ports outside 1–65535 become
    /// 1234 or 8080.
    /// </summary>
    private void ApplyFieldsTo(StreamProfile profile)
    {
        if (MonitorComboBox.SelectedItem is MonitorInfo monitor)
        {
            // That placeholder's own Id is how the profile says "the monitor it was saved against" -
            // only ever replace it with something else if the user has actually picked another monitor.
            if (_monitorKeptForMissing is null || !string.Equals(monitor.Id, _monitorKeptForMissing.Id, StringComparison.Ordinal)
                || string.IsNullOrEmpty(profile.MonitorId))
            {
                profile.MonitorId = monitor.Id;
            }
        }

        // The first destination is saved in the profile's top-level properties. The second is
        // saved as a StreamDestination through Read.
        var d = _dest1!;
        profile.Address = d.Address.Text.Trim();
        profile.Port = d.NetworkPort is >= 1 and <= 65535 ? d.NetworkPort : 1234;
        profile.Transport = d.TransportValue;
        profile.UseRtp = d.Kind == DestinationKind.Rtp;
        profile.UseHls = d.IsHls;
        profile.HlsPort = d.WebPort is >= 1 and <= 65535 ? d.WebPort : 8080;

        profile.Destination2 = _dest2!.Read();

        var sendFrom = SendFromComboBox.SelectedItem as SendInterfaceOption;
        profile.SendInterfaceId = sendFrom?.Id;
        profile.SendInterfaceName = sendFrom?.Name;

        profile.BitrateKbps = int.TryParse(BitrateTextBox.Text, out int bitrate) ? bitrate : 4000;
        profile.OutputHeight = (ResolutionComboBox.SelectedItem as ResolutionOption)?.Height ?? 0;
        profile.FrameRate = int.TryParse(FrameRateTextBox.Text, out int frameRate) ? frameRate : 25;
        profile.Ttl = int.TryParse(TtlTextBox.Text, out int ttl) ? ttl : 1;
        profile.KeyframeIntervalSeconds = double.TryParse(KeyframeIntervalTextBox.Text, out double keyframeInterval) ? keyframeInterval : 2;
        profile.ShowCursor = ShowCursorCheckBox.IsChecked ?? true;
        profile.StopAfterDuration = DurationLimitCheckBox.IsChecked == true;
        profile.DurationValue = int.TryParse(DurationValueTextBox.Text, out int durationValue) ? durationValue : 30;
        profile.DurationUnit = (DurationUnitComboBox.SelectedItem as DurationUnit?) ?? DurationUnit.Minutes;
        profile.EncodePreset = (EncodePresetComboBox.SelectedItem as EncodePreset?) ?? EncodePreset.Balanced;
        profile.AutoRestartEnabled = AutoRestartCheckBox.IsChecked == true;
        profile.AutoRestartIntervalHours = double.TryParse(AutoRestartIntervalTextBox.Text, out double restartHours) ? restartHours : 6;
        profile.IncludeAudio = IncludeAudioCheckBox.IsChecked == true;
        profile.AudioSourceId = (AudioDeviceComboBox.SelectedItem as AudioSourceOption)?.Id ?? "loopback:default";
        // Parsed values are clamped to ±2000 ms, so 3000 becomes 2000. Text that doesn't parse
        // becomes 0.
        profile.AudioDelayMs = int.TryParse(AudioDelayTextBox.Text, out int audioDelay) ? Math.Clamp(audioDelay, -2000, 2000) : 0;
    }

    private void OnStreamStateChanged(StreamStateChangedEventArgs e)
    {
        try
        {
            // The finally block keeps the tray in step with the engine even if applying the state
            // to the window throws.
            ApplyStreamState(e);
        }
        finally
        {
            UpdateTray();
        }

        // A tray note is shown for an error only while the window is hidden and no resume retry is
        // handling it.
        if (e.State == StreamState.Error && !IsVisible && !_resuming)
        {
            _tray?.ShowNote("Streaming has stopped", e.Message ?? "Something went wrong.");
        }
    }

    private void ApplyStreamState(StreamStateChangedEventArgs e)
    {
        switch (e.State)
        {
            case StreamState.Idle:
                StartStopButton.Content = "Start streaming";
                StartStopButton.Style = (Style)FindResource("StartButton");
                StatusText.Text = "Idle";
                StatusText.Foreground = (Brush)FindResource("TextBrush");
                StopStatusTicker();
                StopLiveDot();
                SetFieldsEnabled(true);

                // While resuming, an Idle doesn't clear the saved streaming flag, so
                // resume-on-launch still holds if the retries all fail.
                if (!_resuming)
                {
                    RememberStreamingState(false);
                }
                break;

            case StreamState.Starting:
                StartStopButton.Content = "Starting…";
                // Warnings from the last run are cleared at the start of a new one: the status
                // notes, both rows' Problems and the audio caption.
                _audioProblemThisRun = false;
                _destinationProblemThisRun = false;

                if (_dest1 is not null)
                {
                    _dest1.Problem = null;
                }

                if (_dest2 is not null)
                {
                    _dest2.Problem = null;
                }

                UpdateAudioCaption();
                SetFieldsEnabled(false);
                StatusText.Text = "Starting…";
                StatusText.Foreground = (Brush)FindResource("MutedTextBrush");
                break;

            case StreamState.Streaming:
                StartStopButton.Content = "Stop streaming";
                StartStopButton.Style = (Style)FindResource("StopButton");
                // No text is set here. StartStatusTicker fills the status line straight away.
                StatusText.Foreground = (Brush)FindResource("StartBrush");
                _streamStartedUtc = DateTime.UtcNow;
                StartStatusTicker();
                StartLiveDot();

                // A successful start ends any resume sequence. It is saved as streaming for the
                // next launch.
                CancelResumeRetry();
                RememberStreamingState(true);
                break;

            case StreamState.Stopping:
                StopStatusTicker();
                StopLiveDot();
                StatusText.Text = "Stopping…";
                StatusText.Foreground = (Brush)FindResource("MutedTextBrush");
                break;

            case StreamState.Error:
                StartStopButton.Content = "Start streaming";
                StartStopButton.Style = (Style)FindResource("StartButton");
                StopStatusTicker();
                StopLiveDot();
                SetFieldsEnabled(true);

                StatusText.Text = e.Message ?? "Something went wrong.";
                StatusText.Foreground = (Brush)FindResource("StopBrush");

                // While a resume is running, the retry note is added to the error message. Once
                // attempts run out, only the error shows.
                if (ScheduleResumeRetryIfResuming() is { } retryNote)
                {
                    StatusText.Text += " " + retryNote;
                }

                break;
        }
    }

    private void StartStatusTicker()
    {
        if (_statusTicker is null)
        {
            _statusTicker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _statusTicker.Tick += (_, _) => UpdateStatusTicker();
        }

        // Drawn once at once, so the line doesn't wait a second for the first tick.
        UpdateStatusTicker();
        _statusTicker.Start();
    }

    private void StopStatusTicker()
    {
        _statusTicker?.Stop();
    }

    /// <summary>
    /// Rebuilds the status line: time remaining if the engine has a planned stop, otherwise time
    /// elapsed, then any run notes and the HLS viewer count.
    /// </summary>
    private void UpdateStatusTicker()
    {
        var accent = (Brush)FindResource("AccentBrush");

        if (_streamEngine.PlannedStopAtUtc is { } plannedStopAt)
        {
            var remaining = plannedStopAt - DateTime.UtcNow;

            // Near the planned stop the clock may pass it before the engine stops, so this shows
            // 00:00 instead of a negative time.
            if (remaining < TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
            }

            StatusText.Inlines.Clear();
            StatusText.Inlines.Add(new Run("Streaming — "));
            StatusText.Inlines.Add(new Run(FormatElapsed(remaining)) { Foreground = accent, FontWeight = FontWeights.Bold });
            StatusText.Inlines.Add(new Run(" remaining"));
        }
        else
        {
            StatusText.Inlines.Clear();
            StatusText.Inlines.Add(new Run("Streaming — "));
            StatusText.Inlines.Add(new Run(FormatElapsed(DateTime.UtcNow - _streamStartedUtc)) { Foreground = accent, FontWeight = FontWeights.Bold });
            StatusText.Inlines.Add(new Run(" elapsed"));
        }

        // The status line is rewritten from scratch on every tick above - these notes have
        // to be re-added each time, or the first one disappears a second after it appears.
        if (_audioProblemThisRun)
        {
            StatusText.Inlines.Add(new Run("  ·  no audio")
            {
                Foreground = (Brush)FindResource("WarningBrush")
            });
        }

        if (_destinationProblemThisRun)
        {
            StatusText.Inlines.Add(new Run("  ·  one destination stopped")
            {
                Foreground = (Brush)FindResource("WarningBrush")
            });
        }

        if (_streamEngine.HlsViewerCount is { } viewerCount)
        {
            StatusText.Inlines.Add(new Run($"  ·  {viewerCount} watching via HLS")
            {
                Foreground = (Brush)FindResource("MutedTextBrush")
            });
        }
    }

    /// <summary>
    /// Below an hour the format is mm:ss, otherwise h:mm:ss. For example, 75 s shows as "01:15" and
    /// 3725 s as "1:02:05". The hours are whole hours, so 25 h shows as "25:00:00".
    /// </summary>
    private static string FormatElapsed(TimeSpan span) => span.TotalHours >= 1
        ? $@"{(int)span.TotalHours}:{span:mm\:ss}"
        : span.ToString(@"mm\:ss");

    private void StartLiveDot()
    {
        LiveDot.Visibility = Visibility.Visible;
        LiveDot.Opacity = 1.0;
        ((Storyboard)FindResource("PulseStoryboard")).Begin(LiveDot, true);
        _liveDotActive = true;
    }

    private void StopLiveDot()
    {
        // The storyboard is stopped only if it was begun, so calling this when idle only hides the
        // dot.
        if (_liveDotActive)
        {
            ((Storyboard)FindResource("PulseStoryboard")).Stop(LiveDot);
            _liveDotActive = false;
        }

        LiveDot.Visibility = Visibility.Collapsed;
        LiveDot.Opacity = 1.0;
    }

    /// <summary>
    /// Locks or unlocks the settings during a run. _fieldsEnabled is set before
    /// RefreshDestinations, which reads it. Each sub-panel is enabled only when its own checkbox is
    /// also checked.
    /// </summary>
    private void SetFieldsEnabled(bool enabled)
    {
        foreach (var control in new Control[]
        {
            ProfileComboBox, ProfileMenuButton, MonitorComboBox, SendFromComboBox,
            BitrateTextBox, ResolutionComboBox, FrameRateTextBox,
            TtlTextBox, KeyframeIntervalTextBox, AudioDelayTextBox,
            ShowCursorCheckBox, DurationLimitCheckBox, EncodePresetComboBox,
            AutoRestartCheckBox, IncludeAudioCheckBox
        })
        {
            control.IsEnabled = enabled;
        }

        _fieldsEnabled = enabled;
        RefreshDestinations();

        DurationValuePanel.IsEnabled = enabled && DurationLimitCheckBox.IsChecked == true;
        AutoRestartValuePanel.IsEnabled = enabled && AutoRestartCheckBox.IsChecked == true;
        AudioDevicePanel.IsEnabled = enabled && IncludeAudioCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Height 0 stands for Native. SelectResolution adds other heights to this list as "{height}p".
    /// </summary>
    private static readonly ResolutionOption[] ResolutionOptions =
    [
        new(0, "Native"),
        new(1080, "1080p (Full HD)"),
        new(720, "720p (HD)"),
    ];

    private static readonly DestinationTypeOption[] DestinationTypes =
    [
        new(DestinationKind.Udp, "UDP"),
        new(DestinationKind.Rtp, "RTP"),
        new(DestinationKind.Hls, "HLS"),
    ];

    /// <summary>
    /// ToString supplies the text the ComboBox shows. Record equality also lets matching by value
    /// work.
    /// </summary>
    private sealed record ResolutionOption(int Height, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record DestinationTypeOption(DestinationKind Kind, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>One destination's row, with bind-to-profile and read-back of it.</summary>
    private sealed class DestinationFields
    {
        public required int Number { get; init; }
        public required ComboBox Type { get; init; }
        public required TextBox Address { get; init; }
        public required TextBox Port { get; init; }
        public required TextBox HlsPort { get; init; }
        public required ComboBox Transport { get; init; }
        public required FrameworkElement NetworkPanel { get; init; }
        public required FrameworkElement HlsPanel { get; init; }
        public required TextBlock Caption { get; init; }

        /// <summary>The second one has an off switch; the first is always on.</summary>
        public CheckBox? EnabledBox { get; init; }

        /// <summary>Shown in place of the caption (which is live) until a field is edited.</summary>
        public string? Note { get; set; }

        /// <summary>Shown in place of the caption for the rest of a run.</summary>
        public string? Problem { get; set; }

        /// <summary>
        /// Only an explicit unchecked counts as off. No box, as for the first row, or an
        /// indeterminate box counts as on.
        /// </summary>
        public bool IsOn => EnabledBox?.IsChecked != false;
        public DestinationKind Kind => (Type.SelectedItem as DestinationTypeOption)?.Kind ?? DestinationKind.Udp;
        public bool IsHls => Kind == DestinationKind.Hls;
        public int NetworkPort => int.TryParse(Port.Text, out int p) ? p : 0;
        public int WebPort => int.TryParse(HlsPort.Text, out int p) ? p : 0;
        public StreamTransport TransportValue => (Transport.SelectedItem as StreamTransport?) ?? default;

        /// <summary>
        /// Fills the row from a stored destination and clears its Note and Problem. The first row
        /// has no EnabledBox, so its Enabled value is ignored.
        /// </summary>
        public void Bind(StreamDestination d, int networkPort, int hlsPort)
        {
            if (EnabledBox is not null)
            {
                EnabledBox.IsChecked = d.Enabled;
            }

            // A Kind missing from the list leaves no item selected, which Kind then reads as UDP.
            Type.SelectedItem = (Type.ItemsSource as IEnumerable<DestinationTypeOption>)?.FirstOrDefault(o => o.Kind == d.Kind);
            Address.Text = d.Address;
            Port.Text = networkPort.ToString();
            HlsPort.Text = hlsPort.ToString();
            Transport.SelectedItem = d.Transport;
            Note = null;
            Problem = null;
        }

        /// <summary>
        /// The reverse of Bind: one Port field holds the web port for HLS and the network port
        /// otherwise. Out-of-range or unparsable ports fall back to 8080 or 1234.
        /// </summary>
        public StreamDestination Read() => new()
        {
            Enabled = IsOn,
            Kind = Kind,
            Address = Address.Text.Trim(),
            Port = IsHls ? (WebPort is >= 1 and <= 65535 ? WebPort : 8080)
                : (NetworkPort is >= 1 and <= 65535 ? NetworkPort : 1234),
            Transport = TransportValue
        };
    }
}
