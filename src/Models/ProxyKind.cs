namespace RalsaDex.Models;

/// <summary>Protocol spoken to the upstream proxy.</summary>
public enum ProxyKind
{
    Socks5,
    Http,
}
