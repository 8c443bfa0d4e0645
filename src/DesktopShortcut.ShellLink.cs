using System.Runtime.InteropServices;

namespace BriroVex;

internal static partial class DesktopShortcut
{
    /// <summary>
    /// The Windows shell's link object (CLSID_ShellLink). Create casts it to IShellLinkW and
    /// IPersistFile to write a .lnk file.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }
}
