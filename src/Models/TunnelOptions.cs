/*
 * Holds init-only settings for one tunnel session, such as adapter name and addressing, MTU, DNS
 * servers, traffic-blocking switches and the health-check interval.
 */
namespace RalsaDex.Models;

/// <summary>Settings of one tunnel session.</summary>
public sealed class TunnelOptions
{
    /// <summary>Name of the wintun adapter that tun2socks creates.</summary>
    public string TunnelName { get; init; } = "RalsaDex";

    /// <summary>
    /// The adapter's address and gateway default to the same value.
    /// </summary>
    public string TunnelAddress { get; init; } = "198.18.0.1";

    public string TunnelGateway { get; init; } = "198.18.0.1";

    public int TunnelPrefixLength { get; init; } = 15;

    public int Mtu { get; init; } = 1420;

    public string LogLevel { get; init; } = "warning";

    public IReadOnlyList<string> DnsServers { get; init; } = [];

    public bool AllowLanTraffic { get; init; }

    public bool BlockDnsOutsideTunnel { get; init; }

    public bool BlockIpv6 { get; init; }

    /// <summary>
    /// Defaults to thirty seconds.
    /// </summary>
    public TimeSpan HealthCheckInterval { get; init; } = TimeSpan.FromSeconds(30);
}
