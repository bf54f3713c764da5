/*
 * Runs the tun2socks engine as a child process, sends its output lines to the log callback and
 * reports exits that were not requested. Start builds the argument list, launches the process
 * while holding _gate and stores it in _process. StopAsync takes the process out of _process under
 * the same lock before killing it, which is how the Exited handler tells a requested stop from a
 * crash. The -interface probe result is cached in a static field shared by every instance, and
 * DisposeAsync simply runs StopAsync.
 */
using System.Diagnostics;
using System.Text;
using RalsaDex.Localization;
using RalsaDex.Models;

namespace RalsaDex.Services;

/// <summary>
/// Owns the <c>tun2socks</c> child process that carries the TUN traffic.
/// </summary>
public sealed class Tun2SocksProcess(RuntimeAssets assets, Action<string> log) : IAsyncDisposable
{
    private readonly Lock _gate = new();
    private Process? _process;
    /// <summary>
    /// Null until a probe finishes; a probe that throws leaves it null, so the next call tries
    /// again.
    /// </summary>
    private static bool? _supportsInterfaceFlag;

    /// <summary>
    /// Raised after the engine exits on its own (crash, killed, ...). Not raised when
    /// we stop it deliberately.
    /// </summary>
    public event Action<int>? ExitedUnexpectedly;

    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                return _process is { HasExited: false };
            }
        }
    }

    /// <summary>
    /// Whether the bundled binary supports <c>-interface</c>.
    /// </summary>
    public static async Task<bool> SupportsInterfaceFlagAsync(RuntimeAssets assets, CancellationToken cancellationToken)
    {
        if (_supportsInterfaceFlag is { } cached) return cached;
        try
        {
            CommandResult result = await CommandRunner.RunAsync(assets.Tun2SocksPath, ["-help"],
                TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
            string combined = result.StdOut + "\n" + result.StdErr;
            // The flag is detected whether it appears in standard output or standard error.
            _supportsInterfaceFlag = combined.Contains("-interface", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
        return _supportsInterfaceFlag.Value;
    }

    public void Start(ProxyEndpoint proxy, TunnelOptions options, string bindInterfaceName)
    {
        lock (_gate)
        {
            // Only a live process blocks a new start; one that has already exited is simply
            // replaced.
            if (_process is { HasExited: false })
            {
                throw new InvalidOperationException(Loc.T("ErrTun2SocksAlreadyRunning"));
            }

            ProcessStartInfo startInfo = new()
            {
                FileName = assets.Tun2SocksPath,
                WorkingDirectory = Path.GetDirectoryName(assets.Tun2SocksPath)!,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };

            // ArgumentList escapes values correctly, which matters for the proxy URI.
            startInfo.ArgumentList.Add("-device");
            startInfo.ArgumentList.Add("tun://" + options.TunnelName);
            startInfo.ArgumentList.Add("-proxy");
            startInfo.ArgumentList.Add(proxy.ToProxyUri());
            startInfo.ArgumentList.Add("-mtu");
            startInfo.ArgumentList.Add(options.Mtu.ToString());
            startInfo.ArgumentList.Add("-loglevel");
            startInfo.ArgumentList.Add(options.LogLevel);

            // Bind the engine's outgoing traffic to the given interface.
            if (!string.IsNullOrWhiteSpace(bindInterfaceName))
            {
                // A null, empty or whitespace name leaves -interface out entirely.
                startInfo.ArgumentList.Add("-interface");
                startInfo.ArgumentList.Add(bindInterfaceName);
            }

            log(Loc.T("LogTun2SocksStarting", proxy.ToDisplayString(), options.TunnelName, options.Mtu));

            Process process = new()
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true,
            };

            process.OutputDataReceived += (_, e) => LogChildLine(e.Data);
            process.ErrorDataReceived += (_, e) => LogChildLine(e.Data);
            process.Exited += (_, _) =>
            {
                // The exit code is read before locking; SafeExitCode yields -1 when it cannot be
                // read.
                int code = SafeExitCode(process);

                // Start() holds the gate until the field is set, so an instant exit is still seen here.
                lock (_gate)
                {
                    // If StopAsync cleared _process before killing, or a later Start replaced it,
                    // the reference differs and the handler returns without logging or raising the
                    // event.
                    if (!ReferenceEquals(_process, process)) return;
                }

                log(Loc.T("LogTun2SocksExited", code));
                ExitedUnexpectedly?.Invoke(code);
            };

            // On failure the field is never assigned, so the previous _process value is kept.
            if (!process.Start())
            {
                process.Dispose();
                throw new InvalidOperationException(Loc.T("ErrTun2SocksStartFailed"));
            }

            // Asynchronous reads can begin only after Start succeeds; the handlers attached above
            // then receive each line.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _process = process;
        }
    }

    public async Task StopAsync()
    {
        Process? process;
        // Swapping the field out under the lock means concurrent callers get the process at most
        // once; the others see null and return.
        lock (_gate)
        {
            process = _process;
            _process = null;
        }

        if (process is null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                // Kills the whole process tree, then waits up to 10 seconds; a timeout surfaces as
                // OperationCanceledException and is logged separately.
                process.Kill(entireProcessTree: true);
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }

            log(Loc.T("LogTun2SocksStopped"));
        }
        catch (OperationCanceledException)
        {
            log(Loc.T("LogTun2SocksStopTimeout"));
        }
        catch (Exception ex)
        {
            log(Loc.T("LogTun2SocksStopError", ex.Message));
        }
        finally
        {
            // Runs after success, timeout or error, so the Process object is disposed on every
            // path that got past the null check.
            process.Dispose();
        }
    }

    private void LogChildLine(string? line)
    {
        if (!string.IsNullOrWhiteSpace(line))
        {
            // Each non-blank line is trimmed and prefixed, so "  ready " becomes "[tun2socks]
            // ready".
            log("[tun2socks] " + line.Trim());
        }
    }

    private static int SafeExitCode(Process process)
    {
        try
        {
            // ExitCode throws InvalidOperationException when the process has not exited or has no
            // associated process.
            return process.ExitCode;
        }
        catch (InvalidOperationException)
        {
            return -1;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }
}
