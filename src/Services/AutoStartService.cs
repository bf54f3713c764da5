using RalsaDex.Localization;

namespace RalsaDex.Services;

/// <summary>
/// Starts RalsaDex at logon. The app runs elevated, so it is registered as a
/// Task Scheduler task with the highest run level rather than a Run key.
/// </summary>
public static class AutoStartService
{
    public const string TaskName = "RalsaDex";

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public static async Task<bool> IsEnabledAsync()
    {
        CommandResult result = await CommandRunner.RunAsync("schtasks", ["/Query", "/TN", TaskName], Timeout, CancellationToken.None)
            .ConfigureAwait(false);
        return result.Success;
    }

    public static Task EnableAsync() =>
        RunOrThrowAsync(["/Create", "/TN", TaskName, "/TR", $"\"{Environment.ProcessPath}\"", "/SC", "ONLOGON", "/RL", "HIGHEST", "/F"]);

    public static Task DisableAsync() => RunOrThrowAsync(["/Delete", "/TN", TaskName, "/F"]);

    private static async Task RunOrThrowAsync(string[] arguments)
    {
        CommandResult result = await CommandRunner.RunAsync("schtasks", arguments, Timeout, CancellationToken.None).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException(Loc.T("ErrAutoStartCommandFailed", result.Output));
        }
    }
}
