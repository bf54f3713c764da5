using System.IO;
using System.Reflection;
using RalsaDex.Localization;

namespace RalsaDex.Services;

/// <summary>
/// Locates the bundled runtime binaries (<c>tun2socks.exe</c> and <c>wintun.dll</c>).
/// </summary>
public sealed record RuntimeAssets(string Tun2SocksPath, string WintunPath)
{
    public const string Tun2SocksFileName = "tun2socks.exe";
    public const string WintunFileName = "wintun.dll";

    /// <summary>
    /// Directory that contains the application itself.
    /// </summary>
    public static string BaseDirectory { get; } =
        Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? Environment.ProcessPath)
        ?? AppContext.BaseDirectory;

    public static IEnumerable<string> CandidateDirectories()
    {
        yield return Path.Combine(BaseDirectory, "runtime");
        yield return BaseDirectory;

        // During development the executable lives in a build output folder below the
        // project root, so walk up a few levels looking for a "runtime" folder.
        DirectoryInfo? current = new(BaseDirectory);
        // Checks BaseDirectory and at most five ancestors; BaseDirectory/runtime can be yielded
        // twice, which only repeats a lookup.
        for (int depth = 0; depth < 6 && current is not null; depth++)
        {
            string candidate = Path.Combine(current.FullName, "runtime");
            if (Directory.Exists(candidate))
            {
                yield return candidate;
            }

            current = current.Parent;
        }
    }

    public static RuntimeAssets Locate()
    {
        string? tun2socks = null;
        string? wintun = null;

        foreach (string directory in CandidateDirectories())
        {
            // ??= keeps the first hit in candidate order, so BaseDirectory/runtime wins over
            // BaseDirectory, which wins over folders found by walking up.
            tun2socks ??= ExistingFile(directory, Tun2SocksFileName);
            wintun ??= ExistingFile(directory, WintunFileName);
        }

        List<string> missing = [];
        if (tun2socks is null)
        {
            missing.Add(Tun2SocksFileName);
        }

        if (wintun is null)
        {
            missing.Add(WintunFileName);
        }

        // Both names are reported together, so one error lists every file that is missing.
        if (missing.Count > 0)
        {
            throw new RuntimeAssetsMissingException(missing);
        }

        // tun2socks loads wintun.dll relative to its own directory, so copy it there
        // when it is not already present.
        string colocatedWintun = Path.Combine(Path.GetDirectoryName(tun2socks)!, WintunFileName);
        // When wintun.dll already sits beside tun2socks nothing is copied, and WintunPath keeps
        // the first match, which may lie elsewhere.
        if (!File.Exists(colocatedWintun))
        {
            File.Copy(wintun!, colocatedWintun, overwrite: false);
            wintun = colocatedWintun;
        }

        return new RuntimeAssets(tun2socks!, wintun!);
    }

    private static string? ExistingFile(string directory, string fileName)
    {
        string path = Path.Combine(directory, fileName);
        return File.Exists(path) ? path : null;
    }
}

public sealed class RuntimeAssetsMissingException(IReadOnlyList<string> missing) : Exception(BuildMessage(missing))
{
    public IReadOnlyList<string> Missing { get; } = missing;

    /// <summary>
    /// The message names the runtime folder under BaseDirectory as the place for the files.
    /// </summary>
    private static string BuildMessage(IReadOnlyList<string> missing) => Loc.T("ErrRuntimeMissing",
        string.Join(", ", missing),
        Path.Combine(RuntimeAssets.BaseDirectory, "runtime"));
}
