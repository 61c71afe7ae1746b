using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace RelayDesktopStreamer.Services;

public enum AddressSeverity
{
    Ok,
    /// <summary>Works, but probably not what was meant; the stream may still start.</summary>
    Warning,
    /// <summary>Can't work; Start refuses.</summary>
    Blocking
}

/// <summary>A short <see cref="Message"/> for the caption and a longer <see cref="Detail"/> for its tooltip.</summary>
public sealed record AddressValidationResult(AddressSeverity Severity, string? Message, string? Detail)
{
    public static AddressValidationResult Ok { get; } = new(AddressSeverity.Ok, null, null);
}

/// <summary>What <see cref="AddressValidator.TidyPasted"/> made of a pasted address; null parts weren't in it.</summary>
public sealed record PastedAddress(string Address, int? Port, bool? IsRtp);

/// <summary>The rules a destination address and port are checked against, in the window and before a run.</summary>
public static class AddressValidator
{
    /// <summary>
    /// Receiver apps hand out addresses such as <c>udp://@239.1.1.1:1234</c>. Returns the bare
    /// address with the port and protocol it carried, or null when there is nothing to tidy.
    /// </summary>
    public static PastedAddress? TidyPasted(string? text)
    {
        string address = text?.Trim() ?? string.Empty;
        bool? isRtp = null;

        int scheme = address.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            string name = address[..scheme].ToLowerInvariant();
            if (name is not ("udp" or "rtp"))
            {
                return null;
            }

            isRtp = name == "rtp";
            address = address[(scheme + 3)..];
        }

        // "@" means "listen on" to a receiver; options and a trailing slash mean nothing here.
        address = address.TrimStart('@');
        int options = address.IndexOfAny(['?', '/']);
        if (options >= 0)
        {
            address = address[..options];
        }

        int? port = null;
        int colon = address.LastIndexOf(':');
        // One colon is host:port; more are an IPv6 address, which carries a port only in brackets.
        if (colon > 0 && (address.IndexOf(':') == colon || address.StartsWith('['))
            && int.TryParse(address[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int parsed))
        {
            port = parsed;
            address = address[..colon];
        }

        address = address.Trim('[', ']');

        if (isRtp is null && port is null && address == text)
        {
            return null;
        }

        return new PastedAddress(address, port, isRtp);
    }

    /// <summary>
    /// An empty or unusable address, or a port outside 1-65535, blocks; a multicast transport
    /// with a unicast address, or the reverse, only warns.
    /// </summary>
    public static AddressValidationResult ValidateDestination(string? address, int port, bool multicast)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return new AddressValidationResult(AddressSeverity.Blocking, "Enter an address to send to.",
                "A multicast group such as 239.1.1.1, or the address of the computer that receives the stream.");
        }

        if (!TryNormalizeHost(address, out _, out var ip))
        {
            return new AddressValidationResult(AddressSeverity.Blocking, $"\"{address.Trim()}\" isn't a usable address.",
                "Use an IP address such as 239.1.1.1 or 192.168.1.20, or a computer name.");
        }

        var portProblem = ValidatePort(port, "The port");
        if (portProblem.Severity != AddressSeverity.Ok)
        {
            return portProblem;
        }

        // A name is taken for one computer: multicast groups have no names.
        bool isMulticast = ip is not null && (ip.AddressFamily == AddressFamily.InterNetworkV6
            ? ip.IsIPv6Multicast
            : ip.GetAddressBytes()[0] is >= 224 and <= 239);

        if (multicast && !isMulticast)
        {
            return new AddressValidationResult(AddressSeverity.Warning,
                "This is a single computer's address, but Multicast is chosen.",
                "Multicast goes to a group address (224.0.0.0 to 239.255.255.255). To send to one computer, choose Unicast.");
        }

        if (!multicast && isMulticast)
        {
            return new AddressValidationResult(AddressSeverity.Warning,
                "This is a multicast group address, but Unicast is chosen.",
                "To send to every receiver that joins this group, choose Multicast.");
        }

        return AddressValidationResult.Ok;
    }

    /// <summary>The web port an HLS destination serves viewers on.</summary>
    public static AddressValidationResult ValidateHlsPort(int port) => ValidatePort(port, "The web port");

    private static AddressValidationResult ValidatePort(int port, string what) => port is >= 1 and <= 65535
        ? AddressValidationResult.Ok
        : new AddressValidationResult(AddressSeverity.Blocking, $"{what} must be a number from 1 to 65535.", null);

    /// <summary>
    /// Accepts an IPv4 address, an IPv6 address (brackets optional) or a computer name. The host
    /// comes back without brackets; <paramref name="ip"/> is null for a name.
    /// </summary>
    public static bool TryNormalizeHost(string? address, out string host, out IPAddress? ip)
    {
        host = address?.Trim().Trim('[', ']') ?? string.Empty;
        ip = null;

        if (host.Length == 0)
        {
            return false;
        }

        // IPAddress.TryParse also takes short forms such as "1234"; a dotted IPv4 address needs all four parts.
        if (IPAddress.TryParse(host, out var parsed)
            && (parsed.AddressFamily == AddressFamily.InterNetworkV6 || host.Count(c => c == '.') == 3))
        {
            ip = parsed;
            host = parsed.ToString();
            return true;
        }

        return !host.All(c => char.IsDigit(c) || c == '.') && Uri.CheckHostName(host) == UriHostNameType.Dns;
    }
}
