using System.Runtime.InteropServices;

namespace ObnoTec;

/// <summary>
/// Progress on the program's taskbar button, on Windows (ITaskbarList3). Other systems have no
/// such button, and there the calls do nothing.
/// </summary>
internal static class Win
{
    public enum TaskbarProgressState
    {
        NoProgress = 0,
        Indeterminate = 1,
        Normal = 2,
        Error = 4,
        Paused = 8,
    }

    private static ITaskbarList3? _taskbar;

    /// <summary>Fills the button to <paramref name="fraction"/> (0 to 1).</summary>
    public static void SetProgress(double fraction)
    {
        if (Taskbar() is ({ } list, var hwnd))
            list.SetProgressValue(hwnd, (ulong)Math.Round(Math.Clamp(fraction, 0, 1) * 1000), 1000);
    }

    public static void SetProgressState(TaskbarProgressState state)
    {
        if (Taskbar() is ({ } list, var hwnd))
            list.SetProgressState(hwnd, (int)state);
    }

    /// <summary>The taskbar and the main window's handle, or null off Windows or before a window shows.</summary>
    private static (ITaskbarList3, IntPtr)? Taskbar()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        var hwnd = AntennaDesigner.DialogKit.ActiveWindow?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (hwnd == IntPtr.Zero)
            return null;
        if (_taskbar is null)
        {
            var type = Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090"));
            if (type is null || Activator.CreateInstance(type) is not ITaskbarList3 list)
                return null;
            list.HrInit();
            _taskbar = list;
        }
        return (_taskbar, hwnd);
    }

    /// <summary>The shell's taskbar interface, its methods in vtable order up to the two used.</summary>
    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
        void SetProgressState(IntPtr hwnd, int state);
    }
}
