using System.Runtime.InteropServices;

namespace RalsaDex.Interop;

/// <summary>
/// Owns a batch of unmanaged allocations (structures, arrays and strings) and
/// releases them together. Used to build the short-lived native inputs passed
/// to WFP calls, which copy everything they need, so releasing them right
/// after the call is safe.
/// </summary>
internal sealed class NativeArena : IDisposable
{
    /// <summary>
    /// Each block is recorded before it is written, so Dispose still frees it if marshaling throws.
    /// </summary>
    private readonly List<IntPtr> _blocks = new();

    public IntPtr Alloc<T>(T value) where T : unmanaged
    {
        IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        _blocks.Add(pointer);
        // fDeleteOld is false because the block is fresh and holds nothing to release.
        Marshal.StructureToPtr(value, pointer, fDeleteOld: false);
        return pointer;
    }

    public IntPtr AllocArray<T>(ReadOnlySpan<T> values) where T : unmanaged
    {
        int elementSize = Marshal.SizeOf<T>();
        IntPtr pointer = Marshal.AllocHGlobal(elementSize * values.Length);
        _blocks.Add(pointer);

        for (int i = 0; i < values.Length; i++)
        {
            Marshal.StructureToPtr(values[i], pointer + (i * elementSize), fDeleteOld: false);
        }

        return pointer;
    }

    public IntPtr AllocString(string value)
    {
        // This gives a NUL-terminated UTF-16 copy. A null string yields IntPtr.Zero, which
        // FreeHGlobal ignores.
        IntPtr pointer = Marshal.StringToHGlobalUni(value);
        _blocks.Add(pointer);
        return pointer;
    }

    public void Dispose()
    {
        foreach (IntPtr pointer in _blocks)
        {
            Marshal.FreeHGlobal(pointer);
        }

        // Clearing makes a second Dispose a no-op instead of a double free.
        _blocks.Clear();
    }
}
