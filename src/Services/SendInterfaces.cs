using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RelayDesktopStreamer.Services;

/// <summary>One entry of "Send from": an adapter (<see cref="Id"/> null for automatic routing).</summary>
public sealed record SendInterfaceOption(string? Id, string Label, string? Name)
{
    public override string ToString() => Label;
}

/// <summary>The network adapters the stream can be sent from.</summary>
public static class SendInterfaces
{
    /// <summary>"Automatic" first, then each connected adapter that has an IPv4 address.</summary>
    public static List<SendInterfaceOption> List()
    {
        var options = new List<SendInterfaceOption> { new(null, "Automatic (Windows routing)", null) };

        foreach (var (adapter, address) in Connected())
        {
            options.Add(new SendInterfaceOption(adapter.Id, $"{adapter.Name} ({address})", adapter.Name));
        }

        return options;
    }

    /// <summary>The IPv4 address of the adapter with this id, or null when it's gone or has none.</summary>
    public static IPAddress? FindAddress(string id) =>
        Connected().FirstOrDefault(c => string.Equals(c.Adapter.Id, id, StringComparison.OrdinalIgnoreCase)).Address;

    /// <summary>
    /// The address viewers open for an HLS stream on this web port: the chosen adapter's address,
    /// or with automatic routing the first connected adapter's (this PC's name when there is none).
    /// </summary>
    public static string HlsUrl(int port, string? interfaceId)
    {
        var address = interfaceId is null ? Connected().FirstOrDefault().Address : FindAddress(interfaceId);
        return $"http://{address?.ToString() ?? Dns.GetHostName()}:{port}/";
    }

    private static List<(NetworkInterface Adapter, IPAddress Address)> Connected()
    {
        var connected = new List<(NetworkInterface, IPAddress)>();
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up
                    || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                var address = adapter.GetIPProperties().UnicastAddresses
                    .Select(u => u.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (address is not null)
                {
                    connected.Add((adapter, address));
                }
            }
        }
        catch (NetworkInformationException ex)
        {
            Trace.WriteLine($"[SendInterfaces] Couldn't list the network adapters: {ex.Message}");
        }

        return connected;
    }
}
