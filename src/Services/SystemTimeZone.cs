/*
 * Reads the active Windows time zone, compares it with an IANA zone id, and switches it by running
 * tzutil with the mapped Windows id. Each read clears the TimeZoneInfo cache first, so a change
 * made by SetAsync or from outside the process shows up on the next call.
 */
using RalsaDex.Localization;
using Microsoft.Win32;

namespace RalsaDex.Services;

/// <summary>
/// Reads and changes the active Windows time zone.
/// .NET exposes the current zone, but switching it requires the Windows-specific tzutil tool.
/// </summary>
public static class SystemTimeZone
{
    public static TimeZoneInfo Current
    {
        get
        {
            // Without clearing, TimeZoneInfo.Local keeps returning the zone cached when it was
            // first read and would not see a switch.
            TimeZoneInfo.ClearCachedData();
            return TimeZoneInfo.Local;
        }
    }

    public static string? ToWindowsId(string ianaId)
        => TimeZoneInfo.TryConvertIanaIdToWindowsId(ianaId, out string? windowsId) ? windowsId : null;

    /// <summary>
    /// True when the active Windows zone matches the proxy's IANA zone.
    /// </summary>
    public static bool Matches(string ianaId)
    {
        TimeZoneInfo current = Current;
        string? windowsId = ToWindowsId(ianaId);
        if (windowsId is not null)
        {
            return string.Equals(current.Id, windowsId, StringComparison.OrdinalIgnoreCase);
        }

        // Reached only when the IANA id has no Windows mapping: the UTC offsets of both zones at
        // the current instant are compared instead, so two zones that share an offset right now
        // count as matching.
        try
        {
            TimeZoneInfo expected = TimeZoneInfo.FindSystemTimeZoneById(ianaId);
            DateTime now = DateTime.UtcNow;
            return current.GetUtcOffset(now) == expected.GetUtcOffset(now);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // An id that the system cannot resolve is treated as matching.
            return true;
        }
    }

    public static string Describe(TimeZoneInfo zone)
    {
        TimeSpan offset = zone.GetUtcOffset(DateTime.UtcNow);
        string sign = offset < TimeSpan.Zero ? "-" : "+";
        // An offset of -5:30 gives sign "-" and Duration 05:30, so the text ends "(UTC-05:30)"; a
        // zero offset prints "+00:00".
        return $"{zone.Id} (UTC{sign}{offset.Duration():hh\\:mm})";
    }

    public static async Task<string> SetAsync(string ianaId, CancellationToken cancellationToken = default)
    {
        string windowsId = ToWindowsId(ianaId)
            ?? throw new InvalidOperationException(Loc.T("ErrTimeZoneNoMapping", ianaId));

        CommandResult result = await CommandRunner.RunAsync("tzutil",
            ["/s", windowsId],
            TimeSpan.FromSeconds(15),
            cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException(Loc.T("ErrTimeZoneSetFailed", windowsId, result.Output));
        }

        TimeZoneInfo.ClearCachedData();
        return windowsId;
    }

    /// <summary>
    /// Reads the Windows "automatic time zone" service state without modifying it.
    /// </summary>
    public static bool IsAutoUpdateEnabled()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\tzautoupdate");
            // A missing key or a non-integer Start value gives false; any integer other than 4
            // gives true.
            return key?.GetValue("Start") is int start && start != 4;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
