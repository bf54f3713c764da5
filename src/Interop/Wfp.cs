/*
 * Declares the constants, GUIDs, entry points and structure layouts for the Windows Filtering
 * Platform user-mode API in fwpuclnt.dll. A caller opens an engine with a session, can wrap
 * provider, sublayer and filter adds in a transaction that it commits or aborts, and finally
 * closes the engine handle. Every function returns a status that is compared against ErrorSuccess.
 * The structures are laid out sequentially to mirror their native counterparts, so changing field
 * order or field types corrupts what the native side reads. Pointer fields must reference
 * unmanaged memory that stays valid for the duration of the call.
 */
using System.Runtime.InteropServices;

namespace RalsaDex.Interop;

/// <summary>
/// Hand-written P/Invoke for the Windows Filtering Platform.
/// </summary>
internal static partial class Wfp
{
    internal const uint ErrorSuccess = 0;
    internal const uint RpcCAuthnWinNt = 10;
    /// <summary>
    /// With this session flag, WFP deletes the objects added through the session when the engine
    /// handle is closed.
    /// </summary>
    internal const uint FwpmSessionFlagDynamic = 0x00000001;

    internal const uint FwpActionBlock = 0x00001001;
    internal const uint FwpActionPermit = 0x00001002;

    /// <summary>
    /// Lets callers recognise an add that failed only because an object with the same key already
    /// exists.
    /// </summary>
    internal const uint FwpEAlreadyExists = 0x80320009;

    // FWP_DATA_TYPE values.
    internal const uint FwpEmpty = 0;
    internal const uint FwpUint8 = 1;
    internal const uint FwpUint16 = 2;
    internal const uint FwpUint32 = 3;
    internal const uint FwpUint64 = 4;
    internal const uint FwpV4AddrMask = 256;
    internal const uint FwpV6AddrMask = 257;
    internal const uint FwpRangeType = 258;

    // FWP_MATCH_TYPE values.
    internal const uint FwpMatchEqual = 0;
    internal const uint FwpMatchRange = 5;
    internal const uint FwpMatchFlagsAllSet = 6;

    internal const uint FwpConditionFlagIsLoopback = 0x00000001;

    internal const byte IpProtoIcmp = 1;
    internal const byte IpProtoTcp = 6;
    internal const byte IpProtoUdp = 17;
    internal const byte IpProtoIcmpV6 = 58;

    // Layer GUIDs: FWPM_LAYER_ALE_AUTH_CONNECT_V4/V6/RECV_ACCEPT_V4/V6.
    internal static readonly Guid LayerAleAuthConnectV4 = new("C38D57D1-05A7-4C33-904F-7FBCEEE60E82");
    internal static readonly Guid LayerAleAuthConnectV6 = new("4A72393B-319F-44BC-84C3-BA54DCB3B6B4");
    internal static readonly Guid LayerAleAuthRecvAcceptV4 = new("E1CD9FE7-F4B5-4273-96C0-592E487B8650");
    internal static readonly Guid LayerAleAuthRecvAcceptV6 = new("A3B42C97-9F04-4672-B87E-CEE9C483257F");

    // FWPM_CONDITION_* field GUIDs.
    internal static readonly Guid ConditionIpLocalInterface = new("4CD62A49-59C3-4969-B7F3-BDA5D32890A4");
    internal static readonly Guid ConditionIpRemoteAddress = new("B235AE9A-1D64-49B8-A44C-5FF3D9095045");
    internal static readonly Guid ConditionIpLocalAddress = new("D9EE00DE-C1EF-4617-BFE3-FFD8F5A08957");
    internal static readonly Guid ConditionIpProtocol = new("3971EF2B-623E-4F9A-8CB1-6E79B806B9A7");
    internal static readonly Guid ConditionIpRemotePort = new("C35A604D-D22B-4E1A-91B4-68F674EE674B");
    internal static readonly Guid ConditionIpLocalPort = new("0C1BA1AF-5765-453F-AF22-A8F791AC775B");
    internal static readonly Guid ConditionFlags = new("632CE23B-5167-435C-86D7-E903684AA80C");

    /// <summary>
    /// Closing a dynamic session also removes the filters, sublayers and providers it added.
    /// </summary>
    [DllImport("fwpuclnt.dll")]
    internal static extern uint FwpmEngineClose0(IntPtr engineHandle);

    [DllImport("fwpuclnt.dll")]
    internal static extern uint FwpmTransactionBegin0(IntPtr engineHandle, uint flags);

    [DllImport("fwpuclnt.dll")]
    internal static extern uint FwpmTransactionCommit0(IntPtr engineHandle);

    [DllImport("fwpuclnt.dll")]
    internal static extern uint FwpmTransactionAbort0(IntPtr engineHandle);

    /// <summary>
    /// Takes the id that FwpmFilterAdd0 returned through its out parameter.
    /// </summary>
    [DllImport("fwpuclnt.dll")]
    internal static extern uint FwpmFilterDeleteById0(IntPtr engineHandle, ulong id);

    /// <summary>
    /// Pass null as serverName for the local machine and RpcCAuthnWinNt as authnService. The
    /// session is passed by reference, and its pointer fields must stay valid during the call.
    /// </summary>
    [LibraryImport("fwpuclnt.dll", StringMarshalling = StringMarshalling.Utf16)]
    internal static partial uint FwpmEngineOpen0(
        string? serverName,
        uint authnService,
        IntPtr authIdentity,
        in FwpmSession0 session,
        out IntPtr engineHandle);

    [LibraryImport("fwpuclnt.dll")]
    internal static partial uint FwpmProviderAdd0(
        IntPtr engineHandle,
        in FwpmProvider0 provider,
        IntPtr sd);

    [LibraryImport("fwpuclnt.dll")]
    internal static partial uint FwpmProviderDeleteByKey0(
        IntPtr engineHandle,
        in Guid key);

    [LibraryImport("fwpuclnt.dll")]
    internal static partial uint FwpmSubLayerAdd0(
        IntPtr engineHandle,
        in FwpmSubLayer0 subLayer,
        IntPtr sd);

    [LibraryImport("fwpuclnt.dll")]
    internal static partial uint FwpmSubLayerDeleteByKey0(
        IntPtr engineHandle,
        in Guid key);

    [LibraryImport("fwpuclnt.dll")]
    internal static partial uint FwpmFilterAdd0(
        IntPtr engineHandle,
        in FwpmFilter0 filter,
        IntPtr sd,
        out ulong id);

    // ------------------------------------------------------------------
    // Structures
    // ------------------------------------------------------------------

    internal struct FwpValue0
    {
        internal uint Type;
        /// <summary>
        /// Pointer-sized slot of the native union. Scalar types up to 32 bits are stored inline in
        /// its low bytes, and the other types store a pointer to their data.
        /// </summary>
        internal IntPtr Value;

        internal static FwpValue0 FromUInt8(byte value) =>
            new() { Type = FwpUint8, Value = value };

        internal static FwpValue0 FromUInt16(ushort value) =>
            new() { Type = FwpUint16, Value = value };

        internal static FwpValue0 FromUInt32(uint value) =>
            new() { Type = FwpUint32, Value = (IntPtr)value };

        internal static FwpValue0 Empty() => new() { Type = FwpEmpty, Value = IntPtr.Zero };

        /// <summary>
        /// Used for types like FwpV4AddrMask or FwpRangeType, where the pointer must address
        /// unmanaged memory holding the matching structure.
        /// </summary>
        internal static FwpValue0 Pointer(uint type, IntPtr pointer) =>
            new() { Type = type, Value = pointer };
    }

    internal struct FwpByteBlob
    {
        /// <summary>
        /// Byte count of the buffer at Data.
        /// </summary>
        internal uint Size;
        internal IntPtr Data;
    }

    internal struct FwpRange0
    {
        internal FwpValue0 Low;
        /// <summary>
        /// Used with FwpMatchRange and an FwpRangeType value. Low and High carry the same data
        /// type.
        /// </summary>
        internal FwpValue0 High;
    }

    internal struct FwpV4AddrAndMask
    {
        internal uint Addr;
        internal uint Mask;
    }

    internal struct FwpmAction0
    {
        internal uint Type;
        /// <summary>
        /// Native union slot that is ignored for plain block and permit actions.
        /// </summary>
        internal Guid FilterOrCalloutKey;
    }

    internal struct FwpmDisplayData0
    {
        internal IntPtr Name;
        internal IntPtr Description;
    }

    internal struct FwpmFilter0
    {
        internal Guid FilterKey;
        internal FwpmDisplayData0 DisplayData;
        internal uint Flags;
        /// <summary>
        /// Pointer to a provider GUID, or IntPtr.Zero for none.
        /// </summary>
        internal IntPtr ProviderKey;
        internal FwpByteBlob ProviderData;
        internal Guid LayerKey;
        internal Guid SubLayerKey;
        internal FwpValue0 Weight;
        internal uint NumFilterConditions;
        /// <summary>
        /// Points to an array of NumFilterConditions FwpmFilterCondition0 entries. All conditions
        /// must match for the filter to apply.
        /// </summary>
        internal IntPtr FilterConditions;
        internal FwpmAction0 Action;
        /// <summary>
        /// Together with ProviderContextKey1, this covers the 16-byte native union of a UINT64 raw
        /// context and a provider-context GUID.
        /// </summary>
        internal ulong RawContextOrProviderContextKey0;
        internal ulong ProviderContextKey1;
        internal IntPtr Reserved;
        /// <summary>
        /// Filled in by the engine; the id a caller needs is the out parameter of FwpmFilterAdd0.
        /// </summary>
        internal ulong FilterId;
        internal FwpValue0 EffectiveWeight;
    }

    internal struct FwpmFilterCondition0
    {
        internal Guid FieldKey;
        internal uint MatchType;
        internal FwpValue0 ConditionValue;
    }

    internal struct FwpmProvider0
    {
        internal Guid ProviderKey;
        internal FwpmDisplayData0 DisplayData;
        internal uint Flags;
        internal FwpByteBlob ProviderData;
        internal IntPtr ServiceName;
    }

    internal struct FwpmSession0
    {
        internal Guid SessionKey;
        internal FwpmDisplayData0 DisplayData;
        internal uint Flags;
        internal uint TxnWaitTimeoutInMSec;
        internal uint ProcessId;
        internal IntPtr Sid;
        internal IntPtr Username;
        /// <summary>
        /// Four-byte int to match the native BOOL size.
        /// </summary>
        internal int KernelMode;
    }

    internal struct FwpmSubLayer0
    {
        internal Guid SubLayerKey;
        internal FwpmDisplayData0 DisplayData;
        internal uint Flags;
        internal IntPtr ProviderKey;
        internal FwpByteBlob ProviderData;
        internal ushort Weight;
    }
}
