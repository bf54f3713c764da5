using System.Net;
using RalsaDex.Interop;
using RalsaDex.Services;

namespace RalsaDex.Tests;

public class KillSwitchTests
{
    [Theory]
    [InlineData("172.16.0.0/12", 0xAC100000u, 0xFFF00000u)]
    [InlineData("192.168.1.7/16", 0xC0A80000u, 0xFFFF0000u)]
    [InlineData("255.255.255.255/32", 0xFFFFFFFFu, 0xFFFFFFFFu)]
    [InlineData("0.0.0.0/0", 0u, 0u)]
    public void ParseCidr_GivesHostOrderNetworkAndMask(string cidr, uint network, uint mask)
    {
        Assert.Equal((network, mask), KillSwitch.ParseCidr(cidr));
    }

    [Fact]
    public void ToHostOrder_PutsFirstOctetHighest()
    {
        Assert.Equal(0x0A010203u, KillSwitch.ToHostOrder(IPAddress.Parse("10.1.2.3")));
    }

    [Theory]
    [InlineData("203.0.113.5")]
    [InlineData("fe80::1%4")]
    public void SockaddrInet_RoundTripsAddress(string address)
    {
        IPAddress expected = IPAddress.Parse(address);

        Assert.Equal(expected, IpHelper.SockaddrInet.FromIpAddress(expected).ToIpAddress());
    }
}
