using RalsaDex.Localization;
using RalsaDex.Models;

namespace RalsaDex.Services;

/// <summary>
/// A normalised proxy URL, or the localised reason it could not be normalised.
/// </summary>
/// <remarks>
/// Validation text is produced lazily through <see cref="ErrorText"/>, so it
/// resolves in whichever language is active when it is finally shown.
/// </remarks>
public sealed record ProxyParseResult(ProxyEndpoint? Endpoint, LocalizedText? ErrorText)
{
    /// <summary>
    /// Success depends only on the endpoint; ErrorText is ignored whenever an endpoint is present.
    /// </summary>
    public bool Success => Endpoint is not null;
    /// <summary>
    /// Resolved on every access, so the text follows the language active at the time it is read.
    /// </summary>
    public string? Error => ErrorText?.Text;

    public static ProxyParseResult Ok(ProxyEndpoint endpoint) => new(endpoint, null);
    public static ProxyParseResult Fail(LocalizedText error) => new(null, error);

    /// <summary>Failure built from a localisation key and its arguments.</summary>
    public static ProxyParseResult Fail(string key, params object[] args) => new(null, LocalizedText.Of(key, args));
}
