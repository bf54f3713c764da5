using RalsaDex.Services;

namespace RalsaDex.Models;

/// <summary>The public egress IP and the time zone of its location.</summary>
/// <param name="Ip">The public IP address.</param>
/// <param name="TimeZone">IANA time zone id, or null when the source gave none.</param>
/// <param name="Source">Name of the source that answered.</param>
public sealed record PublicIpInfo(string Ip, string? TimeZone, string Source)
{
    /// <summary>The zone with its current offset, e.g. "Europe/Kyiv (UTC+02:00)"; null without a zone.</summary>
    public string? TimeZoneDisplay
    {
        get
        {
            if (TimeZone is null)
            {
                return null;
            }

            try
            {
                return SystemTimeZone.Describe(TimeZoneInfo.FindSystemTimeZoneById(TimeZone));
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                return TimeZone;
            }
        }
    }
}
