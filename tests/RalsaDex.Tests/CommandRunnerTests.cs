using System.Diagnostics;
using RalsaDex.Services;

namespace RalsaDex.Tests;

public class CommandRunnerTests
{
    [Fact]
    public async Task Run_CapturesExitCodeAndBothStreams()
    {
        CommandResult result = await CommandRunner.RunAsync("sh", ["-c", "echo out; echo err >&2; exit 3"],
            TimeSpan.FromSeconds(10), CancellationToken.None);

        Assert.Equal(3, result.ExitCode);
        Assert.False(result.Success);
        Assert.Equal("out\n", result.StdOut);
        Assert.Equal("err\n", result.StdErr);
        Assert.Equal("out" + Environment.NewLine + "err", result.Output);
    }

    [Fact]
    public async Task Run_PastTimeout_KillsTheTreeAndFails()
    {
        string marker = Path.Combine(Path.GetTempPath(), $"ralsadex-{Guid.NewGuid():N}");
        Stopwatch stopwatch = Stopwatch.StartNew();

        CommandResult result = await CommandRunner.RunAsync("sh", ["-c", $"sh -c 'sleep 2; touch {marker}' & wait"],
            TimeSpan.FromMilliseconds(300), CancellationToken.None);

        Assert.False(result.Success);
        Assert.Contains("sh", result.Output);
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(2), stopwatch.Elapsed.ToString());
        await Task.Delay(TimeSpan.FromSeconds(2.5));
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public async Task Run_Cancelled_Throws()
    {
        using CancellationTokenSource cancel = new(TimeSpan.FromMilliseconds(200));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            CommandRunner.RunAsync("sleep", ["5"], TimeSpan.FromSeconds(30), cancel.Token));
    }
}
