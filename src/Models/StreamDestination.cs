using System.Text.Json.Serialization;

namespace RelayDesktopStreamer.Models;

/// <summary>
/// One place the stream goes. For HLS, <see cref="Port"/> is the web port viewers open and
/// <see cref="Address"/> is unused.
/// </summary>
public class StreamDestination
{
    public bool Enabled { get; set; }
    public DestinationKind Kind { get; set; } = DestinationKind.Udp;
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; } = 1234;
    public StreamTransport Transport { get; set; } = StreamTransport.Multicast;

    [JsonIgnore]
    public bool IsHls => Kind == DestinationKind.Hls;
}
