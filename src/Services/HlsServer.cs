using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace RelayDesktopStreamer.Services;

/// <summary>
/// A tiny HTTP/1.1 server (no dependencies) that serves a folder over the LAN.
/// Its job here is to host one HLS stream: <c>index.html</c> (a player page), <c>hls.min.js</c>
/// (the player itself, embedded in the app and served from this PC), and the ffmpeg output -
/// <c>stream.m3u8</c> plus the <c>seg_NNNN.ts</c> segments.
///
/// It is deliberately not a general web server. Only GET/HEAD are answered, file names are
/// validated, there is no directory listing, and requests for other names 404 - so nothing
/// outside the stream folder can be reached. It uses HTTP keep-alive so the player can fetch
/// consecutive playlist and segment requests without opening a new TCP connection every time.
/// </summary>
public sealed class HlsServer : IDisposable
{
    // Segment names ffmpeg writes ("seg_0001.ts") and nothing else the player is allowed to call
    // for. Matching the whole path - rather than joining it onto .. - means a crafted request
    // like "/../secrets.txt" can never even reach the disk.
    private static readonly Regex SafeSegmentName = new("^seg_[0-9]{1,20}\\.ts$",
        RegexOptions.Compiled);

    public int Port { get; }

    private readonly string _folder;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _connections = new(MaxConnections);
    private readonly byte[] _page;
    private readonly byte[] _playerScript;
    /// <summary>
    /// Caps are checked on accept: at most 256 connections in total and 32 from one device key, so
    /// a single device can never take every slot.
    /// </summary>
    private const int MaxConnections = 256;
    private const int MaxConnectionsPerAddress = 32;
    private const int MaxTrackedViewers = 1024;
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ProgressTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Accepts a bracketed IPv6 literal or a plain name or IPv4 literal, with an optional port of
    /// up to five digits; the port itself is not checked.
    /// </summary>
    private static readonly Regex HostHeader = new(
        @"^(?<host>\[[0-9A-Fa-f:.]+\]|[A-Za-z0-9._-]+)(?::[0-9]{1,5})?$", RegexOptions.Compiled);
    private readonly ConcurrentDictionary<string, DateTime> _viewers = new();
    private readonly ConcurrentDictionary<string, int> _perAddress = new();
    private readonly HashSet<string> _ownNames = OwnNames();

    public HlsServer(int port, string folder)
    {
        Port = port;
        _folder = folder;
        _page = Encoding.UTF8.GetBytes(ViewerPage);
        _playerScript = LoadPlayerScript();

        try
        {
            // One dual-mode socket covers both address families: an IPv4-only listener is never
            // reachable over IPv6, which is exactly where a web browser looks first on a
            // dual-stack PC.
            _listener = new TcpListener(IPAddress.IPv6Any, port);
            _listener.Server.DualMode = true;
            _listener.Start();
        }
        catch (SocketException ex) when (ex.SocketErrorCode != SocketError.AddressAlreadyInUse
                                         && ex.SocketErrorCode != SocketError.AccessDenied)
        {
            // IPv6 isn't available on this machine at all (the "not supported by the protocol"
            // case), so fall back to an IPv4-only listener.
            _listener = Listen(new TcpListener(IPAddress.Any, port), port);
        }
        catch (SocketException ex)
        {
            throw PortProblem(port, ex);
        }

        _ = Task.Run(AcceptLoopAsync);
    }

    private static TcpListener Listen(TcpListener listener, int port)
    {
        try
        {
            listener.Start();
            return listener;
        }
        catch (SocketException ex)
        {
            throw PortProblem(port, ex);
        }
    }

    /// <summary>Turns a listener failure into a message that says what to do about it.</summary>
    private static InvalidOperationException PortProblem(int port, SocketException ex) =>
        new(ex.SocketErrorCode == SocketError.AddressAlreadyInUse
            ? $"HLS port {port} is already being used by another program on this PC. Choose a different port."
            : $"Windows wouldn't let the app use HLS port {port} ({ex.SocketErrorCode}). Choose a different port.",
            ex);

    /// <summary>Devices that fetched the playlist recently.</summary>
    public int ViewerCount
    {
        get
        {
            // Pruning happens on read, so an entry older than ViewerWindow is dropped the next
            // time the count or NoteViewer looks at it.
            var cutoff = DateTime.UtcNow - ViewerWindow;
            foreach (var stale in _viewers.Where(v => v.Value < cutoff).Select(v => v.Key).ToList())
                _viewers.TryRemove(stale, out _);
            return _viewers.Count;
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false); }
            catch (Exception) when (_cts.IsCancellationRequested) { break; }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"[HlsServer] Accept failed: {ex.Message}"); continue; }

            var address = (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
            string remote = address?.ToString() ?? "?";
            string group = DeviceKey(address);

            // Both caps are taken here, before any work is done for the connection, and given
            // back together when it ends.
            if (!_connections.Wait(0))
            {
                client.Dispose();
                continue;
            }

            // The increment comes first and is undone when it overshoots, so two accepts racing
            // for the last slot can't both get in.
            if (_perAddress.AddOrUpdate(group, 1, (_, n) => n + 1) > MaxConnectionsPerAddress)
            {
                // The global slot was already taken by Wait(0), so both caps are handed back here
                // before the client is dropped.
                ReleaseAddress(group);
                _connections.Release();
                client.Dispose();
                continue;
            }

            // Each connection runs on its own task, so one slow viewer never holds up the accept
            // loop.
            _ = Task.Run(async () =>
            {
                try { await ServeAsync(client, remote).ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
                catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"[HlsServer] Request failed: {ex}"); }
                finally { client.Dispose(); ReleaseAddress(group); _connections.Release(); }
            });
        }
    }

    // An IPv6 device can change its interface id at any time (privacy addresses), so a literal
    // address is no stable identity. IPv6 peers are therefore counted by their /64 prefix.
    private static string DeviceKey(IPAddress? address)
    {
        if (address is null) return "?";
        if (address.IsIPv4MappedToIPv6) return address.MapToIPv4().ToString();
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return Convert.ToHexString(address.GetAddressBytes(), 0, 8) + "::/64";
        return address.ToString();
    }

    private void ReleaseAddress(string address)
    {
        // Removal only succeeds while the value is still 0; if another accept raised it in the
        // meantime the entry stays.
        if (_perAddress.AddOrUpdate(address, 0, (_, n) => n - 1) <= 0)
            _perAddress.TryRemove(new KeyValuePair<string, int>(address, 0));
    }

    private void NoteViewer(string address)
    {
        // Bounds memory when many distinct addresses poll; a device that is already tracked is
        // still refreshed once the table is full.
        if (_viewers.Count >= MaxTrackedViewers)
        {
            _ = ViewerCount;   // prune first: everything seen more than ViewerWindow ago is gone
            if (_viewers.Count >= MaxTrackedViewers && !_viewers.ContainsKey(address))
                return;
        }
        _viewers[address] = DateTime.UtcNow;
    }

    /// <summary>
    /// True when the Host header names this PC or one of its addresses. Anything else only ever
    /// arrives with a browser pointed somewhere else entirely, which fetches a page under its own
    /// origin but still connects to - and reads - the viewer on our behalf.
    /// </summary>
    private bool IsAcceptableHost(string head)
    {
        string? host = null;
        var lines = head.Split("\r\n");
        // Starts at 1 because line 0 is the request line.
        for (int i = 1; i < lines.Length; i++)
            if (lines[i].StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
            {
                if (host is not null) return false;   // a request that says "host" twice is nobody asking
                host = lines[i][5..].Trim();
            }
        // A missing or empty Host is allowed, so requests that send none are never rejected by
        // this check.
        if (string.IsNullOrEmpty(host)) return true;   // HTTP/1.1 requires one; be lenient with old clients

        var m = HostHeader.Match(host);
        if (!m.Success) return false;
        string name = m.Groups["host"].Value.Trim('[', ']');
        // An IP literal is accepted for any address, not only this PC's; a zone id ("%") is
        // refused, and brackets must wrap exactly the IPv6 forms.
        if (IPAddress.TryParse(name, out var literal))
            return !name.Contains('%') && literal.AddressFamily == AddressFamily.InterNetwork
                   == !m.Groups["host"].Value.StartsWith('[');   // a colon-less match must not be bracketed
        // A trailing dot ("this-pc.lan.") is dropped so the fully qualified form matches too.
        return _ownNames.Contains(name.TrimEnd('.'));
    }

    /// <summary>
    /// Names and addresses that refer to this PC, including its name qualified with each DNS
    /// suffix - a DHCP lease registers "this-pc.lan", and a viewer may well use that.
    /// </summary>
    private static HashSet<string> OwnNames()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "localhost" };
        var suffixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "local" };

        try
        {
            var own = new[] { Environment.MachineName, Dns.GetHostName() };

            try
            {
                var properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                if (!string.IsNullOrWhiteSpace(properties.DomainName)) suffixes.Add(properties.DomainName.Trim('.'));
                foreach (var adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    string suffix = adapter.GetIPProperties().DnsSuffix;
                    if (!string.IsNullOrWhiteSpace(suffix)) suffixes.Add(suffix.Trim('.'));
                }
            }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"[HlsServer] Couldn't read DNS suffixes: {ex.Message}"); }

            foreach (string full in own)
            {
                if (string.IsNullOrWhiteSpace(full)) continue;
                string fullName = full.Trim('.');
                names.Add(fullName);

                int dot = fullName.IndexOf('.');
                // Adds the short name as well, e.g. "pc.corp.lan" also yields "pc".
                if (dot > 0) names.Add(fullName[..dot]);

                foreach (var suffix in suffixes)
                {
                    names.Add(fullName + "." + suffix);
                    // With the suffix "lan", "pc.corp.lan" yields "pc.corp.lan.lan" and "pc.lan".
                    if (dot > 0) names.Add(fullName[..dot] + "." + suffix);
                }
            }
        }
        catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"[HlsServer] Couldn't read this PC's names: {ex.Message}"); }

        return names;
    }

    /// <summary>
    /// An HTTP/1.1 server that keeps the connection for as many requests as the viewer wants,
    /// rather than opening a new TCP connection per playlist reload and per segment.
    /// </summary>
    private async Task ServeAsync(TcpClient client, string remote)
    {
        // Turns off Nagle so the small header write goes out at once, without waiting for the
        // body.
        client.NoDelay = true;
        using var s = client.GetStream();
        var buffer = new byte[8192];

        while (!_cts.IsCancellationRequested)
        {
            string? head = await ReadHeadAsync(s, buffer).ConfigureAwait(false);
            if (head is null) return;   // closed, or nothing said within RequestTimeout

            string firstLine = head.Split("\r\n")[0];
            var parts = firstLine.Split(' ');
            // Requests that can't be parsed, and the Host and method rejections below, all close
            // the connection, since the rest of the stream can't be trusted.
            if (parts.Length < 2) { await WriteAsync(s, 400, "text/plain", "Bad request"u8.ToArray(), false, null, false).ConfigureAwait(false); return; }

            if (!IsAcceptableHost(head))
            {
                await WriteAsync(s, 403, "text/plain",
                    "Open this page using this PC's address, as shown in Relay Desktop Streamer."u8.ToArray(),
                    false, null, false).ConfigureAwait(false);
                return;
            }

            string method = parts[0];
            bool headOnly = method == "HEAD";
            if (method != "GET" && !headOnly) { await WriteAsync(s, 405, "text/plain", "Method not allowed"u8.ToArray(), false, null, false).ConfigureAwait(false); return; }

            string path = parts[1];
            int q = path.IndexOf('?');
            // The player adds "?t=..." to get past caches; the query is dropped before the name is
            // matched.
            if (q >= 0) path = path[..q];
            string name = path.TrimStart('/');

            // Only these fixed names and the segment pattern resolve to anything; every other name
            // is a 404 without touching the disk.
            if (name.Length == 0 || name == "index.html")
                await WriteAsync(s, 200, "text/html; charset=utf-8", _page, headOnly, "no-cache", true).ConfigureAwait(false);
            else if (name == "hls.min.js")
                await WriteAsync(s, 200, "application/javascript", _playerScript, headOnly, "public, max-age=86400", true).ConfigureAwait(false);
            else if (name == FfmpegCommand.HlsPlaylistName || SafeSegmentName.IsMatch(name))
            {
                bool isPlaylist = name == FfmpegCommand.HlsPlaylistName;
                // Counted when the viewer asks for the stream itself, not for every poll within it.
                if (isPlaylist) NoteViewer(remote);
                // Path.Combine is safe here only because name has already matched a fixed name or
                // SafeSegmentName.
                await using var file = await OpenMediaAsync(Path.Combine(_folder, name)).ConfigureAwait(false);
                if (file is null) await WriteAsync(s, 404, "text/plain", "Not found"u8.ToArray(), headOnly, "no-cache", true).ConfigureAwait(false);
                else if (!await WriteFileAsync(s, isPlaylist ? "application/vnd.apple.mpegurl" : "video/mp2t", file, headOnly,
                             isPlaylist ? "no-cache, no-store" : "public, max-age=30").ConfigureAwait(false)) return;
            }
            else await WriteAsync(s, 404, "text/plain", "Not found"u8.ToArray(), headOnly, "no-cache", true).ConfigureAwait(false);
        }
    }

    /// <summary>Reads one request head, or null if the viewer closed or stayed silent too long.</summary>
    private async Task<string?> ReadHeadAsync(NetworkStream s, byte[] buffer)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        idle.CancelAfter(RequestTimeout);
        int total = 0;
        // A head that fills all 8192 bytes without a blank line gives null, which closes the
        // connection.
        while (total < buffer.Length)
        {
            int n = await s.ReadAsync(buffer.AsMemory(total, buffer.Length - total), idle.Token).ConfigureAwait(false);
            if (n == 0) return null;
            // The terminator may straddle a read boundary, so search from a little before the new bytes.
            int searchFrom = Math.Max(0, total - 3);
            total += n;
            int end = buffer.AsSpan(searchFrom, total - searchFrom).IndexOf("\r\n\r\n"u8);
            // The head is decoded as ASCII, so non-ASCII bytes in the request can't affect the
            // header matching.
            if (end >= 0) return Encoding.ASCII.GetString(buffer, 0, searchFrom + end + 4);
        }
        return null;
    }

    /// <summary>
    /// Opens a file ffmpeg may be handing us right now. It owns the folder and is allowed to
    /// write and rename inside it at any moment, so a transient share violation - or the
    /// playlist being replaced between being listed and being opened - has to end in a retry
    /// or a 404, never in a viewer being disconnected.
    /// </summary>
    private static async Task<FileStream?> OpenMediaAsync(string fullPath)
    {
        const int Attempts = 4;
        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            try
            {
                // Sharing ReadWrite and Delete lets ffmpeg go on writing, renaming or deleting the
                // file while it is being served.
                return new FileStream(fullPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 65536, true);
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            catch (IOException) { await Task.Delay(25).ConfigureAwait(false); }
            catch (UnauthorizedAccessException) { await Task.Delay(25).ConfigureAwait(false); }
        }
        // After 4 tries about 25 ms apart the file counts as missing and the viewer gets a 404.
        return null;
    }

    private static byte[] Head(int status, string contentType, long length, string? cacheControl, bool keepAlive)
    {
        string reason = status switch { 200 => "OK", 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed", _ => "Error" };
        var sb = new StringBuilder()
            .Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n")
            .Append("Content-Type: ").Append(contentType).Append("\r\n")
            .Append("Content-Length: ").Append(length).Append("\r\n")
            .Append("X-Content-Type-Options: nosniff\r\n");
        if (cacheControl is not null) sb.Append("Cache-Control: ").Append(cacheControl).Append("\r\n");
        sb.Append(keepAlive ? "Connection: keep-alive\r\n" : "Connection: close\r\n")
          .Append("\r\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    // The whole response has to finish within this, not just one write. The per-write deadline
    // alone counted a 1 B/s viewer as healthy for as long as each individual byte arrived in
    // time, which meant holding a connection that no amount of MaxConnections accounting could
    // free.
    private CancellationTokenSource ResponseDeadline()
    {
        var deadline = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        // Five minutes for the whole response, e.g. a segment that hasn't finished by then is cut
        // off however steadily it was flowing.
        deadline.CancelAfter(ResponseTimeout);
        return deadline;
    }

    /// <summary>
    /// Writes one chunk, giving up when the viewer stops reading for longer than
    /// <see cref="ProgressTimeout"/> or the whole response runs past its deadline.
    /// </summary>
    private static async Task SendAsync(NetworkStream stream, ReadOnlyMemory<byte> data, CancellationToken response)
    {
        using var progress = CancellationTokenSource.CreateLinkedTokenSource(response);
        progress.CancelAfter(ProgressTimeout);
        await stream.WriteAsync(data, progress.Token).ConfigureAwait(false);
    }

    private async Task WriteAsync(NetworkStream stream, int status, string contentType, byte[] body, bool headOnly, string? cacheControl, bool keepAlive)
    {
        using var deadline = ResponseDeadline();
        await SendAsync(stream, Head(status, contentType, body.Length, cacheControl, keepAlive), deadline.Token).ConfigureAwait(false);
        // The body goes out in 64 KiB chunks, so every chunk gets its own ProgressTimeout.
        for (int sent = 0; !headOnly && sent < body.Length; sent += 64 * 1024)
            await SendAsync(stream, body.AsMemory(sent, Math.Min(64 * 1024, body.Length - sent)), deadline.Token).ConfigureAwait(false);
        await stream.FlushAsync(deadline.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the file to the viewer. Returns false only when the rest of the file disappeared
    /// after the headers had already promised it - ffmpeg can rename a segment away between
    /// being opened and being read, and the connection is then closed.
    /// </summary>
    private async Task<bool> WriteFileAsync(NetworkStream stream, string contentType, FileStream file, bool headOnly, string? cacheControl)
    {
        using var deadline = ResponseDeadline();
        // Length is fixed when the file is opened, so Content-Length matches what was promised
        // even if ffmpeg appends more afterwards.
        long length = file.Length;
        await SendAsync(stream, Head(200, contentType, length, cacheControl, keepAlive: true), deadline.Token).ConfigureAwait(false);
        if (!headOnly)
        {
            var buffer = new byte[64 * 1024];
            long sent = 0;
            while (sent < length)
            {
                int read = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - sent)), deadline.Token).ConfigureAwait(false);
                // A short file after the headers would leave the response out of step with
                // Content-Length, so the caller closes the connection.
                if (read == 0) return false;
                await SendAsync(stream, buffer.AsMemory(0, read), deadline.Token).ConfigureAwait(false);
                sent += read;
            }
        }
        await stream.FlushAsync(deadline.Token).ConfigureAwait(false);
        return true;
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Stopping the listener releases the port; connections already open end when their
        // cancellation tokens fire.
        try { _listener.Stop(); } catch (Exception) { }
    }

    private static byte[] LoadPlayerScript()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("hls.min.js");
        if (stream is null)
            return Encoding.UTF8.GetBytes("/* player script missing from this build */");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>How recently a device must have fetched the playlist to count as watching.</summary>
    private static readonly TimeSpan ViewerWindow = TimeSpan.FromSeconds(15);

    private const string ViewerPage = """
        <!doctype html>
        <html lang="en">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>Relay Desktop Streamer</title>
        <style>
          html, body { margin: 0; height: 100%; background: #0b0d12; color: #e8eaf0;
                       font-family: system-ui, -apple-system, "Segoe UI", sans-serif; }
          video { width: 100%; height: 100%; object-fit: contain; background: #000; display: block; }
          #note { position: fixed; left: 0; right: 0; bottom: 0; padding: 14px 16px; text-align: center;
                  font-size: 15px; background: rgba(11, 13, 18, .82); }
          #note[hidden] { display: none; }
          button { font: inherit; color: #fff; border: 0; border-radius: 8px; padding: 8px 18px; margin-left: 10px;
                   background: linear-gradient(90deg, #12d6fa, #2e4bff 55%, #cf3cf5); cursor: pointer; }
        </style>
        </head>
        <body>
        <video id="v" playsinline muted autoplay></video>
        <div id="note">Waiting for the stream…</div>
        <script src="hls.min.js"></script>
        <script>
        (function () {
          var video = document.getElementById('v');
          var note = document.getElementById('note');
          var url = 'stream.m3u8';
          var hls = null, retry = null, playing = false;

          function say(text, withSoundButton) {
            note.hidden = false;
            note.textContent = text;
            if (withSoundButton) {
              var b = document.createElement('button');
              b.textContent = 'Turn sound on';
              b.onclick = function () { video.muted = false; video.play(); note.hidden = true; };
              note.appendChild(b);
            }
          }

          function again() {
            playing = false;
            say('Waiting for the stream…');
            clearTimeout(retry);
            retry = setTimeout(start, 3000);
          }

          function start() {
            if (hls) { hls.destroy(); hls = null; }
            if (window.Hls && Hls.isSupported()) {
              hls = new Hls({ liveDurationInfinity: true });
              hls.on(Hls.Events.ERROR, function (event, data) {
                if (!data.fatal) return;
                if (data.type === Hls.ErrorTypes.MEDIA_ERROR && playing) { hls.recoverMediaError(); return; }
                again();
              });
              hls.loadSource(url + '?t=' + Date.now());
              hls.attachMedia(video);
            } else if (video.canPlayType('application/vnd.apple.mpegurl')) {
              video.src = url + '?t=' + Date.now();   // Safari and iOS play HLS themselves
            } else {
              say('This browser can\'t play the stream. Try Chrome, Edge, Firefox or Safari.');
              return;
            }
            video.play().catch(function () {});
          }

          video.addEventListener('playing', function () {
            playing = true;
            if (video.muted) say('Playing without sound.', true); else note.hidden = true;
          });
          video.addEventListener('error', again);
          video.addEventListener('ended', again);
          video.addEventListener('click', function () { if (video.muted) { video.muted = false; note.hidden = true; } });

          start();
        })();
        </script>
        </body>
        </html>
        """;
}
