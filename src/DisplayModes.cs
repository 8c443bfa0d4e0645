/*
 * Lists the distinct resolutions of the primary display by asking Windows for each of its display
 * modes in turn, through EnumDisplaySettingsW, into one reused DEVMODEW buffer. Off Windows, or
 * when user32 or its entry point cannot be loaded, the result is empty.
 */
using System.Runtime.InteropServices;

namespace BriroVex;

/// <summary>The resolutions the primary display offers.</summary>
internal static class DisplayModes
{
    /// <summary>
    /// Width x height combinations the primary display offers, 640x480 and up.
    /// </summary>
    internal static (int W, int H)[] Primary()
    {
        if (!OperatingSystem.IsWindows()) return [];

        // Modes that differ only in colour depth or refresh rate share a width and height, so
        // 1920x1080 at 60 Hz and at 144 Hz give one entry.
        var seen = new HashSet<(int, int)>();
        // Size must hold the marshalled struct size before the first call, so the API knows which
        // layout it was given.
        var dev = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
        try
        {
            // A null device selects the primary display; the loop ends at the first index for
            // which the call returns false.
            for (int i = 0; EnumDisplaySettingsW(null, i, ref dev); i++)
                if (dev.PelsWidth >= 640 && dev.PelsHeight >= 480)
                    seen.Add((dev.PelsWidth, dev.PelsHeight));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { /* no display API: no modes */ }

        // No sorting is done.
        return seen.ToArray();
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string? device, int mode, ref DevMode devMode);

    // The Win32 DEVMODEW layout.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion;
        public short DriverVersion;
        public short Size;
        public short DriverExtra;
        public int Fields;
        public int PositionX;
        public int PositionY;
        public int DisplayOrientation;
        public int DisplayFixedOutput;
        public short Color;
        public short Duplex;
        public short YResolution;
        public short TTOption;
        public short Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel;
        public int PelsWidth;
        public int PelsHeight;
        public int DisplayFlags;
        public int DisplayFrequency;
        public int IcmMethod;
        public int IcmIntent;
        public int MediaType;
        public int DitherType;
        public int Reserved1;
        public int Reserved2;
        public int PanningWidth;
        public int PanningHeight;
    }
}
