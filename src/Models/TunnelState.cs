namespace RalsaDex.Models;

/// <summary>Lifecycle of a tunnel session.</summary>
public enum TunnelState
{
    Disconnected,
    Connecting,
    Connected,
    Degraded,
    Disconnecting,
    Faulted,
}
