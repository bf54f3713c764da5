using System.Net;
using System.Net.NetworkInformation;

using RalsaDex.Interop;
using RalsaDex.Localization;
using RalsaDex.Models;

namespace RalsaDex.Services;

/// <summary>
/// A resolved TUN adapter, identifiable by both keys Windows uses: the stable
/// LUID for configuration and route APIs, and the netsh interface index.
/// </summary>
public sealed record TunnelInterface(string Alias, ulong Luid, uint Index);

/// <summary>The real uplink the engine's own traffic must be pinned to.</summary>
public sealed record PhysicalPath(uint InterfaceIndex, IPAddress? Gateway, bool IsOnLink);

/// <summary>
/// Applies and reverses the network-side half of the tunnel: adapter address,
/// routing split, exclusion routes, DNS, and the MTU the proxy chain requires.
///
/// Adapter and route changes are made through <c>netsh</c>; IpHelper is only
/// used to look up the adapter's LUID, index and the best route.
///
/// Every mutation registers its inverse in <see cref="_undo"/>, so shutdown
/// and rollback are the same code path.
/// </summary>
public sealed class NetworkConfigurator
{
    private readonly Action<string> _log;
    private readonly List<Func<Task>> _undo = new();

    public NetworkConfigurator(Action<string> log)
    {
        _log = log;
    }

    /// <summary>
    /// Waits for the TUN nested engine to materialise its adapter. Polls rather
    /// than subscribing to adapter-change notifications: the nested process
    /// creates the adapter on its own timeline.
    /// </summary>
    public async Task<TunnelInterface> WaitForAdapterAsync(string alias, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // UtcNow keeps the deadline unaffected by local-time changes such as daylight saving.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Both the LUID and the index must resolve; the index is what the netsh calls and the
            // IPv4 stack check use.
            if (IpHelper.TryGetLuidByAlias(alias) is { } luid && IpHelper.TryGetIndexByLuid(luid) is { } index)
            {
                // The adapter must also have a stack: before the nested engine
                // publishes its address binding the adapter exists but is inert.
                if (HasIpv4Stack(index))
                {
                    _log(Loc.T("LogTunAdapterReady", alias, index, luid));
                    return new TunnelInterface(alias, luid, index);
                }
            }

            // The delay observes the token, so cancellation ends the wait at most one poll late.
            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
        }

        throw new TimeoutException(Loc.T("ErrTunAdapterTimeout", alias, timeout.TotalSeconds));
    }

    private static bool HasIpv4Stack(uint interfaceIndex)
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(nic => Ipv4IndexOf(nic) == interfaceIndex);
        }
        catch (NetworkInformationException)
        {
            return false;
        }
    }

    // One guarded step per adapter: GetIPv4Properties raises for adapters
    // without an IPv4 stack, and the scan must not die on a single adapter we
    // do not care about.
    private static uint? Ipv4IndexOf(NetworkInterface nic)
    {
        try
        {
            var ipv4 = nic.GetIPProperties().GetIPv4Properties();
            // The IPv4 index is an int; the unchecked cast lets it compare directly with the uint
            // interface index.
            return ipv4 is null ? null : unchecked((uint)ipv4.Index);
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves the real physical path toward a remote host through the kernel
    /// route table — the same answer packets would get <i>before</i> any split
    /// route is installed, so it must be called on the pre-split table.
    /// </summary>
    public PhysicalPath? ResolvePhysicalPath(IPAddress destination)
    {
        var hop = IpHelper.GetBestRoute(destination);
        if (hop is null)
        {
            return null;
        }

        // Gateway is null exactly when the destination is on-link.
        var path = new PhysicalPath(hop.InterfaceIndex, hop.IsOnLink ? null : hop.NextHop, hop.IsOnLink);
        _log(path.IsOnLink
            ? Loc.T("LogPathOnLink", destination, path.InterfaceIndex)
            : Loc.T("LogPathViaGateway", destination, path.InterfaceIndex, path.Gateway));
        return path;
    }

    /// <summary>
    /// Addresses the TUN interface and sets its metric, MTU and DNS.
    /// </summary>
    /// <param name="dnsListener">
    /// When set, the adapter's DNS points at this listener instead of the
    /// configured resolvers. Null keeps the configured resolvers.
    /// </param>
    public async Task ConfigureTunnelAsync(TunnelInterface tunnel, TunnelOptions options, CancellationToken cancellationToken, IPAddress? dnsListener = null)
    {
        var mask = PrefixToMask(options.TunnelPrefixLength);

        // Address assignment is retried for up to 15 seconds and is the one step here whose
        // failure aborts the setup.
        await NetshAsync(new[]
        {
            "interface", "ipv4", "set", "address",
            $"name={tunnel.Index}", "source=static",
            "address=" + options.TunnelAddress,
            "mask=" + mask,
            "gateway=none",
        }, actionKey: "ActionAssignTunIp", cancellationToken, tolerateFailure: false, retryFor: TimeSpan.FromSeconds(15)).ConfigureAwait(false);

        // Lowest metric wins when both split routes later exist; the default
        // route (0.0.0.0/0 via the physical uplink) therefore never competes.
        await NetshAsync(new[]
        {
            "interface", "ipv4", "set", "interface",
            $"interface={tunnel.Index}", "metric=1", "store=active",
        }, actionKey: "ActionSetTunMetric", cancellationToken, tolerateFailure: true).ConfigureAwait(false);

        // MTU and metric failures are tolerated; the tunnel still carries traffic with the
        // adapter's defaults.
        await NetshAsync(new[]
        {
            "interface", "ipv4", "set", "subinterface",
            $"{tunnel.Index}", $"mtu={options.Mtu}", "store=active",
        }, actionKey: "ActionSetTunMtu", cancellationToken, tolerateFailure: true).ConfigureAwait(false);

        await ConfigureDnsAsync(tunnel, options, dnsListener, cancellationToken).ConfigureAwait(false);
    }

    private async Task ConfigureDnsAsync(TunnelInterface tunnel, TunnelOptions options, IPAddress? dnsListener, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> servers = dnsListener is not null
            ? new[] { dnsListener.ToString() }
            : options.DnsServers;
        // With no servers, DNS is left as it is. No undo is registered and no flush runs.
        if (servers.Count == 0)
        {
            return;
        }

        for (var i = 0; i < servers.Count; i++)
        {
            // The first server replaces the whole list with "set". Later ones are appended with
            // "add" at position i + 1, which keeps the configured order.
            var dnsArguments = i == 0
                ? new[] { "interface", "ipv4", "set", "dnsservers", $"name={tunnel.Index}", "source=static", "address=" + servers[i], "register=none", "validate=no" }
                : new[] { "interface", "ipv4", "add", "dnsservers", $"name={tunnel.Index}", "address=" + servers[i], $"index={i + 1}", "validate=no" };

            // Only the primary resolver is required; a failed secondary is logged and skipped.
            await NetshAsync(dnsArguments, actionKey: "ActionSetDns", cancellationToken, tolerateFailure: i > 0, actionArgs: new object[] { servers[i] }).ConfigureAwait(false);
        }

        // The undo is registered only after every server call returns. It restores DHCP rather
        // than the previous static list, and uses CancellationToken.None so a cancelled shutdown
        // cannot cut it short.
        _undo.Add(async () =>
        {
            await NetshAsync(new[] { "interface", "ipv4", "set", "dnsservers", $"name={tunnel.Index}", "dhcp" }, actionKey: "ActionResetDnsDhcp", CancellationToken.None, tolerateFailure: true).ConfigureAwait(false);
        });

        // Flushing drops answers cached from the resolvers that were active before the switch.
        await FlushDnsAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Captures default traffic by splitting it into two /1 halves, both
    /// pointing at the tunnel gateway. They win over the real default route by
    /// prefix length, with no need to mutate the real default.
    /// </summary>
    public async Task AddTunnelDefaultRoutesAsync(TunnelInterface tunnel, TunnelOptions options, CancellationToken cancellationToken)
    {
        // Each /1 is more specific than the /0 default, and together the two halves cover the
        // whole IPv4 space.
        var prefixes = new[] { "0.0.0.0/1", "128.0.0.0/1" };
        foreach (var prefix in prefixes)
        {
            await AddRouteAsync(prefix, tunnel.Index, options.TunnelGateway, metric: 1, cancellationToken).ConfigureAwait(false);
        }

        _log(Loc.T("LogDefaultRouteMoved"));
    }

    /// <summary>
    /// The exclusion mechanism. Pins the proxy's own resolved addresses onto the
    /// <i>physical</i> interface with a /32 host route, so the nested engine's
    /// outbound packets win longest-prefix matching against the 0.0.0.0/1 split.
    /// Without these, the engine would recursively route itself into the tunnel.
    /// </summary>
    public async Task AddProxyBypassRoutesAsync(IReadOnlyList<IPAddress> proxyAddresses, PhysicalPath path, CancellationToken cancellationToken)
    {
        foreach (var address in proxyAddresses)
        {
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                continue; // the adapter stack is IPv4-only; an AAAA answer has no route to add
            }

            var nextHop = path.IsOnLink ? "0.0.0.0" : path.Gateway!.ToString();
            await AddRouteAsync($"{address}/32", path.InterfaceIndex, nextHop, metric: 1, cancellationToken).ConfigureAwait(false);
            _log(Loc.T("LogBypassRoute", address, path.InterfaceIndex));
        }
    }

    private async Task AddRouteAsync(string prefix, uint interfaceIndex, string nextHop, int metric, CancellationToken cancellationToken)
    {
        // Removing first makes the operation idempotent across retries and
        // stale routes left behind by a previously killed process.
        await NetshAsync(new[]
        {
            "interface", "ipv4", "delete", "route",
            "prefix=" + prefix, $"interface={interfaceIndex}", "store=active",
        }, actionKey: "ActionCleanOldRoute", cancellationToken, tolerateFailure: true, actionArgs: new object[] { prefix }).ConfigureAwait(false);

        await NetshAsync(new[]
        {
            "interface", "ipv4", "add", "route",
            "prefix=" + prefix, $"interface={interfaceIndex}",
            "nexthop=" + nextHop, $"metric={metric}", "store=active",
        }, actionKey: "ActionAddRoute", cancellationToken, actionArgs: new object[] { prefix }).ConfigureAwait(false);

        // The undo is added only after the add succeeds. A failed add throws first, so rollback
        // never deletes a route this call did not create.
        _undo.Add(async () =>
        {
            await NetshAsync(new[]
            {
                "interface", "ipv4", "delete", "route",
                "prefix=" + prefix, $"interface={interfaceIndex}", "store=active",
            }, actionKey: "ActionDeleteRoute", CancellationToken.None, tolerateFailure: true, actionArgs: new object[] { prefix }).ConfigureAwait(false);
        });
    }

    public static Task FlushDnsAsync(CancellationToken cancellationToken) =>
        CommandRunner.RunAsync("ipconfig", new[] { "/flushdns" }, TimeSpan.FromSeconds(15), cancellationToken);

    /// <summary>
    /// Restores the pre-tunnel network posture in reverse order of application.
    /// Always runs to completion regardless of cancellation — a caller cancelling
    /// shutdown must not leave the system half-redirected.
    /// </summary>
    public async Task RollbackAsync()
    {
        // Steps are undone newest first. Each failure is logged and the loop continues, so one
        // broken step cannot leave later routes or DNS in place.
        for (var i = _undo.Count - 1; i >= 0; i--)
        {
            try
            {
                await _undo[i]().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log(Loc.T("LogRollbackStepFailed", ex.Message));
            }
        }

        // Clearing makes a second rollback a no-op instead of repeating deletions.
        _undo.Clear();

        try
        {
            // Flush failures are swallowed so rollback always returns normally.
            await FlushDnsAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Removes the client-side split routes left behind on the tunnel adapter by
    /// a <i>previous</i> run that was killed before it could roll back
    /// (force-kill, crash, power loss). Harmless to re-run.
    /// </summary>
    public static async Task CleanupStaleRoutesAsync(string tunnelAlias, CancellationToken cancellationToken)
    {
        if (IpHelper.TryGetLuidByAlias(tunnelAlias) is not { } luid
            || IpHelper.TryGetIndexByLuid(luid) is not { } index)
        {
            // No adapter means no stale split routes to remove, because both prefixes are deleted
            // only on that adapter.
            return; // no adapter → no routes of ours to remove
        }

        var prefixes = new[] { "0.0.0.0/1", "128.0.0.0/1" };
        foreach (var prefix in prefixes)
        {
            // The exit status is not checked. A missing route just fails the delete, which is what
            // makes repeated runs harmless.
            await CommandRunner.RunAsync("netsh", new[]
            {
                "interface", "ipv4", "delete", "route",
                "prefix=" + prefix, $"interface={index}", "store=active",
            }, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// True once at least one non-loopback adapter that is up reports a
    /// configured gateway.
    /// </summary>
    public static bool HasUsableNetwork() =>
        NetworkInterface.GetAllNetworkInterfaces().Any(nic =>
            nic.OperationalStatus == OperationalStatus.Up &&
            nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
            nic.GetIPProperties().GatewayAddresses.Count > 0);

    /// <summary>
    /// Runs netsh with a deadline. Transient failures are retried briefly because
    /// adapter address assignment lands a beat after the adapter itself appears.
    /// </summary>
    private async Task NetshAsync(
        string[] arguments,
        string actionKey,
        CancellationToken cancellationToken,
        bool tolerateFailure = false,
        object[]? actionArgs = null,
        TimeSpan retryFor = default)
    {
        // With the default retryFor of zero, the deadline has already passed at the first failure,
        // so the command gets one attempt and then falls through to tolerate-or-throw.
        var deadline = DateTime.UtcNow + retryFor;
        var announced = false;

        while (true)
        {
            var result = await CommandRunner.RunAsync("netsh", arguments, TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
            if (result.Success)
            {
                return;
            }

            // The localised action text is built only on failure, so successful calls never format
            // it.
            var action = Loc.T(actionKey, actionArgs ?? Array.Empty<object>());

            if (DateTime.UtcNow < deadline)
            {
                // The retry is announced only once per call; otherwise a 15-second window would
                // log about sixty lines at the 250 ms interval.
                if (!announced)
                {
                    announced = true;
                    _log(Loc.T("LogNetshRetrying", action, result.Output.Trim(), (int)retryFor.TotalSeconds));
                }

                // Cancellation during a retry wait throws instead of tolerating the failure, even
                // when tolerateFailure is set.
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
                continue;
            }

            if (tolerateFailure)
            {
                _log(Loc.T("LogNetshSkipped", action, result.Output.Trim()));
                return;
            }

            throw new InvalidOperationException(Loc.T("ErrNetshFailed", action, $"netsh {string.Join(' ', arguments)} => exit {result.ExitCode}: {result.Output}"));
        }
    }

    private static string PrefixToMask(int prefixLength)
    {
        // A zero prefix is special-cased because C# masks a uint shift count to its low five bits,
        // so "<< 32" would shift by 0 and give all ones. For example, 24 gives 0xFFFFFF00, which
        // is 255.255.255.0.
        var value = prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength);
        return $"{value >> 24 & 0xff}.{value >> 16 & 0xff}.{value >> 8 & 0xff}.{value & 0xff}";
    }
}
