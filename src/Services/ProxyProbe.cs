/*
 * Checks an upstream proxy in two steps. ResolveAsync turns its host into addresses, IPv4 first.
 * CheckAsync opens TCP to one address and runs a SOCKS5 or HTTP CONNECT handshake toward
 * ProbeTarget. Each handshake returns null on success or a localized reason. CheckAsync turns that
 * reason, a timeout, a refusal or a socket or I/O error into a ProbeResult with the elapsed time.
 * The connection is closed after the handshake and no data passes through the tunnel.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RalsaDex.Localization;
using RalsaDex.Models;

namespace RalsaDex.Services;

/// <summary>
/// Resolves the proxy and checks that it really relays: it asks the proxy to
/// CONNECT to a well-known host, speaking SOCKS5 (RFC 1928, with RFC 1929
/// username/password) or HTTP CONNECT.
/// </summary>
public static class ProxyProbe
{
    /// <summary>The host the proxy is asked to reach.</summary>
    internal static DnsEndPoint ProbeTarget { get; set; } = new("cloudflare-dns.com", 443);

    /// <summary>The host's addresses, IPv4 first; an IP literal is returned as is.</summary>
    public static async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken)
    {
        // An IP literal skips DNS.
        if (IPAddress.TryParse(host, out IPAddress? literal))
        {
            return [literal];
        }

        IPAddress[] addresses;
        try
        {
            addresses = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
        }
        catch (SocketException)
        {
            // A failed lookup and an empty result raise the same error.
            addresses = [];
        }

        if (addresses.Length == 0)
        {
            throw new InvalidOperationException(Loc.T("ErrResolveFailed", host));
        }

        // OrderBy is stable, so the resolver's order within each family is kept.
        return addresses.OrderBy(address => address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToArray();
    }

    /// <summary>Connects to the proxy at <paramref name="address"/> and has it open a tunnel to <see cref="ProbeTarget"/>.</summary>
    public static async Task<ProbeResult> CheckAsync(ProxyEndpoint proxy, IPAddress address, TimeSpan timeout, CancellationToken cancellationToken)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        IPEndPoint endpoint = new(address, proxy.Port);
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One deadline covers both the TCP connect and the handshake.
        deadline.CancelAfter(timeout);
        try
        {
            using TcpClient client = new(address.AddressFamily);
            await client.ConnectAsync(endpoint, deadline.Token).ConfigureAwait(false);
            NetworkStream stream = client.GetStream();
            string? failure = proxy.Kind == ProxyKind.Http
                ? await HttpConnectAsync(stream, proxy, deadline.Token).ConfigureAwait(false)
                : await Socks5ConnectAsync(stream, proxy, deadline.Token).ConfigureAwait(false);
            if (failure is not null)
            {
                return ProbeResult.Fail(failure, stopwatch.Elapsed);
            }

            // Only an HTTP success carries a note.
            return ProbeResult.Ok(stopwatch.Elapsed, proxy.Kind == ProxyKind.Http ? Loc.T("ProbeHttpNoUdp") : null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the deadline's own cancellation counts as a timeout; the caller's cancellation
            // propagates.
            return ProbeResult.Fail(Loc.T("ProbeTimedOut", endpoint, timeout.TotalSeconds), stopwatch.Elapsed);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
        {
            // This filter sits ahead of the general socket catch, so a refusal gets its own
            // message.
            return ProbeResult.Fail(Loc.T("ProbeRefused", endpoint), stopwatch.Elapsed);
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            return ProbeResult.Fail(Loc.T("ProbeUnreachable", endpoint, ex.Message), stopwatch.Elapsed);
        }
    }

    /// <returns>Null when the proxy connected to the target, else the reason it did not.</returns>
    private static async Task<string?> Socks5ConnectAsync(NetworkStream stream, ProxyEndpoint proxy, CancellationToken cancellationToken)
    {
        bool withPassword = proxy.Username is not null;
        // SOCKS5 greeting: version, method count, then methods, 0 for no authentication and 2 for
        // username/password, offered only with a username.
        byte[] greeting = withPassword ? [5, 2, 0, 2] : [5, 1, 0];
        await stream.WriteAsync(greeting, cancellationToken).ConfigureAwait(false);

        byte[] choice = new byte[2];
        await stream.ReadExactlyAsync(choice, cancellationToken).ConfigureAwait(false);
        // The reply holds the version and the chosen method.
        if (choice[0] != 5)
        {
            return Loc.T("ProbeBadReply", "SOCKS5");
        }

        // Method 2 is accepted only if it was offered; any other method except 0 counts as
        // rejected.
        if (choice[1] == 2 && withPassword)
        {
            byte[] user = Encoding.UTF8.GetBytes(proxy.Username!);
            byte[] password = Encoding.UTF8.GetBytes(proxy.Password ?? string.Empty);
            byte[] login = [1, (byte)user.Length, .. user, (byte)password.Length, .. password];
            await stream.WriteAsync(login, cancellationToken).ConfigureAwait(false);

            byte[] status = new byte[2];
            await stream.ReadExactlyAsync(status, cancellationToken).ConfigureAwait(false);
            // Only the status byte is checked; zero means accepted.
            if (status[1] != 0)
            {
                return Loc.T("ProbeAuthRejected");
            }
        }
        else if (choice[1] != 0)
        {
            return Loc.T("ProbeAuthRejected");
        }

        byte[] host = Encoding.ASCII.GetBytes(ProbeTarget.Host);
        // CONNECT by domain name (address type 3), port big-endian: 443 becomes 0x01, 0xBB.
        byte[] request = [5, 1, 0, 3, (byte)host.Length, .. host, (byte)(ProbeTarget.Port >> 8), (byte)ProbeTarget.Port];
        await stream.WriteAsync(request, cancellationToken).ConfigureAwait(false);

        byte[] reply = new byte[5];
        // Five bytes: version, reply code, reserved, address type and the first byte of the bound
        // address.
        await stream.ReadExactlyAsync(reply, cancellationToken).ConfigureAwait(false);
        if (reply[0] != 5)
        {
            return Loc.T("ProbeBadReply", "SOCKS5");
        }

        if (reply[1] != 0)
        {
            return Loc.T("ProbeConnectRefused", $"SOCKS5 reply {reply[1]}");
        }

        // The bound address follows: IPv4, a length-prefixed name (its first byte
        // is already read) or IPv6, then the port.
        int remaining = reply[3] switch
        {
            1 => 3 + 2,
            4 => 15 + 2,
            _ => reply[4] + 2,
        };
        // E.g. IPv4 leaves 3 address bytes plus a 2-byte port, 5; a 10-byte name leaves 10 + 2 =
        // 12.
        await stream.ReadExactlyAsync(new byte[remaining], cancellationToken).ConfigureAwait(false);
        // The bound address is drained, leaving the stream at the start of tunnel data.
        return null;
    }

    /// <returns>Null when the proxy connected to the target, else the reason it did not.</returns>
    private static async Task<string?> HttpConnectAsync(NetworkStream stream, ProxyEndpoint proxy, CancellationToken cancellationToken)
    {
        string target = $"{ProbeTarget.Host}:{ProbeTarget.Port}";
        StringBuilder request = new($"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n");
        if (proxy.Username is not null)
        {
            // Basic credentials encode "user:password"; a null password gives "user:".
            string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{proxy.Username}:{proxy.Password}"));
            request.Append($"Proxy-Authorization: Basic {credentials}\r\n");
        }

        request.Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request.ToString()), cancellationToken).ConfigureAwait(false);

        using StreamReader reader = new(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
        string? statusLine = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        // At most three parts: "HTTP/1.1 200 Connection established" splits into version, code and
        // reason.
        string[] parts = statusLine?.Split(' ', 3) ?? [];
        if (parts.Length < 2 || !parts[0].StartsWith("HTTP/", StringComparison.Ordinal))
        {
            return Loc.T("ProbeBadReply", "HTTP");
        }

        // Only 200 counts as connected; 407 means the credentials were refused, and any other code
        // reports the full status line.
        return parts[1] switch
        {
            "200" => null,
            "407" => Loc.T("ProbeAuthRejected"),
            _ => Loc.T("ProbeConnectRefused", statusLine!),
        };
    }
}
