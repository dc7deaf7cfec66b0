/*
 * Unit tests for static transport rules with no sockets involved. They cover escaping of pairing
 * URL query values, recognising USB tethering adapters from their name and description, the
 * private-or-loopback address filter, and the CORS origin allowlist.
 */
using System.Net;
using DalraVia.Transports;

namespace DalraVia.Tests;

public class TransportRuleTests
{
    [Fact]
    public void PairingUrlEscapesEveryValue()
    {
        // The token and name contain reserved characters. '&', '=', space and '#' must become %26,
        // %3D, %20 and %23, so they cannot split or end the query.
        var url = QrPairingUriBuilder.BuildPairingUrl("192.168.1.20", "a&b=c d", 19840, 19841, "Rig #1");

        Assert.Equal("https://pairing.example/dalravia/pair?ip=192.168.1.20&ws=19840&udp=19841&tok=a%26b%3Dc%20d&name=Rig%20%231", url);
    }

    [Theory]
    [InlineData("Ethernet 3", "USB RNDIS Gadget", true)]
    [InlineData("Ethernet 4", "Samsung Android USB Ethernet", true)]
    [InlineData("Wi-Fi", "Intel(R) Wi-Fi 6 AX201", false)]
    public void TetheringAdaptersAreKnownByName(string name, string description, bool expected)
    {
        Assert.Equal(expected, NetworkInterfaceHelper.IsUsbTetheringAdapter(name, description));
    }

    /// <summary>
    /// These cases cover range edges. 172.31 lies inside the 172.16/12 private block and 172.32
    /// lies outside it. An IPv4-mapped IPv6 address is judged by its IPv4 part. fd00::/8
    /// unique-local addresses are accepted. The 2001:db8 documentation prefix is rejected.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.31.0.9", true)]
    [InlineData("172.32.0.9", false)]
    [InlineData("192.168.0.4", true)]
    [InlineData("8.8.8.8", false)]
    [InlineData("::ffff:192.168.1.5", true)]
    [InlineData("fd00::1", true)]
    [InlineData("2001:db8::1", false)]
    public void OnlyLanAndLoopbackAddressesAreServed(string address, bool expected)
    {
        Assert.Equal(expected, LanTransportServer.IsPrivateOrLoopbackAddress(IPAddress.Parse(address)));
    }

    /// <summary>
    /// The origin must match scheme, host and port exactly. A different port, plain http, an added
    /// path, an unknown host or no origin at all is rejected.
    /// </summary>
    [Theory]
    [InlineData("https://dalravia.obnorix.com", true)]
    [InlineData("http://localhost:5173", true)]
    [InlineData("https://obnorix.com:8443", false)]
    [InlineData("http://obnorix.com", false)]
    [InlineData("https://obnorix.com/app", false)]
    [InlineData("https://evil.example", false)]
    [InlineData(null, false)]
    public void CorsAllowsOnlyKnownOrigins(string? origin, bool expected)
    {
        Assert.Equal(expected, LanTransportServer.IsAllowedCorsOrigin(origin));
    }
}
