/*
 * Carries a proxy probe outcome: Ok builds a localized message from the elapsed milliseconds and
 * can attach a warning, while Fail keeps the caller's message as given.
 */
using RalsaDex.Localization;

namespace RalsaDex.Services;

public sealed record ProbeResult(bool Success, string Message, TimeSpan Elapsed)
{
    /// <summary>Optional warning that may accompany a successful probe.</summary>
    public string? Warning { get; init; }

    public static ProbeResult Ok(TimeSpan elapsed, string? warning = null) =>
        new(true, Loc.T("ProbeOk", elapsed.TotalMilliseconds), elapsed) { Warning = warning };

    public static ProbeResult Fail(string message, TimeSpan elapsed) =>
        new(false, message, elapsed);
}
