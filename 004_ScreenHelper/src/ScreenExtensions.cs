using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Dalriria.Core.Helpers;

public static class ScreenExtensions
{
    #region Methods

    [DllImport("User32.dll")]
    private static extern IntPtr MonitorFromPoint([In] Point pt, [In] uint dwFlags);

    /// <summary>
    /// Determines the DPI of a given monitor.
    /// </summary>
    /// <param name="screen">Screen</param>
    /// <param name="dpiType">The DPI_TYPE value that specifies the type of DPI being queried.</param>
    /// <param name="dpiX">The value of the DPI along the X axis. This value always refers to the horizontal edge, even when the screen is rotated.</param>
    /// <param name="dpiY">The value of the DPI along the Y axis. This value always refers to the vertical edge, even when the screen is rotated.</param>
    /// <returns>S_OK if successful, E_INVALIDARG if the hmonitor or dpiType values are invalid</returns>
    [DllImport("Shcore.dll")]
    private static extern IntPtr GetDpiForMonitor([In] IntPtr hmonitor, [In] DpiType dpiType, out uint dpiX, out uint dpiY);

    public static void GetDpi(this Screen screen, DpiType dpiType, out uint dpiX, out uint dpiY)
    {
        // Probes one pixel inside the top-left corner so the point lies on this screen rather than
        // on a neighbour's edge.
        var pnt = new Point(screen.Bounds.Left + 1, screen.Bounds.Top + 1);
        // Flag 2 returns the nearest monitor, so a point off every screen still yields a handle.
        var mon = MonitorFromPoint(pnt, 2/*MONITOR_DEFAULTTONEAREST*/);
        // The returned status is ignored; on failure dpiX and dpiY keep whatever the call left in
        // them.
        GetDpiForMonitor(mon, dpiType, out dpiX, out dpiY);
    }

    #endregion Methods
}

/// <summary>
/// https://docs.microsoft.com/en-us/windows/win32/api/shellscalingapi/ne-shellscalingapi-monitor_dpi_type
/// </summary>
public enum DpiType
{
    Effective = 0,
    Angular = 1,
    Raw = 2,
}
