using System.Net;
using System.Net.Sockets;
using System.Text;
using RalsaDex.Localization;
using RalsaDex.Models;
using RalsaDex.Services;

namespace RalsaDex.Tests;

public class PublicIpLookupTests : IDisposable
{
    private readonly IReadOnlyList<(string Name, string Url)> _originalSources = PublicIpLookup.Sources;
    private readonly HttpListener _server = new();
    private readonly string _baseUrl;
    private readonly List<(string Source, string Reason)> _failures = [];

    public PublicIpLookupTests()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        _baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_baseUrl);
        _server.Start();
        _ = ServeAsync();
    }

    public void Dispose()
    {
        _server.Close();
        PublicIpLookup.Sources = _originalSources;
    }

    [Fact]
    public async Task FailedSource_IsReported_AndNextSourceAnswers()
    {
        PublicIpLookup.Sources = [("broken", _baseUrl + "error"), ("good", _baseUrl + "object-zone")];

        PublicIpInfo? info = await LookupAsync();

        Assert.Equal(new PublicIpInfo("203.0.113.7", "Europe/Kyiv", "good"), info);
        Assert.Equal("broken", Assert.Single(_failures).Source);
    }

    [Fact]
    public async Task AnswerWithoutIp_IsReported_AndStringZoneIsRead()
    {
        PublicIpLookup.Sources = [("empty", _baseUrl + "no-ip"), ("plain", _baseUrl + "string-zone")];

        PublicIpInfo? info = await LookupAsync();

        Assert.Equal(new PublicIpInfo("198.51.100.9", "America/New_York", "plain"), info);
        Assert.Equal([("empty", Loc.T("ErrIpSourceNoIp"))], _failures);
    }

    [Fact]
    public async Task AllSourcesFailing_GiveNull()
    {
        PublicIpLookup.Sources = [("broken", _baseUrl + "error")];

        Assert.Null(await LookupAsync());
        Assert.Single(_failures);
    }

    private Task<PublicIpInfo?> LookupAsync() =>
        PublicIpLookup.GetAsync((source, reason) => _failures.Add((source, reason)), CancellationToken.None);

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _server.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            string? body = context.Request.Url!.AbsolutePath switch
            {
                "/object-zone" => """{"ip":"203.0.113.7","timezone":{"id":"Europe/Kyiv","utc":"+02:00"}}""",
                "/string-zone" => """{"ip":"198.51.100.9","timezone":"America/New_York"}""",
                "/no-ip" => """{"success":false}""",
                _ => null,
            };
            context.Response.StatusCode = body is null ? 500 : 200;
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "error");
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }
}
