using System.Net;
using System.Net.Sockets;
using System.Text;
using RalsaDex.Localization;
using RalsaDex.Models;
using RalsaDex.Services;

namespace RalsaDex.Tests;

public class ProxyProbeTests : IDisposable
{
    private readonly TcpListener _proxy = new(IPAddress.Loopback, 0);
    private readonly DnsEndPoint _originalTarget = ProxyProbe.ProbeTarget;

    public ProxyProbeTests()
    {
        ProxyProbe.ProbeTarget = new DnsEndPoint("probe.test", 443);
        _proxy.Start();
    }

    private int Port => ((IPEndPoint)_proxy.LocalEndpoint).Port;

    public void Dispose()
    {
        _proxy.Stop();
        ProxyProbe.ProbeTarget = _originalTarget;
    }

    [Fact]
    public async Task Socks5_WithPassword_ConnectsToProbeTarget()
    {
        Task<string> server = ServeSocks5Async("secret");

        ProbeResult result = await CheckAsync(ProxyKind.Socks5, "secret");

        Assert.True(result.Success, result.Message);
        Assert.Null(result.Warning);
        Assert.Equal("probe.test:443", await server);
    }

    [Fact]
    public async Task Socks5_WrongPassword_Fails()
    {
        _ = ServeSocks5Async("secret");

        ProbeResult result = await CheckAsync(ProxyKind.Socks5, "wrong");

        Assert.False(result.Success);
        Assert.Equal(Loc.T("ProbeAuthRejected"), result.Message);
    }

    [Fact]
    public async Task Http_200_PassesWithUdpWarning()
    {
        Task<string> server = ServeHttpAsync("HTTP/1.1 200 Connection established");

        ProbeResult result = await CheckAsync(ProxyKind.Http, "secret");

        Assert.True(result.Success, result.Message);
        Assert.Equal(Loc.T("ProbeHttpNoUdp"), result.Warning);
        string request = await server;
        Assert.StartsWith("CONNECT probe.test:443 HTTP/1.1\r\n", request);
        Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret")), request);
    }

    [Fact]
    public async Task Http_407_Fails()
    {
        _ = ServeHttpAsync("HTTP/1.1 407 Proxy Authentication Required");

        ProbeResult result = await CheckAsync(ProxyKind.Http, "wrong");

        Assert.False(result.Success);
        Assert.Equal(Loc.T("ProbeAuthRejected"), result.Message);
    }

    [Fact]
    public async Task ClosedPort_Fails()
    {
        int port = Port;
        _proxy.Stop();

        ProbeResult result = await ProxyProbe.CheckAsync(new ProxyEndpoint(ProxyKind.Socks5, "127.0.0.1", port, null, null),
            IPAddress.Loopback, TimeSpan.FromSeconds(5), CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal(Loc.T("ProbeRefused", new IPEndPoint(IPAddress.Loopback, port)), result.Message);
    }

    [Fact]
    public async Task Resolve_PutsIpv4First_AndKeepsLiterals()
    {
        Assert.Equal(IPAddress.Loopback, (await ProxyProbe.ResolveAsync("localhost", CancellationToken.None))[0]);
        Assert.Equal([IPAddress.IPv6Loopback], await ProxyProbe.ResolveAsync("::1", CancellationToken.None));
    }

    private Task<ProbeResult> CheckAsync(ProxyKind kind, string password) =>
        ProxyProbe.CheckAsync(new ProxyEndpoint(kind, "127.0.0.1", Port, "user", password),
            IPAddress.Loopback, TimeSpan.FromSeconds(5), CancellationToken.None);

    /// <summary>One SOCKS5 session (RFC 1928/1929) that accepts user/<paramref name="password"/>; returns the requested target.</summary>
    private async Task<string> ServeSocks5Async(string password)
    {
        using TcpClient client = await _proxy.AcceptTcpClientAsync();
        NetworkStream stream = client.GetStream();
        byte[] header = await ReadAsync(stream, 2);
        byte[] methods = await ReadAsync(stream, header[1]);
        Assert.Contains((byte)2, methods);
        await stream.WriteAsync(new byte[] { 5, 2 });

        await ReadAsync(stream, 1);
        string user = Encoding.UTF8.GetString(await ReadAsync(stream, (await ReadAsync(stream, 1))[0]));
        string pass = Encoding.UTF8.GetString(await ReadAsync(stream, (await ReadAsync(stream, 1))[0]));
        bool accepted = user == "user" && pass == password;
        await stream.WriteAsync(new byte[] { 1, (byte)(accepted ? 0 : 1) });
        if (!accepted)
        {
            return string.Empty;
        }

        byte[] request = await ReadAsync(stream, 5);
        string host = Encoding.ASCII.GetString(await ReadAsync(stream, request[4]));
        byte[] port = await ReadAsync(stream, 2);
        await stream.WriteAsync(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0x10, 0x00 });
        return $"{host}:{(port[0] << 8) | port[1]}";
    }

    /// <summary>One HTTP CONNECT exchange answered with <paramref name="statusLine"/>; returns the request head.</summary>
    private async Task<string> ServeHttpAsync(string statusLine)
    {
        using TcpClient client = await _proxy.AcceptTcpClientAsync();
        NetworkStream stream = client.GetStream();
        StringBuilder head = new();
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            head.Append((char)(await ReadAsync(stream, 1))[0]);
        }

        await stream.WriteAsync(Encoding.ASCII.GetBytes(statusLine + "\r\n\r\n"));
        return head.ToString();
    }

    private static async Task<byte[]> ReadAsync(NetworkStream stream, int count)
    {
        byte[] buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer);
        return buffer;
    }
}
