/*
 * Immutable snapshot of the tunnel's state and message, with optional kill-switch, interface,
 * proxy and latency details set through init.
 */
using RalsaDex.Localization;
using RalsaDex.Models;

namespace RalsaDex.Services;

public sealed record TunnelStatus(TunnelState State, LocalizedText Message)
{
    public bool KillSwitchActive { get; init; }
    public string? TunnelInterfaceName { get; init; }
    public ProxyEndpoint? Proxy { get; init; }
    public TimeSpan? LastLatency { get; init; }
}
