using System.Windows;

namespace Astronomy.Services;

/// <summary>En bildskärm: namnet som visas, dess handtag (HMONITOR) och dess yta i bildpunkter.</summary>
public sealed record ScreenInfo(string Label, IntPtr Handle, Rect Bounds);

public static class DesktopScreens
{
    public static IReadOnlyList<ScreenInfo> All() => [ScreenOf(IntPtr.Zero)];
    public static ScreenInfo ScreenOf(IntPtr hwnd) => new("Skärm 1", IntPtr.Zero, new Rect(0, 0, 1920, 1080));
    public static void Place(IntPtr hwnd, Rect bounds) { }
    public static bool AttachBehindIcons(IntPtr hwnd, Rect bounds) => false;
    public static void RefreshWallpaper() { }
}
