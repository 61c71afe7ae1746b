using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using RelayDesktopStreamer.Models;
using RelayDesktopStreamer.Services.Audio;

namespace RelayDesktopStreamer.Services;

/// <summary>
/// Runs ffmpeg to capture the chosen monitor (via <c>ddagrab</c> Desktop Duplication),
/// encode it to H.264 and send it to every active destination — one process, one
/// capture, one encode, the same picture to all of them — with optional PC audio,
/// stopping after a chosen duration and/or restarting on a schedule.
///
/// Lifecycle: Idle → Starting (ffmpeg launched; the first frame seen means it is
/// actually producing video) → Streaming → Stopping → Idle, with Error if
/// ffmpeg dies unexpectedly. A duration limit or the restart schedule can also stop
/// the stream by themselves; the auto-restart then restarts once per interval.
/// </summary>
public class StreamEngine : IDisposable
{
    // _lifecycle guards process/audio/timer state.
    private readonly object _lifecycle = new();
    private readonly object _statsLock = new();
    private FfmpegProgressParser _progress = new();
    private Stopwatch _runClock = new();

    private Process? _process;
    private IAudioSource? _audio;
    private CancellationTokenSource? _durationLimitCts;
    private CancellationTokenSource? _autoRestartCts;
    // The restart under way, taken out of its run so that only a Stop from the user cancels it.
    private CancellationTokenSource? _restartingCts;
    private volatile bool _stopping;
    private int _audioProblemReported;

    private StreamProfile? _lastProfile;
    private MonitorInfo? _lastMonitor;
    private StreamStats? _latestStats;
    private TimeSpan _lastStatsLogged;

    public StreamState State { get; private set; } = StreamState.Idle;
    public DateTime? PlannedStopAtUtc { get; private set; }
    public DateTime? NextAutoRestartAtUtc { get; private set; }
    public DateTime? StreamingStartedAtUtc { get; private set; }

    public StreamProfile? CurrentProfile => _lastProfile;
    public MonitorInfo? CurrentMonitor => _lastMonitor;
    public string? CurrentAudioDescription { get; private set; }

    /// <summary>
    /// What local network adapter the stream is bound to right now
    /// ("Wi-Fi (192.168.1.23)") — or "Automatic (Windows routing)".
    /// </summary>
    public string? CurrentSendFrom { get; private set; }

    public event EventHandler<StreamStateChangedEventArgs>? StateChanged;
    public event EventHandler<string>? AudioProblem;

    /// <summary>
    /// Fired when one destination of a multi-destination run failed while the
    /// stream carried on to the others, e.g. an unreachable address. The message
    /// is short enough for a toast.
    /// </summary>
    public event EventHandler<string>? DestinationProblem;

    /// <summary>
    /// How many computers are watching the stream right now, when the destination is
    /// HLS. <c>null</c> when the stream isn't going out as HLS.
    /// </summary>
    public int? HlsViewerCount => _hlsServer?.ViewerCount;

    /// <summary>The most recent statistics from ffmpeg's progress output, or <c>null</c>.</summary>
    public StreamStats? GetStatistics()
    {
        lock (_statsLock)
        {
            return _latestStats;
        }
    }

    /// <summary>The audio peak level since the last call, or 0 when no audio is running.</summary>
    public double TakeAudioPeakLevel() => _audio?.TakePeakLevel() ?? 0d;

    // ---- paths ----

    /// <summary>Where the engine can put generated files: %LOCALAPPDATA%\RelayDesktopStreamer\hls.</summary>
    public static string HlsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RelayDesktopStreamer", "hls");

    /// <summary>The HTTP listener behind an HLS destination — started and stopped with the stream.</summary>
    private HlsServer? _hlsServer;

    /// <summary>The local UDP meter of the tee's loopback copy, when one is needed.</summary>
    private LoopbackMeter? _meter;

    /// <summary>Where the bundled engine files live: <c>ffmpeg.exe</c> and its notices.</summary>
    public static string FfmpegFolder => Path.Combine(AppContext.BaseDirectory, "ffmpeg");

    public static string LogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RelayDesktopStreamer", "logs");

    public static string LogPath => Path.Combine(LogDirectory, "stream-engine.log");

    /// <summary>Public so Diagnostics can check the engine is actually present.</summary>
    public static string? FindFfmpeg()
    {
        string ffmpeg = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

        foreach (string candidate in new[]
                 {
                     Path.Combine(FfmpegFolder, ffmpeg),
                     Path.Combine(AppContext.BaseDirectory, ffmpeg)
                 })
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    // ---------------- start / stop ----------------

    /// <summary>For tests: use this ffmpeg instead of the bundled one.</summary>
    internal string? FfmpegPathOverride { get; set; }

    /// <summary>
    /// For tests, and for systems where Desktop Duplication (<c>ddagrab</c>,
    /// FFmpeg &gt;= 6.1) isn't available: a filter string fed to <c>-i</c> instead
    /// of the ddagrab source — e.g. <c>testsrc2=size=1280x720:rate=30</c>.
    /// </summary>
    internal string? VideoSourceFilterOverride { get; set; }

    /// <summary>For tests: provide the audio source instead of really opening a device.</summary>
    internal Func<StreamProfile, IAudioSource>? AudioSourceFactory { get; set; }

    /// <summary>
    /// For tests: map a chosen send adapter's id to the local IPv4 address the
    /// engine should bind its sockets to. The default walks the machine's
    /// network interfaces (<see cref="SendInterfaces.FindAddress"/>).
    /// </summary>
    internal Func<string, string?>? LocalAddressResolver { get; set; }

    public void Start(StreamProfile profile, MonitorInfo monitor)
    {
        lock (_lifecycle)
        {
            // Checked under the lock together with resetting _stopping and setting Starting, so two
            // concurrent Start calls can't both pass; State alone isn't enough because _process may
            // still be set during a stop.
            if (_process is not null || State is StreamState.Starting or StreamState.Streaming)
            {
                throw new InvalidOperationException("Already streaming. Stop first.");
            }

            _stopping = false;
            State = StreamState.Starting;
        }

        // Raised outside the lock so event handlers that call back into the engine don't run while
        // _lifecycle is held.
        SetState(StreamState.Starting);

        Exception? startFailed = null;

        lock (_lifecycle)
        {
            try
            {
                StartLocked(profile, monitor);
            }
            catch (Exception ex)
            {
                startFailed = ex;
                Log($"[engine] Start failed: {ex.Message}");
                // Undoes whatever StartLocked already created (HLS server, meter, audio, timers,
                // log) so a failed start leaves nothing running and a later Start is allowed.
                TearDownLocked();
            }
        }

        if (startFailed is not null)
        {
            SetState(StreamState.Error, startFailed.Message);
            // Rethrows with the original stack trace after the state has been set to Error, so
            // callers see both the Error state and the original exception.
            ExceptionDispatchInfo.Capture(startFailed).Throw();
        }
    }

    private void StartLocked(StreamProfile profile, MonitorInfo monitor)
    {
        // Sanitize runs first so the validation, the command line and the log all see the same
        // cleaned-up profile.
        profile.Sanitize();

        // Validate the destinations before anything else.
        CheckDestinations(profile);

        _lastProfile = profile;
        _lastMonitor = monitor;
        Interlocked.Exchange(ref _audioProblemReported, 0);

        string ffmpeg = FfmpegPathOverride ?? FindFfmpeg()
            ?? throw new InvalidOperationException(
                "Part of Relay Desktop Streamer is missing (its streaming engine, ffmpeg.exe). " +
                "Reinstalling the app puts it back.");

        // Resolve the chosen monitor: it tells us which adapter and output
        // ddagrab needs.
        FfmpegCommand.VideoSource videoSource;
        if (VideoSourceFilterOverride is not null)
        {
            // The adapter and output indexes are ignored when a custom capture filter is given, so
            // zeros are passed.
            videoSource = new FfmpegCommand.VideoSource(0, 0); // unused: capture filter is custom
        }
        else
        {
            var location = DisplayOutputs.Find(monitor.Id)
                ?? throw new InvalidOperationException(
                    $"Couldn't find {monitor.FriendlyName} on the graphics card - displays may have changed. " +
                    "Pick the monitor again and retry.");
            videoSource = new FfmpegCommand.VideoSource(location.AdapterIndex, location.OutputIndex);
        }

        // 0. Which local address to send from (profile.SendInterfaceId — "Send
        // from" in Settings). Automatic = no address = Windows' routing table
        // decides.
        string? sendFromAddress = null;
        if (!string.IsNullOrEmpty(profile.SendInterfaceId))
        {
            string description = string.IsNullOrWhiteSpace(profile.SendInterfaceName)
                ? "The network adapter chosen in Send from"
                : $"\"{profile.SendInterfaceName}\"";

            // The resolver returns null when the adapter is gone or has no IPv4 address, which
            // fails the start instead of silently falling back to automatic routing.
            sendFromAddress = (LocalAddressResolver ?? (id => SendInterfaces.FindAddress(id)?.ToString()))(profile.SendInterfaceId)
                ?? throw new InvalidOperationException(
                    $"{description} isn't connected or has no IPv4 address. " +
                    "Connect it, or set Send from to Automatic.");

            CurrentSendFrom = $"{profile.SendInterfaceName ?? "Chosen adapter"} ({sendFromAddress})";
        }
        else
        {
            CurrentSendFrom = "Automatic (Windows routing)";
        }

        // Fresh start: no destination has failed yet (see OnDestinationFailed).
        lock (_failedDestinations) _failedDestinations.Clear();

        var outputs = profile.ActiveDestinations();

        // 1. HLS (at most one, checked above): create the folder the playlist
        // lives in and serve it over HTTP before ffmpeg runs.
        var activeHls = outputs.FirstOrDefault(d => d.IsHls);
        if (activeHls is not null)
        {
            PrepareHlsFolder();
            // The HLS server starts before ffmpeg, so the playlist URL already answers while the
            // first segments are still being written.
            _hlsServer = new HlsServer(activeHls.Port, HlsFolder);
        }

        // 2. Loopback tee: when the profile needs it (FfmpegCommand.NeedsTee),
        // a copy of ffmpeg's output comes back over local UDP and is metered.
        if (FfmpegCommand.NeedsTee(profile))
        {
            _meter = new LoopbackMeter();
        }

        // 3. Audio
        IAudioSource? audio = profile.IncludeAudio ? OpenAudio(profile) : null;
        CurrentAudioDescription = audio?.Description;

        // 4. Command line
        var args = FfmpegCommand.Build(
            profile, videoSource, audio?.Format, VideoSourceFilterOverride,
            sendFromAddress, _meter?.Port);

        OpenLog(ffmpeg, args, monitor, audio);

        var psi = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,   // audio pipe + graceful-stop 'q'
            RedirectStandardOutput = true,  // -progress
            RedirectStandardError = true,   // -loglevel info
            CreateNoWindow = true
        };

        if (activeHls is not null)
        {
            // ffmpeg runs inside the HLS folder so the playlist's segment names
            // come out as relative names next to the playlist.
            psi.WorkingDirectory = HlsFolder;
        }

        // Pass each argument separately so ffmpeg.exe never has to parse a command
        // string (avoids quoting problems and any chance of shell injection).
        foreach (string argument in args)
        {
            psi.ArgumentList.Add(argument);
        }

        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };

        // When a loopback meter runs, its byte count feeds the progress parser.
        var meter = _meter;
        // A fresh parser per run so counters from an earlier run never carry into this run's
        // stats.
        _progress = new FfmpegProgressParser
        {
            ExternalTotalBytes = meter is null ? null : () => meter.TotalBytes
        };
        _runClock = Stopwatch.StartNew();
        _lastStatsLogged = TimeSpan.Zero;
        lock (_statsLock) _latestStats = null;
        lock (_tailLock) _stderrTail.Clear();

        process.OutputDataReceived += (_, e) => OnStdout(process, e.Data);
        process.ErrorDataReceived += (_, e) => OnStderr(e.Data);
        process.Exited += (_, _) => OnProcessExited(process);

        _process = process;
        _audio = audio;

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            // Cleared so the failed Process is not treated as running; TearDownLocked in Start
            // still disposes the audio source and other parts set up above.
            _process = null;
            throw new InvalidOperationException($"Couldn't start the streaming engine ({ex.Message}).", ex);
        }

        // So the engine can't outlive the app.
        ChildProcessJob.Add(process);

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Audio starts only after ffmpeg is running, because it writes straight into ffmpeg's
        // stdin; the Problem handler is attached before Start so early failures are reported.
        if (audio is not null)
        {
            audio.Problem += (_, message) => ReportAudioProblem(message);
            audio.Start(process.StandardInput.BaseStream);
        }

        ArmTimers(profile);

        // If ffmpeg hasn't produced its first frame within this window, give up
        // instead of showing "Starting…" forever.
        Task.Delay(TimeSpan.FromSeconds(15)).ContinueWith(_ =>
        {
            // The process reference check stops a watchdog from an earlier run, still pending
            // after a quick stop and restart, from stopping the new run.
            if (ReferenceEquals(process, _process) && State == StreamState.Starting && !_stopping)
            {
                Log("[engine] No video after 15 s - giving up.");
                StopInternal("The streaming engine started but produced no video within 15 seconds. " +
                             "Details are in stream-engine.log.");
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Make the HLS folder exist and clear anything left from a previous run
    /// (playlist, segments, part files). Best effort: a locked file is skipped.
    /// </summary>
    private static void PrepareHlsFolder()
    {
        try
        {
            Directory.CreateDirectory(HlsFolder);
            foreach (string file in Directory.EnumerateFiles(HlsFolder))
            {
                // A locked file from a run that is still shutting down is skipped rather than
                // failing the start.
                try { File.Delete(file); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Couldn't prepare the HLS folder ({ex.Message}).", ex);
        }
    }

    /// <summary>
    /// Open the chosen sound device, or fall back to silence with a warning —
    /// the stream always starts.
    /// </summary>
    private IAudioSource OpenAudio(StreamProfile profile)
    {
        if (AudioSourceFactory is not null)
        {
            return AudioSourceFactory(profile);
        }

        try
        {
            return AudioCapture.Open(profile.AudioSourceId);
        }
        catch (Exception ex)
        {
            string reason = ex is AudioCaptureException
                ? ex.Message
                : $"Couldn't open the sound device ({ex.Message}).";

            ReportAudioProblem(reason + " Streaming silence instead.");
            // The stream still gets an audio track, kept silent, so the command line has the same
            // shape either way.
            return new SilentAudioSource("the chosen sound device couldn't be opened");
        }
    }

    private void ReportAudioProblem(string message)
    {
        Log($"[audio] {message}");

        // Every audio problem is logged, but the event fires at most once per run; StartLocked
        // resets the flag to 0 for each new run.
        if (Interlocked.Exchange(ref _audioProblemReported, 1) == 0)
        {
            AudioProblem?.Invoke(this, message);
        }
    }

    /// <summary>
    /// Background timers: stop after the chosen duration, and/or restart on a
    /// fixed interval. Whichever fires first wins and the other is cancelled.
    /// </summary>
    private void ArmTimers(StreamProfile profile)
    {
        if (profile.StopAfterDuration)
        {
            var limit = ToTimeSpan(profile.DurationValue, profile.DurationUnit);
            PlannedStopAtUtc = DateTime.UtcNow + limit;

            _durationLimitCts = new CancellationTokenSource();
            var token = _durationLimitCts.Token;

            // Only a cancellation, from TearDownLocked, skips the stop; a faulted delay task also
            // stops the stream.
            DelayLongAsync(limit, token).ContinueWith(t =>
            {
                if (!t.IsCanceled)
                {
                    Stop();
                }
            }, TaskScheduler.Default);
        }
        else
        {
            PlannedStopAtUtc = null;
        }

        if (profile.AutoRestartEnabled)
        {
            // The 0.01-hour floor (36 s) keeps a zero or negative interval from restarting the
            // stream in a tight loop.
            var interval = TimeSpan.FromHours(Math.Max(0.01, profile.AutoRestartIntervalHours));
            NextAutoRestartAtUtc = DateTime.UtcNow + interval;

            _autoRestartCts = new CancellationTokenSource();
            var token = _autoRestartCts.Token;

            DelayLongAsync(interval, token).ContinueWith(t =>
            {
                if (!t.IsCanceled)
                {
                    // The token is passed on so RestartNow can notice a manual stop that cancelled
                    // it after the delay finished.
                    RestartNow(token);
                }
            }, TaskScheduler.Default);
        }
        else
        {
            NextAutoRestartAtUtc = null;
        }
    }

    private void RestartNow(CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            return;
        }

        var profile = _lastProfile;
        var monitor = _lastMonitor;
        if (profile is null || monitor is null)
        {
            return;
        }

        lock (_lifecycle)
        {
            _restartingCts = _autoRestartCts;
            _autoRestartCts = null;
        }

        // The stop clears _lastProfile and _lastMonitor, which is why both are copied into locals
        // above.
        StopInternal(errorMessage: null);

        // The stop blocks while ffmpeg and the audio pipe wind down, which is more than
        // enough time for a "Stop now" to have arrived — don't resurrect the stream.
        if (token.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Start may throw; this runs on a pool thread, so an escaping exception would be
            // unobserved.
            Start(profile, monitor);
        }
        catch (Exception ex)
        {
            // Nothing useful to do beyond leaving the engine Idle/Error.
            Trace.WriteLine($"[StreamEngine] Auto-restart failed: {ex}");
        }
    }

    // ---------------- stop ----------------

    public void Stop()
    {
        _restartingCts?.Cancel();
        StopInternal(errorMessage: null);
    }

    private void StopInternal(string? errorMessage)
    {
        lock (_lifecycle)
        {
            if (_process is null)
            {
                return;
            }

            _stopping = true;
        }

        // Show "Stopping" while the pipeline winds down.
        if (errorMessage is null)
        {
            SetState(StreamState.Stopping);
        }

        var sw = Stopwatch.StartNew();

        lock (_lifecycle)
        {
            TearDownLocked();
        }

        Trace.WriteLine($"[StreamEngine] Stop took {sw.ElapsedMilliseconds} ms");

        if (errorMessage is null)
        {
            SetState(StreamState.Idle);
        }
        else
        {
            SetState(StreamState.Error, errorMessage);
        }
    }

    private void TearDownLocked()
    {
        // Both timers are cancelled first so neither can fire a Stop or a restart into the run
        // being torn down.
        _durationLimitCts?.Cancel();
        _durationLimitCts = null;
        PlannedStopAtUtc = null;

        _autoRestartCts?.Cancel();
        _autoRestartCts = null;
        NextAutoRestartAtUtc = null;
        StreamingStartedAtUtc = null;

        var audio = _audio;
        var process = _process;
        _audio = null;
        _process = null;

        // Ask the audio pump to stop before ending ffmpeg, so it no longer
        // writes into ffmpeg's stdin.
        audio?.RequestStop();

        if (process is not null)
        {
            try
            {
                if (!process.HasExited)
                {
                    // Ask ffmpeg to stop gracefully (flush, finish the
                    // file/stream). Works for a redirected stdin.
                    if (audio is null)
                    {
                        // 'q' is ffmpeg's interactive quit key; it only reaches ffmpeg because
                        // stdin is redirected, and it lets ffmpeg flush and finish the output
                        // instead of being killed mid-write.
                        process.StandardInput.Write('q');
                        process.StandardInput.Flush();
                    }
                    process.StandardInput.Close();
                }
            }
            catch (IOException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            // With audio running, ffmpeg's stdin is the audio pipe, so no 'q' is written; closing
            // stdin ends the audio input instead, and the shorter 400 ms wait applies before the
            // kill.
            try
            {
                // Past the deadline ffmpeg is force-ended below.
                int waitMs = audio is null ? 1500 : 400;
                if (!process.WaitForExit(waitMs))
                {
                    // Killing the whole tree also ends any child ffmpeg spawned; the second wait
                    // of 2000 ms is bounded so Stop never hangs on a process that won't die.
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(2000);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[StreamEngine] Ending ffmpeg failed: {ex}");
            }
        }

        audio?.Dispose();
        _meter?.Dispose();
        _meter = null;
        _hlsServer?.Dispose();
        _hlsServer = null;

        if (process is not null)
        {
            if (process.HasExited)
            {
                // An exit code is only logged when the process has really ended; after a failed
                // kill, reading it would throw.
                Log($"[engine] ffmpeg exited with code {process.ExitCode}.");
            }

            try
            {
                process.CancelOutputRead();
                process.CancelErrorRead();
            }
            catch (InvalidOperationException)
            {
            }

            process.Dispose();
        }

        // Clearing these makes RestartNow and OnDestinationFailed ignore late events once the run
        // is over.
        _lastProfile = null;
        _lastMonitor = null;
        CurrentAudioDescription = null;

        lock (_statsLock)
        {
            _latestStats = null;
        }

        CloseLog();
    }

    // ---------------- ffmpeg output ----------------

    private readonly object _tailLock = new();
    private readonly Queue<string> _stderrTail = new();
    private readonly HashSet<int> _failedDestinations = new();

    private void OnStdout(Process process, string? line)
    {
        if (line is null)
        {
            return;
        }

        // The progress parser returns null until a whole progress block has been read, so most
        // lines produce no stats.
        var stats = _progress.Feed(line, _runClock.Elapsed);
        if (stats is null)
        {
            return;
        }

        lock (_statsLock)
        {
            _latestStats = stats;
        }

        // Once a minute — `-progress` is per second, which would flood the log
        // for an 8-hour run while telling a tester nothing more.
        if (_runClock.Elapsed - _lastStatsLogged >= TimeSpan.FromMinutes(1))
        {
            _lastStatsLogged = _runClock.Elapsed;
            Log($"[stats] frames={stats.Frames} fps={stats.Fps:0.#} send={stats.SendKbps:0}kbps total={stats.TotalBytes} dup={stats.DuplicatedFrames} drop={stats.DroppedFrames} speed={stats.Speed:0.##}x");
        }

        // Frames above zero is the first evidence that capture and encoding really work; until
        // then the state stays Starting and the 15-second watchdog may still give up.
        if (stats.Frames > 0 && State == StreamState.Starting && !_stopping && ReferenceEquals(process, _process))
        {
            // First real frame: the stream is live.
            StreamingStartedAtUtc = DateTime.UtcNow;
            SetState(StreamState.Streaming);
        }
    }

    private void OnStderr(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        lock (_tailLock)
        {
            _stderrTail.Enqueue(line);
            // Only the last 60 non-blank lines are kept; DescribeUnexpectedExit matches patterns
            // against this window only.
            while (_stderrTail.Count > 60)
            {
                _stderrTail.Dequeue();
            }
        }

        Log(line);

        // A tee destination that failed is reported as "Slave muxer #N ... failed";
        // find out which one, so OnDestinationFailed can decide whether the
        // stream goes on for the others.
        const string prefix = "Slave muxer #";
        int at = line.IndexOf(prefix, StringComparison.Ordinal);
        if (at >= 0 && line.Contains("failed", StringComparison.Ordinal)
            && int.TryParse(new string(line.Skip(at + prefix.Length).TakeWhile(char.IsDigit).ToArray()), out int index))
        {
            OnDestinationFailed(index);
        }
    }

    /// <summary>
    /// One destination of the run just failed. With other destinations still
    /// alive, the stream goes on for them and <see cref="DestinationProblem"/> is
    /// raised; only when every active destination has failed does the engine
    /// stop with the "couldn't send to any destination" message.
    /// </summary>
    private void OnDestinationFailed(int index)
    {
        var profile = _lastProfile;
        if (profile is null)
        {
            return;
        }

        var active = profile.ActiveDestinations();
        // An index beyond the active list can't be matched to a destination and is ignored.
        if (index >= active.Count)
        {
            return;
        }

        bool allFailed;
        lock (_failedDestinations)
        {
            if (!_failedDestinations.Add(index))
            {
                return; // already reacted (e.g. the same failure logged twice)
            }
            // With two active destinations, the first failure only raises DestinationProblem; the
            // second one stops the stream.
            allFailed = _failedDestinations.Count >= active.Count;
        }

        var destination = active[index];
        string label = destination.IsHls
            ? "HLS"
            : $"{destination.Address}:{destination.Port}";

        Log($"[engine] Destination {index + 1} ({label}) failed.");

        if (allFailed)
        {
            // Run on a pool thread because this handler runs on the stderr reader, and
            // StopInternal waits for the process and cancels its reads.
            Task.Run(() => StopInternal(
                "Couldn't send to any destination - check the addresses and that this PC's " +
                "network is connected."));
            return;
        }

        // ffmpeg keeps running for the other destinations; say it plainly and
        // keep going.
        DestinationProblem?.Invoke(this,
            active.Count > 1
                ? $"Destination {index + 1} ({label}) stopped. The other destination is still streaming."
                : $"Destination {index + 1} ({label}) stopped.");
    }

    private void OnProcessExited(Process process)
    {
        // _stopping is set before teardown begins, so an exit caused by Stop, the duration limit
        // or the watchdog is never described as an unexpected failure; a process that is no longer
        // _process belongs to an earlier run.
        if (_stopping || !ReferenceEquals(process, _process))
        {
            return; // we asked it to stop, or an old process reporting in
        }

        // Give the process a moment to finish its output so the stderr tail is complete.
        try
        {
            // WaitForExit with no timeout also waits for the redirected output streams to drain,
            // which is what completes the stderr tail; running it on a task caps that wait at 1.5
            // s.
            Task.Run(process.WaitForExit).Wait(TimeSpan.FromSeconds(1.5));
        }
        catch (Exception)
        {
        }

        string message = DescribeUnexpectedExit();
        Log($"[engine] ffmpeg exited unexpectedly: {message}");
        // Passing a message makes StopInternal skip the Stopping state and end in Error with this
        // text.
        StopInternal(message);
    }

    /// <summary>
    /// Turn ffmpeg's stderr tail into a message a non-technical person can act on.
    /// Each pattern is the usual consequence of a specific, fixable cause.
    /// </summary>
    private string DescribeUnexpectedExit()
    {
        string[] tail;
        lock (_tailLock)
        {
            tail = _stderrTail.ToArray();
        }

        string all = string.Join("\n", tail);

        // Order matters: the specific ddagrab and libx264 patterns come before the generic
        // ddagrab-plus-"Error" check, which would otherwise match them too.
        if (all.Contains("No such filter", StringComparison.OrdinalIgnoreCase)
            && all.Contains("ddagrab", StringComparison.OrdinalIgnoreCase))
        {
            return "This ffmpeg.exe can't capture the screen with Desktop Duplication (needs FFmpeg 6.1 or newer - e.g. the gyan.dev \"essentials\" build).";
        }

        if (all.Contains("Unknown encoder", StringComparison.OrdinalIgnoreCase)
            && all.Contains("libx264", StringComparison.OrdinalIgnoreCase))
        {
            return "This ffmpeg.exe has no H.264 encoder (libx264) - use a full GPL build such as gyan.dev \"essentials\".";
        }

        if (all.Contains("ddagrab", StringComparison.OrdinalIgnoreCase)
            && (all.Contains("DXGI", StringComparison.OrdinalIgnoreCase)
                || all.Contains("Failed", StringComparison.OrdinalIgnoreCase)
                || all.Contains("Error", StringComparison.OrdinalIgnoreCase)))
        {
            return "Windows wouldn't let the engine capture this monitor (Desktop Duplication failed). Details are in stream-engine.log.";
        }

        // A setting rejected by this ffmpeg version.
        var optionError = tail.FirstOrDefault(l =>
            l.Contains("cannot be applied to", StringComparison.OrdinalIgnoreCase)
            || l.Contains("Unrecognized option", StringComparison.OrdinalIgnoreCase)
            || l.Contains("Option not found", StringComparison.OrdinalIgnoreCase));

        if (optionError is not null)
        {
            // Cut at 160 characters so the message stays short enough to show; the full line is in
            // the log.
            string trimmed = optionError.Length > 160 ? optionError[..160] + "…" : optionError;
            return $"This ffmpeg.exe version rejected one of the engine's settings: {trimmed.Trim()}";
        }

        // A send address the chosen adapter can't use ("bind failed" = the
        // address was taken off that adapter mid-run).
        if (all.Contains("bind failed", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(_lastProfile?.SendInterfaceId))
        {
            return $"Couldn't send from {(string.IsNullOrEmpty(_lastProfile.SendInterfaceName)
                ? "the chosen network adapter"
                : $"\"{_lastProfile.SendInterfaceName}\"")} - its address may have just changed. " +
                "Choose it again in Send from, or set Send from to Automatic.";
        }

        // Every tee output failed. Kept above the generic network check.
        if (all.Contains("All tee outputs failed", StringComparison.OrdinalIgnoreCase))
        {
            return "Couldn't send to any destination - check the addresses and that this PC's " +
                   "network is connected.";
        }

        if (all.Contains("Cannot assign requested address", StringComparison.OrdinalIgnoreCase)
            || all.Contains("Network is unreachable", StringComparison.OrdinalIgnoreCase)
            || all.Contains("Error opening output", StringComparison.OrdinalIgnoreCase)
            || all.Contains("bind failed", StringComparison.OrdinalIgnoreCase)
            || all.Contains("Could not write header", StringComparison.OrdinalIgnoreCase))
        {
            return $"Couldn't send to the destination - check the address/port and that " +
                   "this PC's network is connected.";
        }

        // "rror" matches both "Error" and "error" with an ordinal comparison; without such a line
        // the last tail line is used, and "no details" when the tail is empty.
        string last = tail.LastOrDefault(l => l.Contains("rror", StringComparison.Ordinal))
                      ?? tail.LastOrDefault()
                      ?? "no details";

        return $"The streaming engine stopped unexpectedly: {last.Trim()}";
    }

    // ---------------- log file ----------------

    private readonly object _logLock = new();
    private StreamWriter? _log;

    /// <summary>
    /// A cap on the lines written per run, so a pathological loop can never fill
    /// the disk.
    /// </summary>
    private const int MaxLogLines = 5000;
    private int _logLines;

    private void OpenLog(string ffmpegPath, List<string> args, MonitorInfo monitor, IAudioSource? audio)
    {
        lock (_logLock)
        {
            try
            {
                Directory.CreateDirectory(LogDirectory);

                // Overwritten for every run, so the log shows the current run.
                _log = new StreamWriter(LogPath, append: false) { AutoFlush = true };
                _logLines = 0;
                _log.WriteLine($"Relay Desktop Streamer - stream engine log - {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                _log.WriteLine($"App version: {typeof(StreamEngine).Assembly.GetName().Version}");
                _log.WriteLine($"Monitor: {monitor.DisplayLabel} ({monitor.Id})");
                _log.WriteLine($"Audio: {audio?.Description ?? "off"}");
                _log.WriteLine($"Send from: {CurrentSendFrom}");
                {
                    int index = 0;
                    // _lastProfile is set in StartLocked before OpenLog runs, so every active
                    // destination is listed here.
                    foreach (var destination in _lastProfile?.ActiveDestinations() ?? new List<StreamDestination>())
                    {
                        index++;
                        _log.WriteLine(destination.IsHls
                            ? $"Destination {index}: HLS, web server on port {destination.Port}, files in {HlsFolder}"
                            : $"Destination {index}: {destination.Kind.ToString().ToUpperInvariant()} {destination.Address}:{destination.Port} ({destination.Transport})");
                    }
                }
                _log.WriteLine($"Engine: {ffmpegPath}");
                _log.WriteLine($"Command: ffmpeg {FfmpegCommand.ToDisplayString(args)}");
                _log.WriteLine();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[StreamEngine] Couldn't open {LogPath}: {ex.Message}");
                _log = null;
            }
        }
    }

    private void Log(string line)
    {
        lock (_logLock)
        {
            if (_log is null)
            {
                return;
            }

            try
            {
                // The counter keeps rising past the limit so the omission notice is written
                // exactly once, at line 5001.
                if (_logLines++ < MaxLogLines)
                {
                    _log.WriteLine(line);
                }
                else if (_logLines == MaxLogLines + 1)
                {
                    _log.WriteLine("[engine] (log limit reached - further lines omitted)");
                }
            }
            catch (Exception)
            {
                // Losing a log line is never worth crashing the engine.
            }
        }
    }

    private void CloseLog()
    {
        lock (_logLock)
        {
            try
            {
                _log?.Dispose();
            }
            catch (Exception)
            {
            }

            _log = null;
        }
    }

    /// <summary>
    /// Every active destination must be valid before ffmpeg starts, and at most
    /// one of them may be HLS.
    /// </summary>
    private static void CheckDestinations(StreamProfile profile)
    {
        var active = profile.ActiveDestinations();

        // One limit because there is only one HLS folder and one HTTP server per run.
        if (active.Count(d => d.IsHls) > 1)
        {
            throw new InvalidOperationException("Only one destination can be HLS.");
        }

        for (int i = 0; i < active.Count; i++)
        {
            var destination = active[i];
            string prefix = i == 0 ? "Send to" : "Also to";

            var result = destination.IsHls
                ? AddressValidator.ValidateHlsPort(destination.Port)
                : AddressValidator.ValidateDestination(
                    destination.Address,
                    destination.Port,
                    destination.Transport == StreamTransport.Multicast);

            // Only Blocking results stop the start; milder results from the validator let the run
            // go ahead.
            if (result.Severity == AddressSeverity.Blocking)
            {
                throw new InvalidOperationException($"{prefix}: {result.Message}");
            }
        }
    }

    // ---------------- helpers ----------------

    /// <summary>
    /// Long waits (hours, days) get chunked so large values can't overflow
    /// <see cref="Task.Delay(TimeSpan)"/> limits, and cancellation stays responsive.
    /// </summary>
    private static async Task DelayLongAsync(TimeSpan delay, CancellationToken token)
    {
        var elapsed = Stopwatch.StartNew();

        while (true)
        {
            var remaining = delay - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }

            // Each wait is at most one day; a 30-day limit becomes 30 one-day waits, and time is
            // re-measured after each so the total doesn't drift.
            var chunk = remaining < TimeSpan.FromDays(1) ? remaining : TimeSpan.FromDays(1);
            // A cancellation throws here, so the returned task ends up cancelled, which the
            // callers check with IsCanceled.
            await Task.Delay(chunk, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Unknown units fall back to minutes, so a value of 90 with an unrecognised unit means 90
    /// minutes.
    /// </summary>
    private static TimeSpan ToTimeSpan(int value, DurationUnit unit) => unit switch
    {
        DurationUnit.Minutes => TimeSpan.FromMinutes(value),
        DurationUnit.Hours => TimeSpan.FromHours(value),
        DurationUnit.Days => TimeSpan.FromDays(value),
        _ => TimeSpan.FromMinutes(value)
    };

    private void SetState(StreamState state, string? message = null)
    {
        // The state is written without a lock and the event is raised on whatever thread calls
        // this, which may be a process-output or timer thread.
        State = state;
        StateChanged?.Invoke(this, new StreamStateChangedEventArgs(state, message));
    }

    public void Dispose() => Stop();
}
