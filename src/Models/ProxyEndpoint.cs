using System.Net;
using System.Net.Sockets;

namespace RalsaDex.Models;

/// <summary>A parsed upstream proxy.</summary>
public sealed record ProxyEndpoint(ProxyKind Kind, string Host, int Port, string? Username, string? Password)
{
    /// <summary>The value of tun2socks' <c>-proxy</c> argument.</summary>
    public string ToProxyUri() => Format(includePassword: true);

    /// <summary>The same URI without the password, for the log.</summary>
    public string ToDisplayString() => Format(includePassword: false);

    private string Format(bool includePassword)
    {
        string scheme = Kind == ProxyKind.Http ? "http" : "socks5";
        string credentials = string.Empty;
        // Credentials appear only with a username, and a password without a username is never
        // written; both parts are percent-escaped so a colon or @ in them cannot split the URI.
        if (Username is not null)
        {
            credentials = Uri.EscapeDataString(Username);
            if (includePassword && Password is not null)
            {
                credentials += ":" + Uri.EscapeDataString(Password);
            }

            credentials += "@";
        }

        bool isIpv6 = IPAddress.TryParse(Host, out IPAddress? address) && address.AddressFamily == AddressFamily.InterNetworkV6;
        string host = isIpv6 ? $"[{Host}]" : Host;
        return $"{scheme}://{credentials}{host}:{Port}";
    }
}
