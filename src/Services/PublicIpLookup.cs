using System.Net.Http;
using System.Text.Json;
using RalsaDex.Localization;
using RalsaDex.Models;

namespace RalsaDex.Services;

/// <summary>
/// Finds the public egress IP and its time zone by asking JSON "what is my IP"
/// services in order until one answers.
/// </summary>
public static class PublicIpLookup
{
    /// <summary>The sources, tried in order.</summary>
    internal static IReadOnlyList<(string Name, string Url)> Sources { get; set; } =
    [
        ("ipinfo.io", "https://ipinfo.io/json"),
        ("ipapi.co", "https://ipapi.co/json/"),
        ("ipwho.is", "https://ipwho.is/"),
    ];

    /// <summary>
    /// The first source's answer; each source that fails or answers without an ip is
    /// reported through <paramref name="onSourceFailed"/>(name, reason). Null when all fail.
    /// </summary>
    public static async Task<PublicIpInfo?> GetAsync(Action<string, string> onSourceFailed, CancellationToken cancellationToken)
    {
        // A fresh client per lookup: a pooled connection opened before the tunnel
        // came up would still report the old route's IP.
        using HttpClient http = CreateClient();
        foreach ((string name, string url) in Sources)
        {
            try
            {
                string body = await http.GetStringAsync(url, cancellationToken).ConfigureAwait(false);
                using JsonDocument json = JsonDocument.Parse(body);
                JsonElement root = json.RootElement;
                string? ip = ReadString(root, "ip");
                if (ip is null)
                {
                    onSourceFailed(name, Loc.T("ErrIpSourceNoIp"));
                    continue;
                }

                string? timeZone = root.TryGetProperty("timezone", out JsonElement zone) && zone.ValueKind == JsonValueKind.Object
                    ? ReadString(zone, "id")
                    : ReadString(root, "timezone");
                return new PublicIpInfo(ip, timeZone, name);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                onSourceFailed(name, ex.Message);
            }
        }

        return null;
    }

    private static string? ReadString(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(property, out JsonElement value)
        && value.ValueKind == JsonValueKind.String
        && value.GetString() is { Length: > 0 } text
            ? text
            : null;

    private static HttpClient CreateClient()
    {
        HttpClient client = new() { Timeout = TimeSpan.FromSeconds(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("RalsaDex");
        return client;
    }
}
