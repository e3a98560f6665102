using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Astronomy.Services;

namespace Astronomy.Views;

/// <summary>
/// Visar himlen på valda skärmar – i helskärm att titta på, eller som bakgrund bakom ikonerna på skrivbordet.
/// </summary>
public partial class SkyScreensDialog : Window
{
    /// <summary>
    /// Each toggle is paired with its screen so the checked ones can be mapped back at start.
    /// </summary>
    private readonly List<(ToggleButton Chip, ScreenInfo Screen)> _screens = [];
    private readonly double _az, _alt, _fov;

    /// <param name="az">Riktning som himlen visas kring.</param>
    /// <param name="wallpaper">Starta bakgrunden direkt, utan att frågas vilket läge man vill ha.</param>
    public SkyScreensDialog(double az, double alt, double fov, bool wallpaper)
    {
        InitializeComponent();
        _az = az; _alt = alt; _fov = fov;
        var everyScreen = DesktopScreens.All();
        // Without a main window, handle 0 is passed to look up the current screen.
        var current = DesktopScreens.ScreenOf(Application.Current.MainWindow is { } w
            ? new System.Windows.Interop.WindowInteropHelper(w).Handle : 0);
        foreach (var screen in everyScreen)
        {
            var chip = new ToggleButton
            {
                Content = screen.Label,
                Style = (Style)FindResource("ChipToggle"),
                // En enda skärm är både den enda och den man befinner sig på – då är kryssrutan redan ikryssad.
                IsChecked = everyScreen.Count == 1 || wallpaper || screen.Handle == current.Handle,
            };
            chip.Click += (_, _) => UpdateState();
            ScreenPanel.Children.Add(chip);
            _screens.Add((chip, screen));
        }
        // Panorama needs at least two screens to span across.
        if (everyScreen.Count < 2) ViewPanorama.IsEnabled = false;
        if (wallpaper) ModeWall.IsChecked = true;
        AlwaysNightToggle.IsChecked = AppSettings.Current.ScreenAlwaysNight;
        UpdateState();
        // The dialog follows wallpaper start and stop from elsewhere; the handler is removed on
        // close so the static event does not keep the closed dialog alive.
        SkyScreens.Changed += UpdateState;
        Closed += (_, _) => SkyScreens.Changed -= UpdateState;
    }

    private void Option_Changed(object sender, RoutedEventArgs e) => UpdateState();

    private void UpdateState()
    {
        // Checked handlers in the XAML fire during InitializeComponent, before these named
        // elements exist.
        if (ModeText == null || StartButton == null || StopButton == null) return;   // just nu under byggtiden
        var wallpaper = ModeWall.IsChecked == true;
        ModeText.Text = wallpaper
            ? "Himlen läggs bakom ikonerna på skrivbordet och uppdateras av sig själv. Den finns kvar så länge Astronomy är igång – minimera programmet, så lever himlen vidare där bakom."
            : "Himlen fyller skärmen och går att dra i, zooma och klicka på. Esc eller F11 tar dig tillbaka.";
        StartButton.Content = wallpaper ? (SkyScreens.WallpaperActive ? "Byt bakgrund" : "Starta bakgrunden") : "Visa i helskärm";
        // Start needs at least one chosen screen.
        StartButton.IsEnabled = _screens.Any(s => s.Chip.IsChecked == true);
        StopButton.Visibility = SkyScreens.WallpaperActive ? Visibility.Visible : Visibility.Collapsed;
    }

    private ScreenView View => ViewPanorama.IsChecked == true ? ScreenView.Panorama
                             : ViewZenith.IsChecked == true ? ScreenView.Zenith
                             : ScreenView.SameAsApp;

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // The night setting is saved even when no screen is chosen and nothing starts.
        AppSettings.Current.ScreenAlwaysNight = AlwaysNightToggle.IsChecked == true;
        AppSettings.Current.Save();
        var screens = _screens.Where(s => s.Chip.IsChecked == true).Select(s => s.Screen).ToList();
        if (screens.Count == 0) return;
        if (ModeWall.IsChecked == true)
        {
            // Felet visas inne i dialogen – den ska stanna öppen, annars knackar man på igen i onödan.
            var error = SkyScreens.StartWallpaper(screens, View, _az, _alt, _fov);
            if (error != null) { ErrorText.Text = error; ErrorText.Visibility = Visibility.Visible; return; }
            Close();
        }
        else
        {
            // The dialog closes before the full-screen windows open, so it does not stay on top of
            // them.
            Close();
            SkyScreens.ShowFullscreen(screens, View, _az, _alt, _fov);
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => SkyScreens.StopWallpaper();
}
