using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Astronomy.Services;

namespace Astronomy.Views;

/// <summary>
/// Visar stjärnhimlen på datorns andra bildskärmar: helskärm, levande bakgrund, eller panorama
/// (ett fönster per skärm så att många visar delar av samma himlen i stället för samma bild).
/// Bilderna följer himmelstiden (<see cref="AppClock"/>) om den sätts.
/// </summary>
public static class SkyScreens
{
    static readonly List<SkyScreenWindow> Fullscreen = new(), Wallpapers = new();

    /// <summary>Något visas som bakgrund ("run in background"-läget).</summary>
    public static bool WallpaperActive => Wallpapers.Count > 0;
    /// <summary>Sänds när bakgrundsläget startar eller slutar.</summary>
    public static event Action? Changed;
    /// <summary>Huvudfönstrets klocka (himmelstiden), så att extraskärmarna visar samma himmel.</summary>
    public static Func<(DateTime utc, double speed)>? AppClock { get; set; }

    /// <summary>För panorama: dela upp azimutspannet över skärmarna.</summary>
    public static (double Az, double Alt, double Fov) ViewFor(ScreenView view, int index, int count, double az, double alt, double fov) =>
        view == ScreenView.Panorama
            ? (az + (index - (count - 1) / 2.0) * Math.Min(fov, 120), alt, Math.Min(fov, 120))
            : view == ScreenView.Zenith ? (az, 89.5, 175) : (az, alt, fov);

    /// <summary>Visar himlen på alla skärmar.</summary>
    public static void ShowFullscreen(IReadOnlyList<ScreenInfo> screens, ScreenView view, double az, double alt, double fov)
    {
        CloseFullscreen();
        for (var i = 0; i < screens.Count; i++)
        {
            // In panorama each screen is shifted by one field of view around the middle screen,
            // with the field capped at 120°. For example, 3 screens at az 180 and fov 90 get 90,
            // 180 and 270.
            var v = ViewFor(view, i, screens.Count, az, alt, fov);
            var w = new SkyScreenWindow(screens[i], false, v.Az, v.Alt, v.Fov);
            Fullscreen.Add(w);
            // Lets a window the user closes leave the list, so CloseFullscreen does not close it
            // again.
            w.Closed += (_, _) => Fullscreen.Remove(w);
            w.Show();
        }
    }

    public static void CloseFullscreen()
    {
        // Iterates over a copy because each Close fires Closed, which removes the window from
        // Fullscreen during the loop.
        foreach (var w in Fullscreen.ToList()) w.Close();
        Fullscreen.Clear();
        Application.Current.MainWindow?.Activate();
    }

    /// <summary>Startar den levande bakgrunden. Returnerar ett felmeddelande, eller null om allt gick bra.</summary>
    public static string? StartWallpaper(IReadOnlyList<ScreenInfo> screens, ScreenView view, double az, double alt, double fov)
    {
        // Removes any earlier background first, so a restart never leaves old windows behind the
        // icons.
        StopWallpaper();
        for (var i = 0; i < screens.Count; i++)
        {
            var v = ViewFor(view, i, screens.Count, az, alt, fov);
            var w = new SkyScreenWindow(screens[i], wallpaper: true, v.Az, v.Alt, v.Fov);
            w.Show();
            if (!w.AttachToDesktop())
            {
                // The failed window is not in Wallpapers yet, so it is closed here. StopWallpaper
                // then closes the screens already attached and restores the normal background.
                w.Close();
                StopWallpaper();
                return "Windows tillät inte att himlen lades bakom skrivbordsikonerna på den här datorn. " +
                       "Använd helskärm i stället.";
            }
            // Added only after attaching succeeds, so WallpaperActive counts only real
            // backgrounds.
            Wallpapers.Add(w);
        }
        Infrastructure.Log.Info($"Levande bakgrund startad på {screens.Count} skärm(ar)");
        Changed?.Invoke();
        return null;
    }

    /// <summary>Återställer den vanliga bakgrunden (via <see cref="DesktopScreens.RefreshWallpaper"/>).</summary>
    public static void StopWallpaper()
    {
        // Skips the background refresh and the Changed event when nothing is running.
        if (Wallpapers.Count == 0) return;
        foreach (var w in Wallpapers.ToList()) { try { w.Close(); } catch (Exception) { /* redan borta */ } }
        Wallpapers.Clear();
        DesktopScreens.RefreshWallpaper();
        Changed?.Invoke();
    }

    /// <summary>Allt: stäng extraskärmar och återställ bakgrunden (vid app-avslut).</summary>
    public static void CloseAll()
    {
        // Closes directly rather than through CloseFullscreen, so the main window is not activated
        // while the app exits.
        foreach (var w in Fullscreen.ToList()) w.Close();
        Fullscreen.Clear();
        StopWallpaper();
    }
}
