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

/// <summary>
/// Puts stubs/ first on PATH and points <c>variable</c> at a temporary file that the
/// stand-in writes; undone on dispose.
/// </summary>
internal sealed class StubTools : IDisposable
{
    private readonly string _variable;
    private readonly string? _originalPath = Environment.GetEnvironmentVariable("PATH");

    public StubTools(string variable)
    {
        _variable = variable;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(TestSupport.RepositoryRoot, "stubs") + Path.PathSeparator + _originalPath);
        Environment.SetEnvironmentVariable(variable, FilePath);
    }

    /// <summary>The stand-in's file; it does not exist until the stand-in writes it.</summary>
    public string FilePath { get; } = Path.Combine(Path.GetTempPath(), $"ralsadex-{Guid.NewGuid():N}");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _originalPath);
        Environment.SetEnvironmentVariable(_variable, null);
        File.Delete(FilePath);
    }
}
