using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RalsaDex.Interop;

/// <summary>
/// Minimal P/Invoke over iphlpapi for the route/interface facts the tunnel
/// needs: resolving a NIC by alias or LUID, and finding how traffic to an IP
/// would normally leave this machine (to avoid a routing loop through it).
/// </summary>
internal static partial class IpHelper
{
    private const int ErrorSuccess = 0;

    [LibraryImport("iphlpapi.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint ConvertInterfaceAliasToLuid(string interfaceAlias, out ulong interfaceLuid);

    [LibraryImport("iphlpapi.dll")]
    private static partial uint ConvertInterfaceLuidToIndex(in ulong interfaceLuid, out uint interfaceIndex);

    [LibraryImport("iphlpapi.dll")]
    private static partial uint GetBestRoute2(
        nint interfaceLuid,
        uint interfaceIndex,
        nint sourceAddress,
        in SockaddrInet destinationAddress,
        uint addressSortOptions,
        out MibIpForwardRow2 bestRoute,
        out SockaddrInet bestSourceAddress);

    /// <summary>null on failure; a zero LUID is treated as a failure.</summary>
    internal static ulong? TryGetLuidByAlias(string alias)
        => ConvertInterfaceAliasToLuid(alias, out ulong luid) == ErrorSuccess && luid != 0
            ? luid
            : null;

    /// <summary>
    /// Unlike the alias lookup, a zero index is not rejected here; only a nonzero status gives
    /// null.
    /// </summary>
    internal static uint? TryGetIndexByLuid(ulong luid)
        => ConvertInterfaceLuidToIndex(luid, out uint index) == ErrorSuccess ? index : null;

    /// <summary>
    /// Resolves the route the OS would use to reach <paramref name="destination"/>
    /// through any adapter. Returns null when the lookup fails (e.g. offline).
    /// </summary>
    internal static RouteHop? GetBestRoute(IPAddress destination)
    {
        var sockaddr = SockaddrInet.FromIpAddress(destination);

        // Zero LUID, zero index and a null source address leave the OS free to pick among all
        // adapters and source addresses.
        uint status = GetBestRoute2(
            IntPtr.Zero,
            0,
            IntPtr.Zero,
            sockaddr,
            0,
            out MibIpForwardRow2 bestRoute,
            out SockaddrInet bestSourceAddress);

        if (status != ErrorSuccess)
        {
            return null;
        }

        return new RouteHop(
            bestRoute.InterfaceIndex,
            bestRoute.InterfaceLuid,
            bestRoute.NextHop.ToIpAddress(),
            bestSourceAddress.ToIpAddress(),
            bestRoute.Metric);
    }

    internal sealed record RouteHop(
        uint InterfaceIndex,
        ulong InterfaceLuid,
        IPAddress? NextHop,
        IPAddress? SourceAddress,
        uint Metric)
    {
        public bool IsOnLink => NextHop is null ||
            NextHop.Equals(IPAddress.Any) || NextHop.Equals(IPAddress.IPv6Any);
    }

    /// <summary>
    /// SOCKADDR_INET. Only used with the address family set correctly; the
    /// address buffer is their union of an IPv4 DWORD and a 16-byte IPv6 block.
    /// </summary>
    internal partial struct SockaddrInet
    {
        internal ushort Family;
        internal ushort Port;
        /// <summary>
        /// The field order overlays both sockaddr_in (family, port, address) and sockaddr_in6
        /// (family, port, flow info, 16-byte address, scope id). For IPv4 the trailing fields stay
        /// zero.
        /// </summary>
        internal uint Ipv4OrFlowInfo;

        [InlineArray(16)]
        internal struct UnsafeBytes16 { public byte FixedElementField; }

        internal UnsafeBytes16 Ipv6Address;
        internal uint ScopeId;

        internal static SockaddrInet FromIpAddress(IPAddress address)
        {
            var sockaddr = new SockaddrInet { Family = (ushort)address.AddressFamily };
            byte[] bytes = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                sockaddr.Ipv4OrFlowInfo = BitConverter.ToUInt32(bytes);
            }
            else
            {
                bytes.CopyTo(sockaddr.Ipv6Address);
                // IPAddress.ScopeId throws for IPv4, so it is read only on this branch.
                sockaddr.ScopeId = (uint)address.ScopeId;
            }

            return sockaddr;
        }

        internal unsafe IPAddress? ToIpAddress()
        {
            var family = (AddressFamily)Family;
            switch (family)
            {
                case AddressFamily.InterNetwork:
                    // GetBytes undoes the read above, giving back the same four network-order
                    // bytes.
                    return new IPAddress(BitConverter.GetBytes(Ipv4OrFlowInfo));
                case AddressFamily.InterNetworkV6:
                    var bytes = new byte[16];
                    // The struct may sit inside a movable object, so the buffer is pinned for the
                    // copy.
                    fixed (byte* first = &Ipv6Address.FixedElementField)
                    {
                        Marshal.Copy((nint)first, bytes, 0, 16);
                    }

                    return new IPAddress(bytes, ScopeId);
                default:
                    // A zeroed or unknown family gives null, which IsOnLink treats as on-link.
                    return null;
            }
        }
    }

    /// <summary>MIB_IPFORWARD_ROW2.</summary>
    internal struct MibIpForwardRow2
    {
        internal ulong InterfaceLuid;
        internal uint InterfaceIndex;
        internal IpAddressPrefix DestinationPrefix;
        internal SockaddrInet NextHop;
        internal byte SitePrefixLength;
        internal uint ValidLifetime;
        internal uint PreferredLifetime;
        internal uint Metric;
        internal uint Protocol;
        internal byte Loopback;
        internal byte AutoconfigureAddress;
        internal byte Publish;
        internal byte Immortal;
        internal uint Age;
        internal uint Origin;
    }

    internal struct IpAddressPrefix
    {
        internal SockaddrInet Prefix;
        internal byte PrefixLength;
    }
}
