using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RelayDesktopStreamer.Services;

/// <summary>
/// A loopback UDP sink that counts the bytes the encoder sends to it, so the real output
/// bitrate can be measured from what actually crosses the socket.
///
/// <para>Loopback only. It admits no LAN viewer and reads no media content - only lengths.</para>
/// </summary>
internal sealed class LoopbackMeter : IDisposable
{
    private readonly Socket _socket;
    private readonly Thread _thread;
    private long _bytes;
    private volatile bool _disposed;

    /// <summary>The ephemeral loopback port FFmpeg's output is pointed at.</summary>
    public int Port { get; }

    /// <summary>Everything received so far. Difference over an interval for the bitrate.</summary>
    public long TotalBytes => Interlocked.Read(ref _bytes);

    public LoopbackMeter()
    {
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            // Large enough to absorb bursts without dropping datagrams.
            ReceiveBufferSize = 4 * 1024 * 1024,
        };
        _socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        Port = ((IPEndPoint)_socket.LocalEndPoint!).Port;

        _thread = new Thread(ReceiveLoop)
        {
            IsBackground = true,
            Name = "Bitrate meter",
        };
        _thread.Start();
    }

    private void ReceiveLoop()
    {
        byte[] buffer = new byte[65536];
        while (!_disposed)
        {
            try
            {
                // Only the datagram length is counted; an oversize datagram is truncated to the 64
                // KiB buffer.
                int received = _socket.Receive(buffer);
                Interlocked.Add(ref _bytes, received);
            }
            catch (SocketException) when (!_disposed) { }
            catch (Exception) { break; }
        }
    }

    public void Dispose()
    {
        // Set before Close so the exception that Close causes ends the loop and isn't taken for a
        // transient error.
        _disposed = true;
        // Closing the socket is what unblocks the receive loop.
        try { _socket.Close(); } catch (Exception) { }
    }
}
