using System.Collections.Concurrent;
using RalsaDex.Models;
using RalsaDex.Services;

namespace RalsaDex.Tests;

/// <summary>Runs against stubs/tun2socks.exe, which prints its arguments and exits.</summary>
public class Tun2SocksProcessTests
{
    [Fact]
    public async Task Start_PassesArguments_LogsOutput_AndReportsItsOwnExit()
    {
        ConcurrentQueue<string> log = new();
        TaskCompletionSource<int> exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        await using Tun2SocksProcess tunnel = new(new RuntimeAssets(TestSupport.StubPath("tun2socks.exe"), "wintun.dll"), log.Enqueue);
        tunnel.ExitedUnexpectedly += code => exited.TrySetResult(code);

        tunnel.Start(new ProxyEndpoint(ProxyKind.Socks5, "127.0.0.1", 1080, "user", "p@ss"), new TunnelOptions { Mtu = 1400 }, "Ethernet");

        Assert.Equal(0, await exited.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        string[] expected =
        [
            "-device", "tun://RalsaDex", "-proxy", "socks5://user:p%40ss@127.0.0.1:1080",
            "-mtu", "1400", "-loglevel", "warning", "-interface", "Ethernet",
        ];
        for (int i = 0; i < 50 && log.Count(line => line.StartsWith("[tun2socks] ")) < expected.Length; i++)
        {
            await Task.Delay(100);
        }

        Assert.Equal(expected.Select(argument => "[tun2socks] " + argument), log.Where(line => line.StartsWith("[tun2socks] ")));
        Assert.False(tunnel.IsRunning);
    }
}
