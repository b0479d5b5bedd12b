// Stands in for the C runtime's operator new and delete, for Windows' SetProcessWorkingSetSize,
// and for the native handles that the STX, DEC and Xns libraries hand out.
using System;
using System.Runtime.InteropServices;

public static unsafe partial class Module1
{
    public static void* @new(uint size)
    {
        IntPtr memory = Marshal.AllocHGlobal((int)size);
        for (uint i = 0; i < size; ++i)
            ((byte*)memory)[i] = 0;
        return (void*)memory;
    }

    public static void delete(void* memory)
    {
        Marshal.FreeHGlobal((IntPtr)memory);
    }

    // Windows trims the working set here; Linux has no such call, so it only reports success.
    public static int SetProcessWorkingSetSize(void* process, uint minimumSize, uint maximumSize)
    {
        return 1;
    }

    private static void* NewHandle(object target) => (void*)GCHandle.ToIntPtr(GCHandle.Alloc(target));

    private static T Target<T>(void* handle) => (T)GCHandle.FromIntPtr((IntPtr)handle).Target;

    private static void FreeHandle(void* handle) => GCHandle.FromIntPtr((IntPtr)handle).Free();
}
