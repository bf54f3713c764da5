using System.Xml.Linq;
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

    /// <summary>
    /// Registers the task from a definition, so that it also starts on battery
    /// and is never stopped by Task Scheduler's time limit.
    /// </summary>
    public static async Task EnableAsync()
    {
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        string user = $@"{Environment.UserDomainName}\{Environment.UserName}";
        XDocument definition = new(new XDeclaration("1.0", "UTF-16", null),
            new XElement(ns + "Task", new XAttribute("version", "1.2"),
                new XElement(ns + "Triggers",
                    new XElement(ns + "LogonTrigger", new XElement(ns + "UserId", user))),
                new XElement(ns + "Principals",
                    new XElement(ns + "Principal", new XAttribute("id", "Author"),
                        new XElement(ns + "UserId", user),
                        new XElement(ns + "LogonType", "InteractiveToken"),
                        new XElement(ns + "RunLevel", "HighestAvailable"))),
                new XElement(ns + "Settings",
                    new XElement(ns + "DisallowStartIfOnBatteries", false),
                    new XElement(ns + "StopIfGoingOnBatteries", false),
                    new XElement(ns + "ExecutionTimeLimit", "PT0S")),
                new XElement(ns + "Actions", new XAttribute("Context", "Author"),
                    new XElement(ns + "Exec", new XElement(ns + "Command", Environment.ProcessPath)))));

        string file = Path.GetTempFileName();
        try
        {
            definition.Save(file);
            await RunOrThrowAsync(["/Create", "/TN", TaskName, "/XML", file, "/F"]).ConfigureAwait(false);
        }
        finally
        {
            File.Delete(file);
        }
    }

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
