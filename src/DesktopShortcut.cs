/*
 * Creates a desktop shortcut to an executable and returns the path it wrote. On Windows it fills a
 * shell link object through the two COM interfaces declared here and saves it as a .lnk named
 * after the title. Elsewhere it writes a fixed-name .desktop entry and marks it executable.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BriroVex;

internal static partial class DesktopShortcut
{
    /// <summary>
    /// On Windows the title is used as the file name, so a title with invalid path characters
    /// fails; elsewhere the fixed entry name means repeated calls overwrite one file.
    /// </summary>
    internal static string Create(string desktop, string executable, string title)
    {
        if (OperatingSystem.IsWindows())
        {
            string link = Path.Combine(desktop, title + ".lnk");
            // Casting to the COM interface makes the runtime query the object for it by the Guid
            // attribute.
            var shellLink = (IShellLinkW)new ShellLink();
            shellLink.SetPath(executable);
            shellLink.SetWorkingDirectory(Path.GetDirectoryName(executable));
            shellLink.SetIconLocation(executable, 0);
            shellLink.SetDescription(title);
            ((IPersistFile)shellLink).Save(link, true);
            // A missing file after Save is reported as an IOException.
            if (!File.Exists(link))
                throw new IOException("The shortcut was not written.");
            return link;
        }

        string entry = Path.Combine(desktop, "gears-of-war-3-jacinto.desktop");
        File.WriteAllText(entry,
            "[Desktop Entry]\nType=Application\nName=" + title + "\nExec=\"" + executable
            + "\"\nPath=" + Path.GetDirectoryName(executable) + "\nTerminal=false\nCategories=Game;\n");
        // Sets the mode to user read, write and execute only, replacing any other permission bits.
        File.SetUnixFileMode(entry, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return entry;
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0000010B-0000-0000-C000-000000000046")]
    private interface IPersistFile
    {
        void GetClassID(out Guid id);

        /// <summary>
        /// PreserveSig returns the HRESULT as the int result instead of throwing on failure codes.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsDirty();

        void Load([MarshalAs(UnmanagedType.LPWStr)] string path, int mode);

        void Save([MarshalAs(UnmanagedType.LPWStr)] string path, [MarshalAs(UnmanagedType.Bool)] bool remember);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        /// <summary>
        /// COM calls go by vtable slot in declaration order, so these placeholders keep the named
        /// methods at their slots; reordering or removing any breaks the calls.
        /// </summary>
        void Unused1();
        void Unused2();
        void Unused3();
        void Unused4();
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
        void Unused5();
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void Unused6();
        void Unused7();
        void Unused8();
        void Unused9();
        void Unused10();
        void Unused11();
        void Unused12();
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void Unused13();
        void Unused14();
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
}
