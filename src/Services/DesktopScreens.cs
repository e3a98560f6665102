using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Astronomy.Infrastructure;

namespace Astronomy.Services;

/// <summary>En bildskärm: namnet som visas, dess handtag (HMONITOR) och dess yta i bildpunkter.</summary>
public sealed record ScreenInfo(string Label, IntPtr Handle, Rect Bounds);

/// <summary>
/// Datorns bildskärmar och skrivbordsbakgrunden (Windows): lista skärmarna, lägga ett kantlöst
/// fönster över en skärm och lägga ett fönster bakom skrivbordsikonerna.
/// </summary>
public static class DesktopScreens
{
    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);
    delegate bool WindowEnumProc(IntPtr hwnd, IntPtr data);

    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
    [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern bool EnumWindows(WindowEnumProc proc, IntPtr data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string? title);
    [DllImport("user32.dll")] static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wp, IntPtr lp, uint flags, uint timeoutMs, out IntPtr result);
    [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode)]
    static extern bool GetParameter(uint action, uint size, StringBuilder value, uint winIni);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode)]
    static extern bool SetParameter(uint action, uint size, string? value, uint winIni);

    const uint MONITOR_DEFAULTTOPRIMARY = 1, MONITOR_DEFAULTTONEAREST = 2, MONITORINFOF_PRIMARY = 1;
    const uint SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;
    const uint SPI_SETDESKWALLPAPER = 0x14, SPI_GETDESKWALLPAPER = 0x73, SPIF_SENDCHANGE = 2;

    /// <summary>Alla skärmar i Windows ordning, t.ex. "Skärm 1 (primär) 2560×1440".</summary>
    public static IReadOnlyList<ScreenInfo> All()
    {
        var list = new List<ScreenInfo>();
        try
        {
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (m, _, _, _) =>
            {
                var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (GetMonitorInfo(m, ref info))
                {
                    var r = info.rcMonitor;
                    var primary = (info.dwFlags & MONITORINFOF_PRIMARY) != 0 ? " (primär)" : "";
                    list.Add(new ScreenInfo($"Skärm {list.Count + 1}{primary} {r.Right - r.Left}×{r.Bottom - r.Top}", m,
                        new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top)));
                }
                return true;
            }, IntPtr.Zero);
        }
        catch (Exception ex) { Log.Error("Kunde inte läsa bildskärmarna", ex); }
        return list;
    }

    /// <summary>Skärmen som fönstret ligger på; den primära när handtaget är noll.</summary>
    public static ScreenInfo ScreenOf(IntPtr hwnd)
    {
        var all = All();
        try
        {
            var m = MonitorFromWindow(hwnd, hwnd == IntPtr.Zero ? MONITOR_DEFAULTTOPRIMARY : MONITOR_DEFAULTTONEAREST);
            if (all.FirstOrDefault(s => s.Handle == m) is { } found) return found;
        }
        catch (Exception ex) { Log.Error("Kunde inte hitta fönstrets skärm", ex); }
        return all.Count > 0 ? all[0] : new ScreenInfo("Skärm 1", IntPtr.Zero, new Rect(0, 0, 1920, 1080));
    }

    /// <summary>Lägger ett kantlöst fönster över hela ytan (i bildpunkter).</summary>
    public static void Place(IntPtr hwnd, Rect bounds)
        => SetWindowPos(hwnd, IntPtr.Zero, (int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height,
            SWP_NOZORDER | SWP_NOACTIVATE);

    /// <summary>
    /// Gör fönstret till skrivbordets bakgrund, bakom ikonerna, på ytan bounds. Falskt om Windows
    /// inte har något sådant lager att lägga det i.
    /// </summary>
    public static bool AttachBehindIcons(IntPtr hwnd, Rect bounds)
    {
        try
        {
            var progman = FindWindow("Progman", null);
            if (progman == IntPtr.Zero) return false;
            // 0x052C asks Progman to create a WorkerW layer between the wallpaper and the icons.
            SendMessageTimeout(progman, 0x052C, IntPtr.Zero, IntPtr.Zero, 0, 1000, out _);
            var worker = IntPtr.Zero;
            EnumWindows((top, _) =>
            {
                // The layer is the WorkerW that follows the top window holding the icon view.
                if (FindWindowEx(top, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                    worker = FindWindowEx(IntPtr.Zero, top, "WorkerW", null);
                return true;
            }, IntPtr.Zero);
            // Newer Windows 11 builds keep the WorkerW inside Progman instead.
            if (worker == IntPtr.Zero) worker = FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
            if (worker == IntPtr.Zero || SetParent(hwnd, worker) == IntPtr.Zero) return false;
            // The layer spans the whole virtual screen, so child coordinates start at its top-left corner.
            int x0 = GetSystemMetrics(76), y0 = GetSystemMetrics(77); // SM_XVIRTUALSCREEN, SM_YVIRTUALSCREEN
            return SetWindowPos(hwnd, IntPtr.Zero, (int)bounds.X - x0, (int)bounds.Y - y0, (int)bounds.Width, (int)bounds.Height,
                SWP_NOZORDER | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }
        catch (Exception ex)
        {
            Log.Error("Kunde inte lägga himlen bakom skrivbordsikonerna", ex);
            return false;
        }
    }

    /// <summary>Ritar om användarens egen skrivbordsbakgrund (efter att himmelsbakgrunden stängts).</summary>
    public static void RefreshWallpaper()
    {
        try
        {
            var path = new StringBuilder(260);
            var current = GetParameter(SPI_GETDESKWALLPAPER, (uint)path.Capacity, path, 0) ? path.ToString() : null;
            SetParameter(SPI_SETDESKWALLPAPER, 0, current, SPIF_SENDCHANGE);
        }
        catch (Exception ex) { Log.Error("Kunde inte återställa skrivbordsbakgrunden", ex); }
    }
}
