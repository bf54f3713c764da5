/*
 * Serves DNS for the tunnel adapter from a local UDP socket. Start binds the socket, builds an
 * HttpClient whose connect callback dials each DoH server's fixed address, and launches
 * ServeAsync. ServeAsync receives queries and hands each one to AnswerAsync without awaiting it.
 * AnswerAsync tries every DoH endpoint, then every UDP upstream, each under its own deadline, and
 * sends the first reply back to the asker. DisposeAsync cancels the shared token, closes the
 * socket and waits for the receive loop.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using RalsaDex.Localization;

namespace RalsaDex.Services;

/// <summary>A DNS-over-HTTPS server reached at a known address, so no lookup is needed to use it.</summary>
public sealed record DohEndpoint(IPAddress Address, string Host);

/// <summary>
/// The tunnel adapter's DNS server: a local UDP listener that forwards each
/// query over DNS-over-HTTPS (RFC 8484), then over plain UDP, and returns the
/// first answer to the asker.
/// </summary>
public sealed class DnsForwarder(Action<string> log) : IAsyncDisposable
{
    /// <summary>
    /// Each upstream gets this long before the next is tried; with two DoH servers and one UDP
    /// server, an unanswered query can take up to nine seconds.
    /// </summary>
    private static readonly TimeSpan UpstreamTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan FailureLogInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Request option that carries the DoH endpoint's address from AskDohAsync to
    /// ConnectToDohAddressAsync.
    /// </summary>
    private static readonly HttpRequestOptionsKey<IPAddress> DohAddress = new("RalsaDex.DohAddress");
    private const string DnsMessage = "application/dns-message";

    private readonly CancellationTokenSource _stopping = new();
    private UdpClient? _listener;
    private HttpClient? _http;
    private Task? _loop;
    /// <summary>
    /// Environment.TickCount64 value before which LogFailure stays silent; starting at zero lets
    /// the first failure log at once.
    /// </summary>
    private long _nextFailureLog;

    /// <summary>The listening IP: the tunnel adapter's DNS server.</summary>
    public IPAddress? Address { get; private set; }

    /// <summary>Binds <paramref name="listen"/> and serves until disposed. A busy port throws <see cref="SocketException"/>.</summary>
    public void Start(IPEndPoint listen, IReadOnlyList<IPEndPoint> upstreams, IReadOnlyList<DohEndpoint> doh)
    {
        _listener = new UdpClient(listen);
        Address = listen.Address;
        // The connect callback replaces the handler's own name resolution, so the URL keeps the
        // host name for TLS and the Host header while TCP goes to the known address.
        _http = new HttpClient(new SocketsHttpHandler { ConnectCallback = ConnectToDohAddressAsync });
        // The loop task is kept so DisposeAsync can wait for it to end.
        _loop = ServeAsync(_listener, upstreams, doh, _stopping.Token);
        log(Loc.T("LogDnsForwarderStarted", listen));
    }

    private async Task ServeAsync(UdpClient listener, IReadOnlyList<IPEndPoint> upstreams, IReadOnlyList<DohEndpoint> doh, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            UdpReceiveResult query;
            try
            {
                // Cancellation or a disposed socket ends the loop without logging.
                query = await listener.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
            catch (SocketException ex)
            {
                // Windows reports an earlier reply's unreachable asker on the next receive.
                LogFailure(ex.Message);
                continue;
            }

            // Not awaited, so a slow upstream does not hold up the next query; answers run
            // alongside the loop.
            _ = AnswerAsync(listener, query, upstreams, doh, cancellationToken);
        }
    }

    private async Task AnswerAsync(UdpClient listener, UdpReceiveResult query, IReadOnlyList<IPEndPoint> upstreams, IReadOnlyList<DohEndpoint> doh, CancellationToken cancellationToken)
    {
        string? lastError = null;
        // One index covers both lists, DoH first: with two DoH endpoints and one UDP upstream, i =
        // 0 and 1 ask DoH and i = 2 asks upstreams[0].
        for (int i = 0; i < doh.Count + upstreams.Count; i++)
        {
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Linked to the stopping token, so a stop also ends the current attempt.
            deadline.CancelAfter(UpstreamTimeout);
            try
            {
                byte[] answer = i < doh.Count
                    ? await AskDohAsync(doh[i], query.Buffer, deadline.Token).ConfigureAwait(false)
                    : await AskUdpAsync(upstreams[i - doh.Count], query.Buffer, deadline.Token).ConfigureAwait(false);
                // Sent from the listening socket, so the reply comes from the address the asker
                // queried.
                await listener.SendAsync(answer, query.RemoteEndPoint, cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                // Failures caused by a stop are not logged.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                lastError = ex.Message;
            }
        }

        // lastError stays null only when both lists are empty; then the query gets no reply and
        // nothing is logged. Otherwise only the last reason is logged.
        if (lastError is not null)
        {
            LogFailure(lastError);
        }
    }

    private async Task<byte[]> AskDohAsync(DohEndpoint endpoint, byte[] query, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, new UriBuilder(Uri.UriSchemeHttps, endpoint.Host, 443, "dns-query").Uri)
        {
            Content = new ByteArrayContent(query),
        };
        // RFC 8484 wire format in both directions; the address rides along for the connect
        // callback.
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(DnsMessage);
        request.Headers.Accept.ParseAdd(DnsMessage);
        request.Options.Set(DohAddress, endpoint.Address);

        using HttpResponseMessage response = await _http!.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-success status throws, so AnswerAsync moves on to the next upstream.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<byte[]> AskUdpAsync(IPEndPoint upstream, byte[] query, CancellationToken cancellationToken)
    {
        using UdpClient client = new(upstream.AddressFamily);
        // A connected UDP socket only receives datagrams from that upstream.
        client.Connect(upstream);
        await client.SendAsync(query, cancellationToken).ConfigureAwait(false);
        UdpReceiveResult reply = await client.ReceiveAsync(cancellationToken).ConfigureAwait(false);
        return reply.Buffer;
    }

    /// <summary>Connects to the endpoint's known address instead of resolving its host name.</summary>
    private static async ValueTask<Stream> ConnectToDohAddressAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        // Every request on this client comes from AskDohAsync, which sets this option.
        context.InitialRequestMessage.Options.TryGetValue(DohAddress, out IPAddress? address);
        Socket socket = new(address!.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // The port comes from the request URL, 443 here.
            await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), cancellationToken).ConfigureAwait(false);
            // The stream owns the socket; if connecting fails, the socket is disposed and the
            // exception rethrown.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Logs a failure at most once per <see cref="FailureLogInterval"/>, so an outage does not flood the log.</summary>
    private void LogFailure(string reason)
    {
        // Only the caller whose compare-exchange advances the deadline logs; e.g. a failure at
        // 1000 ms sets the next slot to 31000 ms, and failures before then, or concurrent losers,
        // stay silent.
        long now = Environment.TickCount64;
        long next = Interlocked.Read(ref _nextFailureLog);
        if (now >= next && Interlocked.CompareExchange(ref _nextFailureLog, now + (long)FailureLogInterval.TotalMilliseconds, next) == next)
        {
            log(Loc.T("LogDnsQueryFailed", reason));
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the loop and pending attempts stop, then close the socket to unblock a
        // pending receive, then wait for the loop before releasing the HTTP client.
        await _stopping.CancelAsync().ConfigureAwait(false);
        _listener?.Dispose();
        if (_loop is not null)
        {
            await _loop.ConfigureAwait(false);
        }

        _http?.Dispose();
        _stopping.Dispose();
    }
}
