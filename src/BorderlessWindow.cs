/*
 * Keeps the game's main window from staying always-on-top while the game process lives. A
 * background task polls the window once a second. Whenever the window's extended style carries the
 * topmost bit, the task drops it out of the topmost band without moving, resizing or activating
 * it. Nothing happens unless Dxvk.Offered holds.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BriroVex;

/// <summary>
///     Keeps the game's window from staying topmost while the game runs, where DXVK is offered.
/// </summary>
internal static class BorderlessWindow
{
    private const int GwlExStyle = -20;
    private const long Topmost = 0x8;
    private const uint NoSize = 0x1, NoMove = 0x2, NoActivate = 0x10;
    /// <summary>
    /// Passed as the insert-after handle, this Win32 value asks SetWindowPos to place the window
    /// below all topmost windows.
    /// </summary>
    private static readonly nint NotTopmost = new(-2);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetLong(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(
        nint window, nint after, int x, int y, int width, int height, uint flags);

    internal static void Watch(int processId)
    {
        if (!Dxvk.Offered)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                while (!process.HasExited)
                {
                    // Without Refresh the Process object keeps its first cached MainWindowHandle,
                    // which stays 0 if the window did not exist yet.
                    process.Refresh();
                    nint window = process.MainWindowHandle;
                    if (window != 0 && (GetLong(window, GwlExStyle) & Topmost) != 0)
                    {
                        SetWindowPos(window, NotTopmost, 0, 0, 0, 0, NoSize | NoMove | NoActivate);
                    }
                    await Task.Delay(1000);
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
                System.ComponentModel.Win32Exception)
            {
                // the game closed by itself
                LauncherDiagnostics.Info($"Borderless window stopped: {ex.Message}");
            }
        });
    }
}
