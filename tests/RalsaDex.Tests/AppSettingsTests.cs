using RalsaDex.Infrastructure;

namespace RalsaDex.Tests;

public class AppSettingsTests : IDisposable
{
    private readonly string _originalPath = AppSettings.FilePath;
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"ralsadex-{Guid.NewGuid():N}");

    public AppSettingsTests() => AppSettings.FilePath = Path.Combine(_folder, "settings.json");

    public void Dispose()
    {
        AppSettings.FilePath = _originalPath;
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Fact]
    public void Save_ThenLoad_KeepsFields()
    {
        AppSettings saved = new()
        {
            Language = "uk",
            ProxyKind = "Http",
            ReconnectOnStartup = true,
            DnsServers = "9.9.9.9",
            AllowLanTraffic = false,
            BlockDnsOutsideTunnel = false,
            BlockIpv6 = false,
            Mtu = 1380,
            ProxyProtected = "c2VhbGVk",
        };

        saved.Save();

        Assert.Equivalent(saved, AppSettings.Load(), strict: true);
    }

    [Fact]
    public void UnreadableFile_GivesDefaults()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(AppSettings.FilePath, "{ not json");

        Assert.Equivalent(new AppSettings(), AppSettings.Load(), strict: true);
    }
}
