using RalsaDex.Models;
using RalsaDex.Services;

namespace RalsaDex.Tests;

public class TunnelControllerTests
{
    [Fact]
    public async Task Connect_WithUnparseableProxy_ThrowsAndReportsFaulted()
    {
        await using TunnelController controller = new();
        List<TunnelStatus> statuses = [];
        controller.StatusChanged += statuses.Add;

        InvalidOperationException error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            controller.ConnectAsync("socks4://proxy.example:1080", ProxyKind.Socks5, new TunnelOptions()));

        string expected = ProxyParser.Parse("socks4://proxy.example:1080").Error!;
        Assert.Equal(expected, error.Message);
        Assert.Equal(TunnelState.Faulted, statuses[^1].State);
        Assert.Equal(expected, statuses[^1].Message.Text);
        Assert.Equal(TunnelState.Faulted, controller.State);
    }

    [Fact]
    public async Task Connect_WhileConnected_IsRejectedAndLeavesTheSessionAlone()
    {
        await using TunnelController controller = new();
        typeof(TunnelController).GetProperty(nameof(TunnelController.State))!.SetValue(controller, TunnelState.Connected);
        List<TunnelStatus> statuses = [];
        controller.StatusChanged += statuses.Add;

        InvalidOperationException error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            controller.ConnectAsync("socks5://127.0.0.1:1080", ProxyKind.Socks5, new TunnelOptions()));

        Assert.Equal(Localization.Loc.T("ErrSessionAlreadyActive"), error.Message);
        Assert.Empty(statuses);
        Assert.Equal(TunnelState.Connected, controller.State);
    }

    [Fact]
    public async Task ForceRestoreNetwork_ReportsDisconnected()
    {
        await using TunnelController controller = new();
        List<TunnelStatus> statuses = [];
        controller.StatusChanged += statuses.Add;

        await controller.ForceRestoreNetworkAsync();

        Assert.Equal(TunnelState.Disconnected, Assert.Single(statuses).State);
        Assert.False(Assert.Single(statuses).KillSwitchActive);
    }
}
