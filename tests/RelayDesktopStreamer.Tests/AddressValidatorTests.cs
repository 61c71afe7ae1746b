/*
 * Checks two jobs of AddressValidator: turning a receiver address pasted from another player into
 * a PastedAddress, and grading an address, port and transport choice as Ok, Warning or Blocking.
 * Every theory row also checks that a message is present exactly when the grade isn't Ok.
 */
using RelayDesktopStreamer.Services;

namespace RelayDesktopStreamer.Tests;

public class AddressValidatorTests
{
    [Fact]
    public void PastedReceiverAddressesAreTidied()
    {
        Assert.Equal(new PastedAddress("239.1.1.1", 1234, false), AddressValidator.TidyPasted("udp://@239.1.1.1:1234"));
        Assert.Equal(new PastedAddress("239.1.1.2", 5004, true), AddressValidator.TidyPasted(" RTP://239.1.1.2:5004/?ttl=2 "));
        Assert.Equal(new PastedAddress("fd00::1", 5000, null), AddressValidator.TidyPasted("[fd00::1]:5000"));
        Assert.Equal(new PastedAddress("receiver.lan", 9000, null), AddressValidator.TidyPasted("receiver.lan:9000"));
        // An address without a port, or one with a web scheme, gives null.
        Assert.Null(AddressValidator.TidyPasted("239.1.1.1"));
        Assert.Null(AddressValidator.TidyPasted("fd00::1"));
        Assert.Null(AddressValidator.TidyPasted("http://example.test/"));
    }

    /// <summary>
    /// In these rows, an empty or unparsable address, a bare number, or a port outside 1-65535
    /// blocks. A transport that doesn't match the address only warns: a unicast address sent as
    /// multicast, or a multicast group sent as unicast.
    /// </summary>
    [Theory]
    [InlineData("", 1234, true, AddressSeverity.Blocking)]
    [InlineData("not an address", 1234, false, AddressSeverity.Blocking)]
    [InlineData("1234", 1234, false, AddressSeverity.Blocking)]
    [InlineData("239.1.1.1", 0, true, AddressSeverity.Blocking)]
    [InlineData("239.1.1.1", 65536, true, AddressSeverity.Blocking)]
    [InlineData("239.1.1.1", 1234, true, AddressSeverity.Ok)]
    [InlineData("[ff02::1]", 1234, true, AddressSeverity.Ok)]
    [InlineData("192.168.1.20", 1234, false, AddressSeverity.Ok)]
    [InlineData("receiver.lan", 1234, false, AddressSeverity.Ok)]
    [InlineData("192.168.1.20", 1234, true, AddressSeverity.Warning)]
    [InlineData("receiver.lan", 1234, true, AddressSeverity.Warning)]
    [InlineData("239.1.1.1", 1234, false, AddressSeverity.Warning)]
    public void DestinationRules(string address, int port, bool multicast, AddressSeverity expected)
    {
        var result = AddressValidator.ValidateDestination(address, port, multicast);

        Assert.Equal(expected, result.Severity);
        Assert.Equal(expected == AddressSeverity.Ok, result.Message is null);
    }

    [Fact]
    public void HlsPortMustBeAPort()
    {
        Assert.Equal(AddressSeverity.Ok, AddressValidator.ValidateHlsPort(8080).Severity);
        Assert.Equal(AddressSeverity.Blocking, AddressValidator.ValidateHlsPort(0).Severity);
    }
}
