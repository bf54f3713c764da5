/*
 * Installs Windows Filtering Platform filters that block traffic by default and permit only
 * loopback, the tunnel interface, the upstream proxy and, if the policy allows, DHCP and LAN
 * ranges, with an optional block on DNS outside the tunnel. Engage and Reengage both go through
 * Apply, which opens a dynamic engine session and adds the provider, sublayer and filters in one
 * transaction. On Reengage, the same transaction also deletes the previous filters. The ids of
 * installed filters are kept in _filterIds under _gate, and a non-empty list is what counts as
 * engaged. Disengage and Dispose delete the filters, sublayer and provider, then close the
 * session.
 */
using System.Net;
using System.Net.Sockets;
using RalsaDex.Interop;
using RalsaDex.Localization;
using static RalsaDex.Interop.Wfp;

namespace RalsaDex.Services;

public sealed class KillSwitch : IDisposable
{
    /// <summary>
    /// Filter weights inside this class's sublayer, where a higher weight is evaluated first and
    /// the first matching permit or block decides. Loopback (15) therefore beats everything, and
    /// the DNS block (10) beats the LAN (6) and DHCP (8) permits. Block-all (1) catches whatever
    /// nothing above it matched.
    /// </summary>
    private const byte WeightBlockAll = 1;
    private const byte WeightPermitLan = 6;
    private const byte WeightPermitDhcp = 8;
    private const byte WeightBlockDns = 10;
    private const byte WeightPermitProxy = 12;
    private const byte WeightPermitTunnel = 14;
    private const byte WeightPermitLoopback = 15;

    /// <summary>
    /// Fixed keys, so a later add reports "already exists" instead of creating a duplicate, and
    /// Disengage deletes the same objects by key.
    /// </summary>
    private static readonly Guid ProviderKey = new("6d8d9a7f-1d3e-4f0a-9c21-2a0f9b7e4d11");
    private static readonly Guid SubLayerKey = new("6d8d9a7f-1d3e-4f0a-9c21-2a0f9b7e4d12");

    /// <summary>
    /// Each CIDR is turned into a host-order network and mask by ParseCidr and permitted on the
    /// IPv4 connect and receive-accept layers when AllowLan is set.
    /// </summary>
    private static readonly (string Cidr, string Label)[] LanRanges =
    [
        ("10.0.0.0/8", "LAN 10/8"),
        ("172.16.0.0/12", "LAN 172.16/12"),
        ("192.168.0.0/16", "LAN 192.168/16"),
        ("169.254.0.0/16", "Link-local"),
        ("224.0.0.0/4", "Multicast"),
        ("255.255.255.255/32", "Broadcast")
    ];

    private readonly Action<string> _log;
    /// <summary>
    /// Engine session handle; 0 means no session is open, which OpenEngine, CloseEngine and
    /// Disengage all test.
    /// </summary>
    private nint _engine;
    /// <summary>
    /// Set once EnsureProviderAndSubLayer succeeds, including when both objects already existed, so
    /// Disengage knows to delete them.
    /// </summary>
    private bool _providerCreated;
    private readonly Lock _gate = new();
    /// <summary>
    /// Ids returned by FwpmFilterAdd0 for the currently installed filters; Apply restores the
    /// earlier contents if a transaction fails.
    /// </summary>
    private readonly List<ulong> _filterIds = [];

    public KillSwitch(Action<string> log) => _log = log;

    public bool IsEngaged
    {
        get
        {
            lock (_gate) return _filterIds.Count > 0;
        }
    }

    public void Engage(KillSwitchPolicy policy)
    {
        lock (_gate)
        {
            // Refuses a second engage so filters are not installed twice; Reengage is the path for
            // swapping policies.
            if (_filterIds.Count > 0)
                throw new InvalidOperationException(Loc.T("ErrKillSwitchAlreadyEngaged"));

            // Nothing is being replaced on a first engage, so the old-id list is empty.
            Apply(policy, []);
            _log(Loc.T("LogKillSwitchEngaged", _filterIds.Count));
        }
    }

    /// <summary>Reengage with a new policy. The new filters are added first; the old ones are removed
    /// in the same transaction.</summary>
    public void Reengage(KillSwitchPolicy policy)
    {
        lock (_gate)
        {
            // The snapshot is taken before Apply clears the list, because Apply needs these ids to
            // delete the old filters after the new ones exist. If nothing is engaged the snapshot
            // is empty, and this behaves like Engage without the guard.
            var old = _filterIds.ToArray();
            Apply(policy, old);
            _log(Loc.T("LogKillSwitchSwapped", old.Length, _filterIds.Count));
        }
    }

    /// <summary>
    /// Runs under _gate. Any failure aborts the transaction, so neither the new filters nor the
    /// deletions take effect, and _filterIds is put back to its prior contents before the exception
    /// is rethrown.
    /// </summary>
    private void Apply(KillSwitchPolicy policy, ulong[] replacing)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // Does nothing if a session from an earlier call is still open.
        OpenEngine();
        var previous = _filterIds.ToArray();
        _filterIds.Clear();
        // Native strings, GUIDs and condition arrays live in the arena only until this method
        // returns; the engine copies them during the add calls.
        using var arena = new NativeArena();
        var inTransaction = false;
        try
        {
            Check(FwpmTransactionBegin0(_engine, 0), "FwpmTransactionBegin0");
            // Recorded only after the begin call succeeds, so the catch never aborts a transaction
            // that was never started.
            inTransaction = true;
            EnsureProviderAndSubLayer(arena);
            AddFilters(policy, arena);

            // Once new filters are in place, remove old ones — still within the same transaction.
            foreach (var id in replacing)
            {
                var r = FwpmFilterDeleteById0(_engine, id);
                // A failed delete of an old filter is only logged and does not stop the commit, so
                // the swap still completes.
                if (r != ErrorSuccess)
                    _log(Loc.T("LogKillSwitchDeleteOldFailed", id, r));
            }

            Check(FwpmTransactionCommit0(_engine), "FwpmTransactionCommit0");
        }
        catch
        {
            if (inTransaction) FwpmTransactionAbort0(_engine);
            // Ids added before the failure belong to the aborted transaction, so they are
            // discarded in favour of the saved list.
            _filterIds.Clear();
            _filterIds.AddRange(previous);
            throw;
        }
    }

    public void Disengage()
    {
        lock (_gate)
        {
            // No session means nothing was ever installed, or it was already torn down.
            if (_engine == 0) return;
            foreach (var id in _filterIds)
            {
                // Deletes run outside a transaction; a failure is logged and the loop moves on,
                // and the list is cleared afterwards either way.
                var r = FwpmFilterDeleteById0(_engine, id);
                if (r != ErrorSuccess)
                    _log(Loc.T("LogKillSwitchDeleteFailed", id, r));
            }

            var n = _filterIds.Count;
            _filterIds.Clear();
            if (_providerCreated)
            {
                // The sublayer is deleted before the provider because it references the provider's
                // key; the results of both calls are ignored.
                FwpmSubLayerDeleteByKey0(_engine, SubLayerKey);
                FwpmProviderDeleteByKey0(_engine, ProviderKey);
                _providerCreated = false;
            }

            // Closing a dynamic session also removes any objects the session added that the
            // deletes above missed.
            CloseEngine();
            if (n > 0) _log(Loc.T("LogKillSwitchDisengaged", n));
        }
    }

    private void OpenEngine()
    {
        if (_engine != 0) return;
        // The dynamic flag ties every added object to this session's lifetime, and the 10-second
        // wait limits how long a transaction waits for the engine lock.
        var session = new FwpmSession0 { Flags = FwpmSessionFlagDynamic, TxnWaitTimeoutInMSec = 10_000 };
        Check(FwpmEngineOpen0(null, RpcCAuthnWinNt, 0, in session, out _engine), "FwpmEngineOpen0");
    }

    private void CloseEngine()
    {
        if (_engine != 0)
        {
            FwpmEngineClose0(_engine);
            _engine = 0;
        }
    }

    private void EnsureProviderAndSubLayer(NativeArena arena)
    {
        var provider = new FwpmProvider0
        {
            ProviderKey = ProviderKey,
            DisplayData = new FwpmDisplayData0
            {
                Name = arena.AllocString("RalsaDex"),
                Description = arena.AllocString("RalsaDex kill switch provider")
            }
        };
        var r = FwpmProviderAdd0(_engine, in provider, 0);
        // An existing provider is accepted; any other non-success status throws through Check.
        if (r != ErrorSuccess && r != FwpEAlreadyExists) Check(r, "FwpmProviderAdd0");

        var subLayer = new FwpmSubLayer0
        {
            SubLayerKey = SubLayerKey,
            DisplayData = new FwpmDisplayData0
            {
                Name = arena.AllocString("RalsaDex kill switch"),
                Description = arena.AllocString("Fail-closed filters for RalsaDex tunnel")
            },
            ProviderKey = arena.Alloc(ProviderKey),
            Weight = ushort.MaxValue
        };
        r = FwpmSubLayerAdd0(_engine, in subLayer, 0);
        if (r != ErrorSuccess && r != FwpEAlreadyExists) Check(r, "FwpmSubLayerAdd0");
        _providerCreated = true;
    }

    private void AddFilters(KillSwitchPolicy policy, NativeArena arena)
    {
        // The IPv4 and IPv6 variants of the outbound-connect and inbound-accept layers.
        Guid[] connectLayers = [LayerAleAuthConnectV4, LayerAleAuthConnectV6];
        Guid[] recvAcceptLayers = [LayerAleAuthRecvAcceptV4, LayerAleAuthRecvAcceptV6];
        // Despite the name, this holds the IPv4 connect and receive-accept layers and is reused
        // for the tunnel permit when IPv6 is blocked and for the LAN permits.
        Guid[] outboundLayers = [LayerAleAuthConnectV4, LayerAleAuthRecvAcceptV4]; // IPv4 connect + accept

        // Weight 1 — block everything as the default for our sub-layer. More specific rules with higher weight override this.
        foreach (var layer in connectLayers.Concat(recvAcceptLayers))
            AddFilter(arena, layer, FwpActionBlock, WeightBlockAll, "Block all traffic", default);

        // Matches only when the loopback flag is set on the connection.
        var flagsCondition = new FwpmFilterCondition0
        {
            FieldKey = ConditionFlags,
            MatchType = FwpMatchFlagsAllSet,
            ConditionValue = FwpValue0.FromUInt32(FwpConditionFlagIsLoopback)
        };
        // Weight 15 — loopback.
        foreach (var layer in connectLayers.Concat(recvAcceptLayers))
        {
            AddFilter(arena, layer, FwpActionPermit, WeightPermitLoopback, "Permit loopback", [flagsCondition]);
        }

        var interfaceCondition = new FwpmFilterCondition0
        {
            FieldKey = ConditionIpLocalInterface,
            MatchType = FwpMatchEqual,
            ConditionValue = FwpValue0.Pointer(FwpUint64, arena.Alloc(policy.TunnelInterfaceLuid))
        };
        // Weight 14 — traffic through the tunnel interface. BlockIpv6=true => only v4 layers.
        foreach (var layer in policy.BlockIpv6 ? outboundLayers : [.. connectLayers, .. recvAcceptLayers])
        {
            AddFilter(arena, layer, FwpActionPermit, WeightPermitTunnel, "Permit tunnel interface", [interfaceCondition]);
        }

        // Weight 12 — traffic to the upstream proxy itself.
        foreach (var proxy in policy.ProxyAddresses)
        {
            var isIpv4 = proxy.AddressFamily == AddressFamily.InterNetwork;
            var layer = isIpv4 ? LayerAleAuthConnectV4 : LayerAleAuthConnectV6;
            // IPv6 proxy addresses are skipped when IPv6 is blocked, so no hole opens for them.
            if (!isIpv4 && policy.BlockIpv6) continue;

            FwpmFilterCondition0 remoteAddrCond;
            if (isIpv4)
            {
                var addr = ToHostOrder(proxy);
                remoteAddrCond = new FwpmFilterCondition0
                {
                    FieldKey = ConditionIpRemoteAddress,
                    MatchType = FwpMatchEqual,
                    ConditionValue = FwpValue0.FromUInt32(addr)
                };
            }
            else
            {
                var bytes = proxy.GetAddressBytes();
                // Bytes 0–15 hold the address and byte 16 holds the prefix length 128, so only
                // that exact host matches; the remaining bytes stay zero.
                var blob = new byte[20];
                bytes.CopyTo(blob, 0);
                blob[16] = 128; // /128
                remoteAddrCond = new FwpmFilterCondition0
                {
                    FieldKey = ConditionIpRemoteAddress,
                    MatchType = FwpMatchEqual,
                    ConditionValue = FwpValue0.Pointer(FwpV6AddrMask, arena.AllocArray([.. blob]))
                };
            }

            var remotePort = new FwpmFilterCondition0
            {
                FieldKey = ConditionIpRemotePort,
                MatchType = FwpMatchEqual,
                ConditionValue = FwpValue0.FromUInt16((ushort)policy.ProxyPort)
            };
            var tcpProto = new FwpmFilterCondition0
            {
                FieldKey = ConditionIpProtocol,
                MatchType = FwpMatchEqual,
                ConditionValue = FwpValue0.FromUInt8(IpProtoTcp)
            };
            // The permit is on the connect layer only, and matches TCP to the proxy address and
            // configured port.
            AddFilter(arena, layer, FwpActionPermit, WeightPermitProxy, $"Permit upstream proxy {proxy}:{policy.ProxyPort}",
                [remoteAddrCond, remotePort, tcpProto]);

            // The second filter has no port condition, so UDP to the proxy address is permitted on
            // any remote port.
            if (policy.ProxyPort > 0)
            {
                var udpProto = new FwpmFilterCondition0
                {
                    FieldKey = ConditionIpProtocol,
                    MatchType = FwpMatchEqual,
                    ConditionValue = FwpValue0.FromUInt8(IpProtoUdp)
                };
                AddFilter(arena, layer, FwpActionPermit, WeightPermitProxy, $"Permit upstream proxy UDP {proxy}",
                    [remoteAddrCond, udpProto]);
            }
        }

        if (policy.AllowDhcp)
        {
            var udpProto = new FwpmFilterCondition0
            {
                FieldKey = ConditionIpProtocol,
                MatchType = FwpMatchEqual,
                ConditionValue = FwpValue0.FromUInt8(IpProtoUdp)
            };
            var remotePort = new FwpmFilterCondition0
            {
                FieldKey = ConditionIpRemotePort,
                MatchType = FwpMatchEqual,
                ConditionValue = FwpValue0.FromUInt16(67)
            };
            var localPort = new FwpmFilterCondition0
            {
                FieldKey = ConditionIpLocalPort,
                MatchType = FwpMatchEqual,
                ConditionValue = FwpValue0.FromUInt16(68)
            };
            // Permits the IPv4 client-to-server DHCP exchange: UDP from local port 68 to remote
            // port 67.
            AddFilter(arena, LayerAleAuthConnectV4, FwpActionPermit, WeightPermitDhcp, "Permit DHCP",
                [udpProto, remotePort, localPort]);
        }

        if (policy.AllowLan)
        {
            foreach (var (cidr, label) in LanRanges)
            {
                var (network, mask) = ParseCidr(cidr);
                var addrCond = new FwpmFilterCondition0
                {
                    FieldKey = ConditionIpRemoteAddress,
                    MatchType = FwpMatchEqual,
                    ConditionValue = FwpValue0.Pointer(FwpV4AddrMask, arena.Alloc(new FwpV4AddrAndMask { Addr = network, Mask = mask }))
                };
                // Each range gets two filters, one for connect and one for receive-accept, both on
                // IPv4.
                foreach (var layer in outboundLayers)
                    AddFilter(arena, layer, FwpActionPermit, WeightPermitLan, $"Permit {label}", [addrCond]);
            }
        }

        // DNS restrictions: port 53 outside the tunnel interface -> block.
        if (policy.BlockDnsOutsideTunnel)
        {
            var dnsPort = new FwpmFilterCondition0
            {
                FieldKey = ConditionIpRemotePort,
                MatchType = FwpMatchEqual,
                ConditionValue = FwpValue0.FromUInt16(53)
            };
            foreach (var proto in new byte[] { IpProtoUdp, IpProtoTcp })
            {
                var protoCond = new FwpmFilterCondition0
                {
                    FieldKey = ConditionIpProtocol,
                    MatchType = FwpMatchEqual,
                    ConditionValue = FwpValue0.FromUInt8(proto)
                };
                AddFilter(arena, LayerAleAuthConnectV4, FwpActionBlock, WeightBlockDns,
                    $"Block DNS outside tunnel ({(proto == IpProtoUdp ? "UDP" : "TCP")})", [dnsPort, protoCond]);
            }
        }
    }

    /// <summary>
    /// The id is recorded only after Check passes. If Check throws, the ids already added in this
    /// pass are dropped by Apply's catch.
    /// </summary>
    private void AddFilter(NativeArena arena, Guid layer, uint action, byte weight, string name, ReadOnlySpan<FwpmFilterCondition0> conditions)
    {
        var filter = new FwpmFilter0
        {
            DisplayData = new FwpmDisplayData0
            {
                Name = arena.AllocString("RalsaDex: " + name),
                Description = arena.AllocString("RalsaDex kill switch")
            },
            ProviderKey = arena.Alloc(ProviderKey),
            LayerKey = layer,
            SubLayerKey = SubLayerKey,
            Weight = FwpValue0.FromUInt8(weight),
            NumFilterConditions = (uint)conditions.Length,
            FilterConditions = conditions.IsEmpty ? 0 : arena.AllocArray(conditions),
            Action = new FwpmAction0 { Type = action }
        };
        var r = FwpmFilterAdd0(_engine, in filter, 0, out var id);
        Check(r, $"FwpmFilterAdd0 ({name})");
        _filterIds.Add(id);
    }

    /// <summary>
    /// Builds a big-endian integer from the first four address bytes, so the input must be IPv4.
    /// </summary>
    internal static uint ToHostOrder(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    internal static (uint Network, uint Mask) ParseCidr(string cidr)
    {
        var parts = cidr.Split('/');
        var network = ToHostOrder(IPAddress.Parse(parts[0]));
        var prefix = int.Parse(parts[1]);
        // Prefix 0 is special-cased because a shift of 32 on a uint is taken modulo 32, which
        // would leave all ones instead of zero.
        var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
        return (network & mask, mask);
    }

    private static void Check(uint status, string what)
    {
        if (status != ErrorSuccess)
            throw new KillSwitchException(Loc.T("ErrWfpCallFailed", what, status, DescribeWfpError(status)), status);
    }

    /// <summary>
    /// Turns a status into a readable name or localized hint for error messages; unknown codes get
    /// a generic pointer to the documentation.
    /// </summary>
    private static string DescribeWfpError(uint status) => status switch
    {
        5 => Loc.T("WfpAccessDenied"),
        1753 => Loc.T("WfpBfeNotRunning"),
        unchecked((uint)-2144206847) => "FWP_E_CALLOUT_NOT_FOUND",
        unchecked((uint)-2144206846) => "FWP_E_CONDITION_NOT_FOUND",
        unchecked((uint)-2144206845) => "FWP_E_FILTER_NOT_FOUND",
        unchecked((uint)-2144206844) => "FWP_E_LAYER_NOT_FOUND",
        unchecked((uint)-2144206843) => "FWP_E_PROVIDER_NOT_FOUND",
        unchecked((uint)-2144206841) => "FWP_E_SUBLAYER_NOT_FOUND",
        unchecked((uint)-2144206840) => "FWP_E_NOT_FOUND",
        FwpEAlreadyExists => "FWP_E_ALREADY_EXISTS",
        unchecked((uint)-2144206838) => "FWP_E_IN_USE",
        unchecked((uint)-2144206837) => "FWP_E_DYNAMIC_SESSION_IN_PROGRESS",
        unchecked((uint)-2144206836) => "FWP_E_WRONG_SESSION",
        unchecked((uint)-2144206834) => "FWP_E_TXN_IN_PROGRESS",
        unchecked((uint)-2144206833) => "FWP_E_TXN_ABORTED",
        unchecked((uint)-2144206832) => "FWP_E_SESSION_ABORTED",
        unchecked((uint)-2144206830) => "FWP_E_TIMEOUT",
        unchecked((uint)-2144206828) => "FWP_E_INCOMPATIBLE_LAYER",
        unchecked((uint)-2144206825) => "FWP_E_BUILTIN_OBJECT",
        unchecked((uint)-2144206820) => "FWP_E_NULL_POINTER",
        unchecked((uint)-2144206818) => "FWP_E_INVALID_FLAGS",
        unchecked((uint)-2144206817) => "FWP_E_INVALID_NET_MASK",
        unchecked((uint)-2144206816) => "FWP_E_INVALID_RANGE",
        unchecked((uint)-2144206813) => "FWP_E_NULL_DISPLAY_NAME",
        unchecked((uint)-2144206812) => "FWP_E_INVALID_ACTION_TYPE",
        unchecked((uint)-2144206811) => "FWP_E_INVALID_WEIGHT",
        unchecked((uint)-2144206810) => "FWP_E_MATCH_TYPE_MISMATCH",
        unchecked((uint)-2144206809) => "FWP_E_TYPE_MISMATCH",
        unchecked((uint)-2144206808) => "FWP_E_OUT_OF_BOUNDS",
        unchecked((uint)-2144206806) => "FWP_E_DUPLICATE_CONDITION",
        unchecked((uint)-2144206804) => "FWP_E_ACTION_INCOMPATIBLE_WITH_LAYER",
        unchecked((uint)-2144206803) => "FWP_E_ACTION_INCOMPATIBLE_WITH_SUBLAYER",
        unchecked((uint)-2144206797) => "FWP_E_NEVER_MATCH",
        unchecked((uint)-2144206795) => "FWP_E_INVALID_PARAMETER",
        unchecked((uint)-2144206794) => "FWP_E_TOO_MANY_SUBLAYERS",
        _ => Loc.T("WfpSeeDocs")
    };

    public void Dispose()
    {
        try
        {
            Disengage();
        }
        catch (Exception e)
        {
            // Cleanup errors are logged rather than rethrown, so Dispose itself does not throw
            // from a Disengage failure.
            _log(Loc.T("LogKillSwitchCleanupError", e.Message));
        }
        // Runs even when Disengage threw before reaching its own CloseEngine, so the session
        // handle is still released.
        CloseEngine();
    }
}
