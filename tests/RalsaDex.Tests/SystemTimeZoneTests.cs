using RalsaDex.Localization;
using RalsaDex.Services;

namespace RalsaDex.Tests;

/// <summary>Runs against stubs/tzutil, which records each call's arguments.</summary>
public class SystemTimeZoneTests : IDisposable
{
    private readonly StubTools _tzutil = new("RALSADEX_TZUTIL_LOG");

    public void Dispose() => _tzutil.Dispose();

    [Fact]
    public async Task Set_PassesTheWindowsZoneToTzutil_AndRefusesZonesWithoutOne()
    {
        Assert.Equal("FLE Standard Time", await SystemTimeZone.SetAsync("Europe/Kyiv"));
        Assert.Equal(["/s FLE Standard Time"], File.ReadAllLines(_tzutil.FilePath));

        InvalidOperationException error = await Assert.ThrowsAsync<InvalidOperationException>(() => SystemTimeZone.SetAsync("Mars/Olympus"));

        Assert.Equal(Loc.T("ErrTimeZoneNoMapping", "Mars/Olympus"), error.Message);
        Assert.Equal(["/s FLE Standard Time"], File.ReadAllLines(_tzutil.FilePath));
    }
}
