/*
 * Keeps user preferences in a JSON file. Load reads it and Save writes it, both through the
 * SettingsJson type info, and each swallows every exception, so a missing, unreadable or corrupt
 * file yields defaults and a failed write is silent. The proxy string exists on disk only as
 * ProxyProtected, a Base64 DPAPI blob bound to the current Windows user. ProxyText is the
 * JSON-ignored plaintext view: it decrypts on each read and encrypts on each write.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalsaDex.Localization;

namespace RalsaDex.Infrastructure;

/// <summary>
/// User settings persisted as JSON under %LocalAppData%. The proxy URL is
/// stored encrypted with DPAPI because it may embed the proxy password.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Settable so the location can be redirected; Load and Save read it on every call rather than
    /// caching it.
    /// </summary>
    internal static string FilePath { get; set; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalsaDex",
            "settings.json");

    /// <summary>
    /// Protect and Unprotect must get identical entropy, so changing these bytes makes every stored
    /// proxy unreadable, and ProxyText then returns empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalsaDex/proxy");

    public string Language { get; set; } = Loc.CodeOf(AppLanguage.English);

    public string ProxyKind { get; set; } = "Socks5";

    public bool ReconnectOnStartup { get; set; }

    public string DnsServers { get; set; } = "1.1.1.1, 8.8.8.8";

    public bool AllowLanTraffic { get; set; } = true;

    public bool BlockDnsOutsideTunnel { get; set; } = true;

    public bool BlockIpv6 { get; set; } = true;

    public int Mtu { get; set; } = 1420;

    /// <summary>
    /// Serialized form of ProxyText; null means no proxy is set.
    /// </summary>
    public string? ProxyProtected { get; set; }

    [JsonIgnore]
    public string ProxyText
    {
        get
        {
            // Null or empty never reaches DPAPI, so a fresh settings object reads as an empty
            // proxy.
            if (string.IsNullOrEmpty(ProxyProtected))
            {
                return string.Empty;
            }

            try
            {
                byte[] protectedBytes = Convert.FromBase64String(ProxyProtected);
                byte[] plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception)
            {
                // Protected for another user/machine, so unreadable here.
                return string.Empty;
            }
        }
        set
        {
            // Assigning an empty string clears the blob to null, so "no proxy" and "empty proxy"
            // persist identically.
            ProxyProtected = string.IsNullOrEmpty(value)
                ? null
                : Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
        }
    }

    public static AppSettings Load()
    {
        try
        {
            // A file whose JSON is the literal null deserializes to null, which also falls back to
            // defaults.
            return !File.Exists(FilePath)
                ? new AppSettings()
                : JsonSerializer.Deserialize(File.ReadAllText(FilePath), SettingsJson.Default.AppSettings)
                    ?? new AppSettings();
        }
        catch (Exception)
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        try
        {
            // The null-forgiving operator assumes FilePath always has a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, SettingsJson.Default.AppSettings));
        }
        catch (Exception)
        {
            // Settings are convenience state, not critical to the tunnel.
        }
    }
}
