// Loc.Current and the settable sources are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalsaDex.Tests;

internal static class TestSupport
{
    /// <summary>The repository root: the folder that holds RalsaDex.slnx.</summary>
    public static string RepositoryRoot { get; } = FindRoot();

    public static string StubPath(string name) => Path.Combine(RepositoryRoot, "stubs", name);

    private static string FindRoot()
    {
        DirectoryInfo? directory = new(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "RalsaDex.slnx")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new DirectoryNotFoundException("RalsaDex.slnx");
    }
}
