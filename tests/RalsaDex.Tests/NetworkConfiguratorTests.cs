using System.Net;
using RalsaDex.Models;
using RalsaDex.Services;

namespace RalsaDex.Tests;

/// <summary>Runs against stubs/netsh, which records each call's arguments.</summary>
public class NetworkConfiguratorTests : IDisposable
{
    private readonly StubTools _netsh = new("RALSADEX_NETSH_LOG");

    public void Dispose() => _netsh.Dispose();

    [Fact]
    public async Task Routes_AreAddedThenRolledBackInReverse()
    {
        NetworkConfigurator network = new(_ => { });

        await network.AddTunnelDefaultRoutesAsync(new TunnelInterface("RalsaDex", 1, 7), new TunnelOptions(), CancellationToken.None);
        await network.AddProxyBypassRoutesAsync([IPAddress.Parse("203.0.113.5"), IPAddress.Parse("2001:db8::5")],
            new PhysicalPath(3, null, IsOnLink: true), CancellationToken.None);

        Assert.Equal(
        [
            "interface ipv4 delete route prefix=0.0.0.0/1 interface=7 store=active",
            "interface ipv4 add route prefix=0.0.0.0/1 interface=7 nexthop=198.18.0.1 metric=1 store=active",
            "interface ipv4 delete route prefix=128.0.0.0/1 interface=7 store=active",
            "interface ipv4 add route prefix=128.0.0.0/1 interface=7 nexthop=198.18.0.1 metric=1 store=active",
            "interface ipv4 delete route prefix=203.0.113.5/32 interface=3 store=active",
            "interface ipv4 add route prefix=203.0.113.5/32 interface=3 nexthop=0.0.0.0 metric=1 store=active",
        ], File.ReadAllLines(_netsh.FilePath));

        File.WriteAllText(_netsh.FilePath, string.Empty);
        await network.RollbackAsync();

        Assert.Equal(
        [
            "interface ipv4 delete route prefix=203.0.113.5/32 interface=3 store=active",
            "interface ipv4 delete route prefix=128.0.0.0/1 interface=7 store=active",
            "interface ipv4 delete route prefix=0.0.0.0/1 interface=7 store=active",
        ], File.ReadAllLines(_netsh.FilePath));
    }

    [Fact]
    public async Task BypassRoute_UsesGateway_WhenNotOnLink()
    {
        NetworkConfigurator network = new(_ => { });

        await network.AddProxyBypassRoutesAsync([IPAddress.Parse("203.0.113.5")],
            new PhysicalPath(3, IPAddress.Parse("192.0.2.1"), IsOnLink: false), CancellationToken.None);

        Assert.Contains("interface ipv4 add route prefix=203.0.113.5/32 interface=3 nexthop=192.0.2.1 metric=1 store=active",
            File.ReadAllLines(_netsh.FilePath));
    }
}
