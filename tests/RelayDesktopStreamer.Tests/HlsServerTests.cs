/*
 * Opens raw TCP connections to an HlsServer that serves a temporary folder, and checks the status
 * line each request gets. The folder also holds a secret.txt that no request may reach. The
 * server's constructor must refuse a port that is already bound.
 */
using System.Net.Sockets;
using System.Text;
using RelayDesktopStreamer.Services;

namespace RelayDesktopStreamer.Tests;

/// <summary>What the viewer's web server refuses to do.</summary>
public sealed class HlsServerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("hls-").FullName;
    private readonly HlsServer _server;

    public HlsServerTests()
    {
        File.WriteAllText(Path.Combine(_folder, "secret.txt"), "private");
        // FreeTcpPort released the port it found, so the server binds it anew here.
        _server = new HlsServer(StreamEngineTests.FreeTcpPort(), _folder);
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Theory]
    [InlineData("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n", "200 OK")]
    [InlineData("GET /index.html HTTP/1.1\r\nHost: localhost:8080\r\n", "200 OK")]
    [InlineData("GET / HTTP/1.1\r\nHost: attacker.example\r\n", "403 Forbidden")]
    [InlineData("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\nHost: 127.0.0.1\r\n", "403 Forbidden")]
    [InlineData("GET / HTTP/1.1\r\nHost: [127.0.0.1]\r\n", "403 Forbidden")]
    [InlineData("POST /stream.m3u8 HTTP/1.1\r\nHost: 127.0.0.1\r\n", "405 Method Not Allowed")]
    [InlineData("GET\r\nHost: 127.0.0.1\r\n", "400 Bad Request")]
    [InlineData("GET /secret.txt HTTP/1.1\r\nHost: 127.0.0.1\r\n", "404 Not Found")]
    [InlineData("GET /../secret.txt HTTP/1.1\r\nHost: 127.0.0.1\r\n", "404 Not Found")]
    [InlineData("GET /seg_1.ts HTTP/1.1\r\nHost: 127.0.0.1\r\n", "404 Not Found")]
    [InlineData("GET /stream.m3u8 HTTP/1.1\r\n", "404 Not Found")]
    public async Task AnswersOnlyItsOwnNamesToItsOwnHost(string request, string status)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", _server.Port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request + "\r\n"));

        var head = new StringBuilder();
        var buffer = new byte[1];
        // Reads one byte at a time up to the blank line that ends the response head, so no body
        // byte is needed and a closed connection also ends the loop.
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(buffer) == 1)
        {
            head.Append((char)buffer[0]);
        }

        Assert.StartsWith("HTTP/1.1 " + status + "\r\n", head.ToString());
    }

    [Fact]
    public void APortInUseSaysSo()
    {
        // A second server on the port this fixture already holds must fail with a message that
        // says so.
        var ex = Assert.Throws<InvalidOperationException>(() => new HlsServer(_server.Port, _folder));
        Assert.Contains("already being used", ex.Message);
    }
}
