/*
 * Turns pasted proxy text into a ProxyEndpoint or a localized failure. Parse normalizes the text,
 * then uses ParseWithScheme when it starts with a URL scheme and ParseBare otherwise, where the
 * caller's default kind applies. Both paths reach Build, which checks the host, the port range and
 * that a password comes with a user. IsPort and LooksLikeHost are used both to pick a token layout
 * and to validate it.
 */
using System.Net;
using System.Text.RegularExpressions;
using RalsaDex.Models;

namespace RalsaDex.Services;

public static partial class ProxyParser
{
    [GeneratedRegex("^[a-zA-Z][a-zA-Z0-9+\\-.]*://", RegexOptions.CultureInvariant)]
    private static partial Regex SchemePrefix();

    /// <summary>
    /// Dot-separated labels of up to 63 letters, digits, underscores or hyphens, with no hyphen at
    /// either end of a label, and 1 to 253 characters in total.
    /// </summary>
    [GeneratedRegex("^(?=.{1,253}$)([a-zA-Z0-9_](([a-zA-Z0-9_\\-]{0,61})[a-zA-Z0-9_])?\\.)*[a-zA-Z0-9_](([a-zA-Z0-9_\\-]{0,61})[a-zA-Z0-9_])?$", RegexOptions.CultureInvariant)]
    private static partial Regex HostNamePattern();

    [GeneratedRegex("\\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Whitespace();

    /// <param name="raw">Що юзер вставив: «host:port:user:pass», «socks5://u:p@h:port», Chrome-формат.</param>
    /// <param name="defaultKind">Для формату без схеми — який тип проксі взяти.</param>
    public static ProxyParseResult Parse(string raw, ProxyKind defaultKind = ProxyKind.Socks5)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return ProxyParseResult.Fail("ParseEmpty");
        }

        // Outer spaces go first, then surrounding quote characters, then every remaining
        // whitespace run, so ` "host : 8080" ` becomes "host:8080".
        var text = Whitespace().Replace(raw.Trim().Trim('"', '\''), string.Empty);
        return SchemePrefix().IsMatch(text)
            ? ParseWithScheme(text)
            : ParseBare(text, defaultKind);
    }

    private static ProxyParseResult ParseWithScheme(string text)
    {
        var separator = text.IndexOf("://", StringComparison.Ordinal);
        var schemeName = text[..separator].ToLowerInvariant();
        var rest = text[(separator + 3)..];

        ProxyKind kind;
        switch (schemeName)
        {
            case "socks":
            case "socks5":
            case "socks5h":
                kind = ProxyKind.Socks5;
                break;
            case "http":
            case "https":
                kind = ProxyKind.Http;
                break;
            case "socks4":
            case "socks4a":
                // SOCKS4 variants get their own message instead of the generic one that names the
                // scheme.
                return ProxyParseResult.Fail("ParseSocks4Unsupported");
            default:
                return ProxyParseResult.Fail("ParseSchemeUnsupported", schemeName);
        }

        string? username = null;
        string? password = null;
        // The last '@' ends the user info and the first ':' inside it splits user from password,
        // so "u:p@s:s@h:1" gives user "u" and password "p@s:s", both percent-decoded.
        var userInfoSeparator = rest.LastIndexOf('@');
        if (userInfoSeparator >= 0)
        {
            var userInfo = rest[..userInfoSeparator];
            rest = rest[(userInfoSeparator + 1)..];
            var credentialsSeparator = userInfo.IndexOf(':');
            if (credentialsSeparator < 0)
            {
                username = Unescape(userInfo);
            }
            else
            {
                username = Unescape(userInfo[..credentialsSeparator]);
                password = Unescape(userInfo[(credentialsSeparator + 1)..]);
            }
        }

        // A path, query or fragment after the authority is dropped before host and port are split.
        var pathSeparator = rest.IndexOfAny(['/', '?', '#']);
        if (pathSeparator >= 0)
        {
            rest = rest[..pathSeparator];
        }

        var (host, port, splitFailure) = SplitHostPort(rest);
        if (splitFailure is not null)
        {
            return ProxyParseResult.Fail(splitFailure);
        }

        return Build(kind, host!, port, username, password);
    }

    private static ProxyParseResult ParseBare(string text, ProxyKind defaultKind)
    {
        // Bare user info is split the same way but is not percent-decoded.
        var atIndex = text.LastIndexOf('@');
        if (atIndex >= 0)
        {
            var userInfo = text[..atIndex];
            var hostPart = text[(atIndex + 1)..];
            var colon = userInfo.IndexOf(':');
            var user = colon < 0 ? userInfo : userInfo[..colon];
            var pass = colon < 0 ? null : userInfo[(colon + 1)..];
            var (host, port, failure) = SplitHostPort(hostPart);
            if (failure is not null)
            {
                return ProxyParseResult.Fail(failure);
            }

            return Build(defaultKind, host!, port, user, pass);
        }

        // A leading bracket marks an IPv6 literal, whose colons would break the token split below.
        if (text.StartsWith('['))
        {
            var (host, port, failure) = SplitHostPort(text);
            if (failure is not null)
            {
                return ProxyParseResult.Fail(failure);
            }

            return Build(defaultKind, host!, port, null, null);
        }

        var tokens = text.Split(':');
        return tokens.Length switch
        {
            2 => TryBuildFromTokens(defaultKind, tokens[0], tokens[1], null, null),
            4 when LooksLikeHost(tokens[0]) && IsPort(tokens[1]) =>
                TryBuildFromTokens(defaultKind, tokens[0], tokens[1], tokens[2], tokens[3]),
            4 when LooksLikeHost(tokens[2]) && IsPort(tokens[3]) =>
                TryBuildFromTokens(defaultKind, tokens[2], tokens[3], tokens[0], tokens[1]),
            4 => ProxyParseResult.Fail("ParseFourPartsAmbiguous"),
            3 => ProxyParseResult.Fail("ParseThreeParts"),
            _ => ProxyParseResult.Fail("ParseUnrecognized"),
        };
    }

    private static ProxyParseResult TryBuildFromTokens(ProxyKind kind, string host, string port, string? user, string? pass)
    {
        // The two-token layout arrives with an unchecked port, so IsPort guards int.Parse against
        // non-numeric text.
        if (!IsPort(port))
        {
            return ProxyParseResult.Fail("ParseInvalidPort", port);
        }

        return Build(kind, host, int.Parse(port), user, pass);
    }

    /// <summary>
    /// Every successful parse ends here. IPv6 brackets are removed only after validation, empty
    /// user or password strings become null, and a user without a password is allowed.
    /// </summary>
    private static ProxyParseResult Build(ProxyKind kind, string host, int port, string? user, string? pass)
    {
        if (!LooksLikeHost(host))
        {
            return ProxyParseResult.Fail("ParseInvalidHost", host);
        }

        if (port is < 1 or > 65535)
        {
            return ProxyParseResult.Fail("ParsePortOutOfRange", port);
        }

        if (!string.IsNullOrEmpty(pass) && string.IsNullOrEmpty(user))
        {
            return ProxyParseResult.Fail("ParsePasswordWithoutUser");
        }

        return ProxyParseResult.Ok(new ProxyEndpoint(
            kind,
            host.Trim('[', ']'),
            port,
            string.IsNullOrEmpty(user) ? null : user,
            string.IsNullOrEmpty(pass) ? null : pass));
    }

    /// <summary>(host, port, загальна помилка локалізації).</summary>
    private static (string? Host, int Port, Localization.LocalizedText? Failure) SplitHostPort(string text)
    {
        // Each return sets either host or Failure, and port is 0 whenever a failure is returned.
        if (string.IsNullOrEmpty(text))
        {
            return (null, 0, Localization.LocalizedText.Of("ParseMissingHostPort"));
        }

        string host;
        string portText;
        if (text.StartsWith('['))
        {
            // For "[::1]:1080" the host is "::1", and the remainder must be a colon followed by a
            // valid port.
            var closing = text.IndexOf(']');
            if (closing < 0)
            {
                return (null, 0, Localization.LocalizedText.Of("ParseIpv6MissingBracket"));
            }

            host = text[1..closing];
            var remainder = text[(closing + 1)..];
            if (remainder.Length < 2 || remainder[0] != ':' || !IsPort(remainder[1..]))
            {
                return (null, 0, Localization.LocalizedText.Of("ParseIpv6Format"));
            }

            return (host, int.Parse(remainder[1..]), null);
        }

        // Splitting at the last colon leaves any earlier colons in the host, where LooksLikeHost
        // later judges them.
        var split = text.LastIndexOf(':');
        if (split < 0)
        {
            return (null, 0, Localization.LocalizedText.Of("ParseMissingPort"));
        }

        host = text[..split];
        portText = text[(split + 1)..];
        if (!IsPort(portText))
        {
            return (null, 0, Localization.LocalizedText.Of("ParsePortInvalidShort", portText));
        }

        return (host, int.Parse(portText), null);
    }

    /// <summary>
    /// One to five characters that parse as an int from 1 to 65535, so "0" and "65536" fail.
    /// </summary>
    private static bool IsPort(string s) =>
        s.Length is > 0 and <= 5 && int.TryParse(s, out var port) && port is >= 1 and <= 65535;

    /// <summary>
    /// Brackets are trimmed only for the IP check, so "[::1]" passes while the hostname pattern
    /// sees the raw text.
    /// </summary>
    private static bool LooksLikeHost(string s) =>
        !string.IsNullOrWhiteSpace(s) &&
        (IPAddress.TryParse(s.Trim('[', ']'), out _) || HostNamePattern().IsMatch(s));

    /// <summary>
    /// Falls back to the raw text if decoding throws.
    /// </summary>
    private static string Unescape(string s)
    {
        try
        {
            return Uri.UnescapeDataString(s);
        }
        catch (UriFormatException)
        {
            return s;
        }
    }
}
