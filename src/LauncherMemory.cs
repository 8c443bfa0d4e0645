using System.Runtime;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BriroVex;

internal static class LauncherMemory
{
    [DllImport("kernel32.dll")]
    private static extern bool SetProcessWorkingSetSize(nint process, nint minimum, nint maximum);

    internal static void Release()
    {
        // CompactOnce applies to the next blocking full collection only, which is the call below.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, true, true);
        GC.WaitForPendingFinalizers();
        // On Windows the working set is trimmed as well, so the freed pages are handed back to the system.
        if (OperatingSystem.IsWindows())
        using (var process = Process.GetCurrentProcess())
            SetProcessWorkingSetSize(process.Handle, -1, -1);
    }
}
