/*
 * Wraps the Windows virtual desktop manager COM object to check whether a window is on the current
 * desktop and to move it there. The object is created once in the constructor. It stays null on
 * Windows older than 10 or when creation throws, and then each method returns a fixed fallback
 * answer instead of throwing. A move uses the current foreground window's desktop as its target.
 */
using System.Runtime.InteropServices;

namespace Selvedor.Services;

public sealed class VirtualDesktopService : IVirtualDesktopService
{
    private static readonly Guid ManagerClassId = new("aa509086-5ca9-4c25-8f95-589d3c07b48a");
    private readonly IVirtualDesktopManager? _manager;

    public VirtualDesktopService()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10))
            return;
        try
        {
            // A COMException during lookup or creation leaves _manager null, which the other
            // methods treat as no virtual desktop support.
            if (Type.GetTypeFromCLSID(ManagerClassId) is { } managerType)
                _manager = Activator.CreateInstance(managerType) as IVirtualDesktopManager;
        }
        catch (COMException)
        {
        }
    }

    public bool IsOnCurrentDesktop(nint window)
    {
        // With no manager or no window the answer is true, so callers never try to move a window
        // they cannot check.
        if (_manager is null || window == IntPtr.Zero)
            return true;
        try
        {
            // PreserveSig exposes the raw HRESULT, and a nonzero result also counts as being on
            // the current desktop.
            return _manager.IsWindowOnCurrentVirtualDesktop(window, out var onCurrent) != 0 || onCurrent;
        }
        catch (COMException)
        {
            return true;
        }
    }

    public bool TryMoveToCurrentDesktop(nint window)
    {
        if (_manager is null || window == IntPtr.Zero)
            return false;
        try
        {
            var foreground = GetForegroundWindow();
            // With no foreground window, or with the window itself in front, there is no other
            // window to take a target desktop id from.
            if (foreground == IntPtr.Zero || foreground == window)
                return false;
            if (_manager.GetWindowDesktopId(foreground, out var desktopId) != 0 || desktopId == Guid.Empty)
                return false;
            // Success needs a zero HRESULT from the move and a recheck confirming the window now
            // reports being on the current desktop.
            return _manager.MoveWindowToDesktop(window, ref desktopId) == 0 && IsOnCurrentDesktop(window);
        }
        catch (COMException)
        {
            return false;
        }
    }

    [ComImport]
    [Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        [PreserveSig]
        int IsWindowOnCurrentVirtualDesktop(nint topLevelWindow, [MarshalAs(UnmanagedType.Bool)] out bool onCurrentDesktop);
        [PreserveSig]
        int GetWindowDesktopId(nint topLevelWindow, out Guid desktopId);
        [PreserveSig]
        int MoveWindowToDesktop(nint topLevelWindow, ref Guid desktopId);
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
