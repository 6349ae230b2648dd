using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Places the print-time prompts where the user is printing from: the foreground window is taken
/// as the owner, and a prompt is moved onto that window's virtual desktop. Every failure (no
/// desktop, no virtual desktop support) leaves the prompt where it is.
/// </summary>
internal static class ForegroundDialogPlacement
{
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    public static IntPtr CaptureForegroundWindow(string? traceJobId)
    {
        try
        {
            return GetForegroundWindow();
        }
        catch (Exception)
        {
            return IntPtr.Zero;
        }
    }

    public static void EnsureVisibleOnForegroundVirtualDesktop(Form form, IntPtr preferredOwner, string? traceJobId)
    {
        try
        {
            if (preferredOwner != IntPtr.Zero)
            {
                var manager = (IVirtualDesktopManager)new VirtualDesktopManager();
                if (manager.IsWindowOnCurrentVirtualDesktop(form.Handle, out var onCurrentDesktop) == 0 &&
                    !onCurrentDesktop &&
                    manager.GetWindowDesktopId(preferredOwner, out var desktopId) == 0)
                {
                    manager.MoveWindowToDesktop(form.Handle, ref desktopId);
                }
            }
        }
        catch (Exception)
        {
        }

        form.Activate();
    }

    internal sealed class WindowHandle : IWin32Window
    {
        public WindowHandle(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }

    [ComImport]
    [Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        [PreserveSig]
        int IsWindowOnCurrentVirtualDesktop(IntPtr topLevelWindow, [MarshalAs(UnmanagedType.Bool)] out bool onCurrentDesktop);

        [PreserveSig]
        int GetWindowDesktopId(IntPtr topLevelWindow, out Guid desktopId);

        [PreserveSig]
        int MoveWindowToDesktop(IntPtr topLevelWindow, ref Guid desktopId);
    }

    [ComImport]
    [Guid("aa509086-5ca9-4c25-8f95-589d3c07b48a")]
    private class VirtualDesktopManager
    {
    }
}
