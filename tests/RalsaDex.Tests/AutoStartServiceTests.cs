using System.Xml.Linq;
using RalsaDex.Localization;
using RalsaDex.Services;

namespace RalsaDex.Tests;

/// <summary>Runs against stubs/schtasks, which keeps the registered task definition in a file.</summary>
public class AutoStartServiceTests : IDisposable
{
    private readonly StubTools _schtasks = new("RALSADEX_SCHTASKS_TASK");

    public void Dispose() => _schtasks.Dispose();

    [Fact]
    public async Task Enable_RegistersALogonTaskThatIgnoresBatteryAndTimeLimit_AndDisableRemovesIt()
    {
        await AutoStartService.EnableAsync();

        Assert.True(await AutoStartService.IsEnabledAsync());
        XDocument definition = XDocument.Load(_schtasks.FilePath);
        string Value(string name) => definition.Descendants().Single(element => element.Name.LocalName == name).Value;
        Assert.Single(definition.Descendants(), element => element.Name.LocalName == "LogonTrigger");
        Assert.Equal("HighestAvailable", Value("RunLevel"));
        Assert.Equal("false", Value("DisallowStartIfOnBatteries"));
        Assert.Equal("false", Value("StopIfGoingOnBatteries"));
        Assert.Equal("PT0S", Value("ExecutionTimeLimit"));
        Assert.Equal(Environment.ProcessPath, Value("Command"));

        await AutoStartService.DisableAsync();
        Assert.False(await AutoStartService.IsEnabledAsync());

        InvalidOperationException error = await Assert.ThrowsAsync<InvalidOperationException>(AutoStartService.DisableAsync);
        Assert.Equal(Loc.T("ErrAutoStartCommandFailed", "ERROR: The system cannot find the file specified."), error.Message);
    }
}
