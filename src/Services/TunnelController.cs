/*
 * Drives one proxy tunnel session from a raw proxy line to a running tun2socks process with bypass
 * routes, a local DNS forwarder and kill switch filters, and back again. ConnectAsync,
 * DisconnectAsync and the restart path take one semaphore and share the component fields.
 * ConnectCoreAsync sets those fields, and TeardownAsync clears them. Connect resolves and probes
 * the proxy, routes it over the physical path, starts the process, waits for its adapter,
 * configures DNS and default routes, then engages the kill switch and a periodic health monitor.
 * An unexpected process exit triggers a bounded, delayed rebuild that leaves bypass routes and
 * filters in place. Each state change reaches the UI as a log line and a status snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using RalsaDex.Models;

namespace RalsaDex.Services;

/// <summary>
/// Owns a tunnel session end to end: proxy probing, physical path detection, equivalent route
/// creation, tun2socks lifecycle, runtime DNS, WFP kill switch engine and ordered teardown.
/// </summary>
public sealed class TunnelController : IAsyncDisposable
{
    /// <summary>
    /// Restart budget for a session, reset to zero only on a successful connect. Restarts 1 to 3
    /// rebuild the process, and the fourth unexpected exit since connect leaves the session
    /// Degraded.
    /// </summary>
    private const int MaxTunnelRestarts = 3;

    /// <summary>
    /// DoH hostnames resolved when the DNS forwarder starts; up to two IPv4 addresses of each
    /// become DoH upstreams.
    /// </summary>
    private static readonly string[] DohHosts = { "cloudflare-dns.com", "dns.google" };

    /// <summary>
    /// Held by connect, disconnect and tunnel restarts, so those three do not change the session
    /// fields at the same time.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);

    /// <summary>
    /// Session components created by ConnectCoreAsync or a restart; TeardownAsync disposes each
    /// non-null one and sets it back to null.
    /// </summary>
    private KillSwitch? _killSwitch;
    private DnsForwarder? _dns;
    private Tun2SocksProcess? _tunnel;
    private NetworkConfigurator? _network;
    private TunnelInterface? _tunnelInterface;
    private Session? _session;
    /// <summary>
    /// Cancels the health monitor; teardown cancels it and awaits _healthTask before any component
    /// is disposed.
    /// </summary>
    private CancellationTokenSource? _sessionCts;
    private Task? _healthTask;
    private int _restartCount;

    /// <summary>Human log lines for the UI.</summary>
    public event Action<string>? LogAppended;

    /// <summary>Status snapshots for the UI.</summary>
    public event Action<TunnelStatus>? StatusChanged;

    /// <summary>Current tunnel state.</summary>
    public TunnelState State { get; private set; } = TunnelState.Disconnected;

    /// <summary>True when the WFP kill switch is currently engaged.</summary>
    public bool IsKillSwitchEngaged => _killSwitch?.IsEngaged ?? false;

    /// <summary>Establishes the tunnel session through the given proxy.</summary>
    /// <param name="rawProxy">Raw proxy input line.</param>
    /// <param name="defaultKind">Protocol used when the input does not state one.</param>
    /// <param name="options">Tunnel options.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task ConnectAsync(string rawProxy, ProxyKind defaultKind, TunnelOptions options, CancellationToken cancellationToken = default)
    {
        // The lock is taken before the state check, so two concurrent connects cannot both pass
        // it; a cancelled wait throws before any state change.
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Disconnected and Faulted both allow a new connect. The lock is released by hand here
        // because the try/finally below has not been entered yet.
        if (State is TunnelState.Connecting or TunnelState.Connected or TunnelState.Degraded)
        {
            _mutex.Release();
            throw new InvalidOperationException(Localization.Loc.T("ErrSessionAlreadyActive"));
        }

        try
        {
            SetState(TunnelState.Connecting, Localization.LocalizedText.Of("StatePreparing"));
            await ConnectCoreAsync(rawProxy, defaultKind, options, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure in the connect sequence tears down whatever was built so far before
            // reporting Faulted and rethrowing to the caller.
            Log(Localization.Loc.T("LogConnectFailed", ex.Message));
            await TeardownAsync(restoreNetwork: true).ConfigureAwait(false);
            SetState(TunnelState.Faulted, Localization.LocalizedText.Literal(ex.Message));
            throw;
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>Tears the tunnel down and restores the original network state.</summary>
    public async Task DisconnectAsync()
    {
        // Waits with no token, so a disconnect queues behind a running connect or restart instead
        // of giving up.
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            // Only Disconnected is a no-op; Faulted still goes through teardown.
            if (State == TunnelState.Disconnected)
            {
                return;
            }

            SetState(TunnelState.Disconnecting, Localization.LocalizedText.Of("StateDisconnecting"));
            await TeardownAsync(restoreNetwork: true).ConfigureAwait(false);
            SetState(TunnelState.Disconnected, Localization.LocalizedText.Of("StateDisconnected"));
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>Emergency cleanup that restores the original network state.</summary>
    public async Task ForceRestoreNetworkAsync()
    {
        // Runs teardown without taking the lock and ends in Disconnected whatever the prior state
        // was.
        Log(Localization.Loc.T("LogEmergencyRestore"));
        await TeardownAsync(restoreNetwork: true).ConfigureAwait(false);
        SetState(TunnelState.Disconnected, Localization.LocalizedText.Of("StateNetworkRestored"));
    }

    /// <summary>Looks up the current public egress IP.</summary>
    public async Task<PublicIpInfo?> GetPublicIpAsync(CancellationToken cancellationToken = default)
    {
        // Each failing lookup source is logged through the callback; a null result is logged once
        // more as a total failure.
        var info = await PublicIpLookup.GetAsync((source, reason) => Log(Localization.Loc.T("LogPublicIpSourceFailed", source, reason)),
            cancellationToken).ConfigureAwait(false);
        if (info is null)
        {
            Log(Localization.Loc.T("LogPublicIpFailed", Localization.Loc.T("ErrAllIpSourcesFailed")));
        }

        return info;
    }

    private async Task ConnectCoreAsync(string rawProxy, ProxyKind defaultKind, TunnelOptions options, CancellationToken cancellationToken)
    {
        // A parse failure becomes an InvalidOperationException carrying the parser's message,
        // which ConnectAsync turns into Faulted.
        var parsed = ProxyParser.Parse(rawProxy, defaultKind);
        if (!parsed.Success)
        {
            throw new InvalidOperationException(parsed.Error);
        }

        var proxy = parsed.Endpoint;
        Log(Localization.Loc.T("LogProxySelected", proxy.ToDisplayString()));

        if (!NetworkConfigurator.HasUsableNetwork())
        {
            throw new InvalidOperationException(Localization.Loc.T("ErrNoUsableNetwork"));
        }

        var assets = RuntimeAssets.Locate();
        Log(Localization.Loc.T("LogRuntimePath", assets.Tun2SocksPath));

        SetState(TunnelState.Connecting, Localization.LocalizedText.Of("StateResolvingProxy"));
        // addresses[0] then serves as the proxy's address for the probe, the physical path lookup
        // and the host handed to tun2socks.
        var addresses = await ProxyProbe.ResolveAsync(proxy.Host, cancellationToken).ConfigureAwait(false);
        Log(Localization.Loc.T("LogProxyResolved", string.Join(", ", addresses)));

        SetState(TunnelState.Connecting, Localization.LocalizedText.Of("StateProbingProxy"));
        // The probe runs before any route or filter is added, with a 15 second limit.
        var probe = await ProxyProbe.CheckAsync(proxy, addresses[0], TimeSpan.FromSeconds(15), cancellationToken)
            .ConfigureAwait(false);
        if (!probe.Success)
        {
            throw new InvalidOperationException(Localization.Loc.T("ErrProxyUnusable",probe.Message));
        }

        Log(probe.Message);
        if (probe.Warning is not null)
        {
            Log(probe.Warning);
        }

        _network = new NetworkConfigurator(Log);
        // The path is resolved before the tunnel default routes are added. A missing path aborts
        // the connect.
        var physicalPath = _network.ResolvePhysicalPath(addresses[0])
            ?? throw new InvalidOperationException(Localization.Loc.T("ErrNoPathToProxy",addresses[0]));

        // Interface binding goes to tun2socks only when the binary reports support for it. If it
        // doesn't, or no IPv4 adapter matches the index, the name stays null and the process
        // starts unbound.
        var physicalName = await Tun2SocksProcess.SupportsInterfaceFlagAsync(assets, cancellationToken).ConfigureAwait(false)
            ? GetInterfaceName(physicalPath.InterfaceIndex)
            : null;
        if (physicalName is null)
        {
            Log(Localization.Loc.T("LogNoInterfaceBinding"));
        }

        // The session record keeps what a restart needs to relaunch tun2socks and rebuild the kill
        // switch policy without parsing or resolving again.
        _session = new Session(proxy, addresses, options, physicalPath, physicalName);

        // Routes left under the same tunnel name are cleaned up before bypass routes for the
        // resolved proxy addresses go in over the physical path.
        await NetworkConfigurator.CleanupStaleRoutesAsync(options.TunnelName, cancellationToken).ConfigureAwait(false);
        await _network.AddProxyBypassRoutesAsync(addresses, physicalPath, cancellationToken).ConfigureAwait(false);

        SetState(TunnelState.Connecting, Localization.LocalizedText.Of("StateCreatingTun"));
        var resolvedProxy = proxy with { Host = addresses[0].ToString() };
        _tunnel = new Tun2SocksProcess(assets, Log);
        // Subscribed before Start, so an exit right after start still reaches the restart handler.
        _tunnel.ExitedUnexpectedly += OnTunnelExited;
        _tunnel.Start(resolvedProxy, options, physicalName);

        _tunnelInterface = await _network.WaitForAdapterAsync(options.TunnelName, TimeSpan.FromSeconds(20), cancellationToken)
            .ConfigureAwait(false);

        SetState(TunnelState.Connecting, Localization.LocalizedText.Of("StateConfiguringRouting"));
        // The forwarder starts before the adapter is configured so its address can go to
        // ConfigureTunnelAsync; no forwarder means a null DNS address.
        _dns = await StartDnsForwarderAsync(options, cancellationToken).ConfigureAwait(false);
        await _network.ConfigureTunnelAsync(_tunnelInterface, options, cancellationToken, _dns?.Address).ConfigureAwait(false);
        await _network.AddTunnelDefaultRoutesAsync(_tunnelInterface, options, cancellationToken).ConfigureAwait(false);

        SetState(TunnelState.Connecting, Localization.LocalizedText.Of("StateEngagingKillSwitch"));
        _killSwitch = new KillSwitch(Log);
        // The kill switch comes last, once the adapter's LUID is known, since the policy is keyed
        // to that LUID.
        _killSwitch.Engage(BuildPolicy(_session, _tunnelInterface.Luid));

        _restartCount = 0;
        _sessionCts = new CancellationTokenSource();
        // Started without awaiting; teardown cancels _sessionCts and then awaits this task.
        _healthTask = MonitorHealthAsync(_sessionCts.Token);

        SetState(TunnelState.Connected, Localization.LocalizedText.Of("StateConnectedFull"));
    }

    private async Task<DnsForwarder?> StartDnsForwarderAsync(TunnelOptions options, CancellationToken cancellationToken)
    {
        // Plain UDP upstreams come only from DnsServers. DoH endpoints come from the fixed hosts
        // and from those same servers.
        var upstreams = new List<IPEndPoint>();
        var doh = new List<DohEndpoint>();

        foreach (var dohHost in DohHosts)
        {
            try
            {
                var addresses = await ProxyProbe.ResolveAsync(dohHost, cancellationToken).ConfigureAwait(false);
                // At most two IPv4 addresses per DoH host are kept; a host that fails to resolve
                // is logged and skipped instead of failing the connect.
                foreach (var ip in addresses
                    .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Take(2))
                {
                    doh.Add(new DohEndpoint(ip, dohHost));
                }
            }
            catch (Exception ex)
            {
                Log(Localization.Loc.T("LogDohResolveFailed", dohHost, ex.Message));
            }
        }

        foreach (var server in options.DnsServers)
        {
            if (System.Net.IPAddress.TryParse(server, out var ip))
            {
                upstreams.Add(new IPEndPoint(ip, 53));
                doh.Add(new DohEndpoint(ip, server));
            }
        }

        // With no upstream of either kind no forwarder is created, and the tunnel is configured
        // with a null DNS address.
        if (upstreams.Count == 0 && doh.Count == 0)
        {
            return null;
        }

        var dns = new DnsForwarder(Log);
        try
        {
            // Binding loopback port 53 can throw SocketException. That case falls back to no
            // forwarder instead of failing the connect, and the forwarder object is disposed.
            dns.Start(new IPEndPoint(IPAddress.Loopback, 53), upstreams, doh);
            return dns;
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            Log(Localization.Loc.T("LogDnsForwarderUnavailable",ex.Message));
            await dns.DisposeAsync().ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>
    /// Ordered teardown: stop health monitoring, remove the kill switch filters, stop the tunnel,
    /// then DNS, and finally roll back the network configuration.
    /// </summary>
    private async Task TeardownAsync(bool restoreNetwork)
    {
        // The health monitor is cancelled and awaited first, so it cannot probe or change state
        // while components are being disposed.
        if (_sessionCts is not null)
        {
            await _sessionCts.CancelAsync().ConfigureAwait(false);
        }

        if (_healthTask is not null)
        {
            try
            {
                // Cancellation usually ends the loop through SafeWaitAsync returning false. A
                // probe cancelled mid-flight may surface as OperationCanceledException, which is
                // expected here.
                await _healthTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }

            _healthTask = null;
        }

        _sessionCts?.Dispose();
        _sessionCts = null;

        // Filters come off before the tunnel stops. With restoreNetwork false, the kill switch and
        // the network configuration stay in place.
        if (restoreNetwork && _killSwitch is not null)
        {
            _killSwitch.Dispose();
            _killSwitch = null;
        }

        if (_tunnel is not null)
        {
            // Unsubscribing before disposal keeps the exit caused by teardown from triggering a
            // restart.
            _tunnel.ExitedUnexpectedly -= OnTunnelExited;
            await _tunnel.DisposeAsync().ConfigureAwait(false);
            _tunnel = null;
        }

        if (_dns is not null)
        {
            await _dns.DisposeAsync().ConfigureAwait(false);
            _dns = null;
        }

        // Rollback runs last, after the process and forwarder are gone, undoing the changes made
        // through this NetworkConfigurator.
        if (restoreNetwork && _network is not null)
        {
            await _network.RollbackAsync().ConfigureAwait(false);
            _network = null;
        }

        _tunnelInterface = null;
        _session = null;
    }

    private void OnTunnelExited(int exitCode)
    {
        // The restart runs on the thread pool so the exit event's raiser is not blocked; the
        // restart takes the lock itself.
        _ = Task.Run(async () =>
        {
            await TryRestartTunnelAsync(exitCode).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Rebuilds the tun2socks process and the tunnel-local configuration. Bypass routes and the
    /// kill-switch filters stay in place while the process is being recreated.
    /// Gives up (stays Degraded but filtered) after a limit.
    /// </summary>
    private async Task TryRestartTunnelAsync(int exitCode)
    {
        // Waits up to 30 seconds for the lock; if a connect or disconnect holds it longer, this
        // exit gets no restart.
        if (!await _mutex.WaitAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            // An exit after or during teardown is ignored; once teardown has finished, the session
            // and network fields are null.
            if (_session is null || _network is null || State is TunnelState.Disconnected or TunnelState.Disconnecting)
            {
                return;
            }

            SetState(TunnelState.Degraded, Localization.LocalizedText.Of("StateTunnelDied",exitCode));
            _restartCount++;
            if (_restartCount > MaxTunnelRestarts)
            {
                SetState(TunnelState.Degraded, Localization.LocalizedText.Of("StateRestartGaveUp",MaxTunnelRestarts));
                return;
            }

            // Linear backoff gives 2, 4 and 6 seconds for restarts 1 to 3. The delay runs while
            // the lock is held, so a disconnect waits behind it.
            var delay = TimeSpan.FromSeconds(2 * _restartCount);
            Log(Localization.Loc.T("LogRestartAttempt", _restartCount, MaxTunnelRestarts, delay.TotalSeconds));
            await Task.Delay(delay).ConfigureAwait(false);

            var session = _session;
            var assets = RuntimeAssets.Locate();
            var resolvedProxy = session.Proxy with { Host = session.ProxyAddresses[0].ToString() };

            // The exited process is unsubscribed and disposed before a new one starts under the
            // same tunnel name.
            if (_tunnel is not null)
            {
                _tunnel.ExitedUnexpectedly -= OnTunnelExited;
                await _tunnel.DisposeAsync().ConfigureAwait(false);
            }

            _tunnel = new Tun2SocksProcess(assets, Log);
            _tunnel.ExitedUnexpectedly += OnTunnelExited;
            _tunnel.Start(resolvedProxy, session.Options, session.PhysicalInterfaceName);

            // CancellationToken.None is used throughout the rebuild because this path has no
            // caller token.
            _tunnelInterface = await _network.WaitForAdapterAsync(session.Options.TunnelName,
                TimeSpan.FromSeconds(20), CancellationToken.None).ConfigureAwait(false);

            // A forwarder that could not start at connect time gets another try; an existing one
            // is kept.
            if (_dns is null)
            {
                _dns = await StartDnsForwarderAsync(session.Options, CancellationToken.None).ConfigureAwait(false);
            }

            await _network.ConfigureTunnelAsync(_tunnelInterface, session.Options, CancellationToken.None,
                _dns?.Address).ConfigureAwait(false);
            await _network.AddTunnelDefaultRoutesAsync(_tunnelInterface, session.Options, CancellationToken.None)
                .ConfigureAwait(false);

            // The policy is rebuilt with the LUID of the adapter just found. An existing kill
            // switch is re-engaged in place, and a new one is created only when none exists.
            var policy = BuildPolicy(session, _tunnelInterface.Luid);
            if (_killSwitch is null)
            {
                _killSwitch = new KillSwitch(Log);
                _killSwitch.Engage(policy);
            }
            else
            {
                _killSwitch.Reengage(policy);
            }

            SetState(TunnelState.Connected, Localization.LocalizedText.Of("StateTunnelRebuilt"));
        }
        catch (Exception ex)
        {
            // A failed rebuild leaves the session Degraded with filters and bypass routes still in
            // place, and the restart count is not rolled back.
            Log(Localization.Loc.T("LogRestartFailed",ex.Message));
            SetState(TunnelState.Degraded, Localization.LocalizedText.Of("StateRestartFailed",ex.Message));
        }
        finally
        {
            _mutex.Release();
        }
    }

    private async Task MonitorHealthAsync(CancellationToken cancellationToken)
    {
        // The session captured at start is used for every probe, so the monitor checks the same
        // proxy address until it is cancelled.
        var session = _session!;
        using var timer = new PeriodicTimer(session.Options.HealthCheckInterval);

        while (await SafeWaitAsync(timer, cancellationToken).ConfigureAwait(false))
        {
            // Probes run only in Connected or Degraded; ticks in any other state do nothing.
            if (State is TunnelState.Connected or TunnelState.Degraded)
            {
                var probe = await ProxyProbe.CheckAsync(session.Proxy, session.ProxyAddresses[0],
                    TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);

                if (probe.Success)
                {
                    // Degraded returns to Connected only while the process is running, so a
                    // reachable proxy with tun2socks down stays Degraded. A success while
                    // Connected republishes the state with the measured latency.
                    if (State == TunnelState.Degraded && _tunnel?.IsRunning == true)
                    {
                        SetState(TunnelState.Connected, Localization.LocalizedText.Of("StateProxyRecovered"), probe.Elapsed);
                    }
                    else if (State == TunnelState.Connected)
                    {
                        SetState(TunnelState.Connected, Localization.LocalizedText.Of("StateConnectedShort"), probe.Elapsed);
                    }
                }
                else if (State == TunnelState.Connected)
                {
                    // A failed probe while already Degraded changes nothing; only a Connected
                    // session is downgraded.
                    SetState(TunnelState.Degraded, Localization.LocalizedText.Of("StateProxyLost",probe.Message));
                }
            }
        }
    }

    /// <summary>
    /// Turns cancellation into false, so the monitoring loop ends normally instead of throwing.
    /// </summary>
    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken cancellationToken)
    {
        try
        {
            return await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Built only from the session and the adapter LUID, so connect and restart produce the same
    /// policy apart from the LUID.
    /// </summary>
    private static KillSwitchPolicy BuildPolicy(Session session, ulong tunnelLuid) => new()
    {
        TunnelInterfaceLuid = tunnelLuid,
        ProxyAddresses = session.ProxyAddresses,
        ProxyPort = session.Proxy.Port,
        AllowLan = session.Options.AllowLanTraffic,
        BlockDnsOutsideTunnel = session.Options.BlockDnsOutsideTunnel,
        BlockIpv6 = session.Options.BlockIpv6,
    };

    /// <summary>
    /// Maps an IPv4 interface index to an adapter name. Adapters whose properties throw
    /// NetworkInformationException are skipped, and null means no IPv4 adapter has that index.
    /// </summary>
    private static string? GetInterfaceName(uint interfaceIndex)
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                if (nic.Supports(NetworkInterfaceComponent.IPv4) &&
                    nic.GetIPProperties().GetIPv4Properties()?.Index == (int)interfaceIndex)
                {
                    return nic.Name;
                }
            }
            catch (NetworkInformationException)
            {
            }
        }

        return null;
    }

    private void Log(string message)
    {
        // Prefixes local wall-clock time, e.g. "[14:03:27] message".
        LogAppended?.Invoke($"[{DateTime.Now:HH:mm:ss}] {message}");
    }

    /// <summary>
    /// Each state change is also logged. The snapshot reads the kill switch, adapter and proxy from
    /// the current fields, so after teardown the adapter name and proxy are null and the kill
    /// switch reads false.
    /// </summary>
    private void SetState(TunnelState state, Localization.LocalizedText message, TimeSpan? latency = null)
    {
        State = state;
        Log(message.Text);
        StatusChanged?.Invoke(new TunnelStatus(state, message)
        {
            KillSwitchActive = IsKillSwitchEngaged,
            TunnelInterfaceName = _tunnelInterface?.Alias,
            Proxy = _session?.Proxy,
            LastLatency = latency,
        });
    }

    /// <summary>
    /// Runs the same full teardown as disconnect, without taking the lock, then disposes the lock
    /// itself; no state event is raised.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await TeardownAsync(restoreNetwork: true).ConfigureAwait(false);
        _mutex.Dispose();
    }

    /// <summary>
    /// Immutable record of what ConnectCoreAsync resolved, reused by the health monitor and by
    /// tunnel restarts.
    /// </summary>
    private sealed record Session(
        ProxyEndpoint Proxy,
        IReadOnlyList<IPAddress> ProxyAddresses,
        TunnelOptions Options,
        PhysicalPath PhysicalPath,
        string? PhysicalInterfaceName);
}
