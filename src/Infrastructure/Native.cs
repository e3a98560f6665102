using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Astronomy.Infrastructure;

/// <summary>Små Windows-hjälpare för huvudfönstret: fram i förgrunden, storlek och placering, mörk titelrad och att öppna länkar.</summary>
public static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    const uint MONITOR_DEFAULTTONEAREST = 2;
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_CAPTION_COLOR = 35;

    /// <summary>Visar fönstret överst: återställer det om det är minimerat och ger det fokus.</summary>
    public static void BringToFront(Window w)
    {
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        if (!w.IsVisible) w.Show();
        w.Activate();
        try { SetForegroundWindow(new WindowInteropHelper(w).Handle); }
        catch (Exception ex) { Log.Error("Kunde inte visa fönstret", ex); }
    }

    /// <summary>
    /// Ger fönstret storleken width×height (WPF-enheter), högst maxFraction av skärmens arbetsyta,
    /// och centrerar det på den skärm där det ligger.
    /// </summary>
    public static void FitAndCenter(Window w, double width, double height, double maxFraction)
    {
        try
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref info)) return;
            // The work area is in physical pixels; the window's size and position are in WPF units.
            var dpi = VisualTreeHelper.GetDpi(w);
            var r = info.rcWork;
            double left = r.Left / dpi.DpiScaleX, top = r.Top / dpi.DpiScaleY;
            double areaW = (r.Right - r.Left) / dpi.DpiScaleX, areaH = (r.Bottom - r.Top) / dpi.DpiScaleY;
            w.Width = Math.Min(width, areaW * maxFraction);
            w.Height = Math.Min(height, areaH * maxFraction);
            w.Left = left + (areaW - w.Width) / 2;
            w.Top = top + (areaH - w.Height) / 2;
        }
        catch (Exception ex) { Log.Error("Kunde inte placera fönstret", ex); }
    }

    /// <summary>Mörk titelrad (Windows 10/11) med färgen captionColor (COLORREF, 0x00BBGGRR; Windows 11).</summary>
    public static void UseDarkTitleBar(Window w, int captionColor)
    {
        try
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            int dark = 1;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref captionColor, sizeof(int));
        }
        catch (Exception ex) { Log.Error("Kunde inte göra titelraden mörk", ex); }
    }

    /// <summary>Öppnar en webbadress eller en mapp med Windows standardprogram.</summary>
    public static void Open(string urlOrFolder)
    {
        try { Process.Start(new ProcessStartInfo(urlOrFolder) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("Kunde inte öppna " + urlOrFolder, ex); }
    }
}
