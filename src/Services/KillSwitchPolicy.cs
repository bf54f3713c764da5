using System.Net;

namespace RalsaDex.Services;

/// <summary>What the kill switch lets through while everything else is blocked.</summary>
public sealed class KillSwitchPolicy
{
    public ulong TunnelInterfaceLuid { get; init; }

    public IReadOnlyList<IPAddress> ProxyAddresses { get; init; } = [];

    public int ProxyPort { get; init; }

    public bool AllowLan { get; init; }

    public bool BlockDnsOutsideTunnel { get; init; }

    public bool BlockIpv6 { get; init; }

    /// <summary>The physical adapter must keep renewing its DHCP lease.</summary>
    public bool AllowDhcp { get; init; } = true;
}
