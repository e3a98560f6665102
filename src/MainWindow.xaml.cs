/*
 * Hosts the program's views in one content area, creating each view by key on first use and
 * caching it so its state survives switching away and back. ShowSkyAt and StartTour check the sky
 * radio button, make sure the sky view is shown, and then hand it a time or a tour. Unless in
 * screenshot mode, update checks run 15 seconds after start and then every 12 hours. A found
 * version fills and shows the update bar, whose install button downloads with progress and starts
 * the installer. The _installing flag is shared by the check and install paths, so a check never
 * replaces the bar during a download.
 */
using System.Windows;
using System.Windows.Controls;
using Astronomy.Astro;
using Astronomy.Infrastructure;
using Astronomy.Services;
using Astronomy.Views;

namespace Astronomy;

/// <summary>Astronomy's main window: a sky navigator with the other views a radio button away,
/// and a quiet bar that offers new versions when there are any.</summary>
public partial class MainWindow : Window
{
    /// <summary>The one main window, so other views can reach it, for example to show the sky.</summary>
    public static MainWindow? Instance { get; private set; }

    /// <summary>
    /// Filled by Navigate and keyed by the same strings as the navigation buttons' Tag; each view
    /// is built once and then reused.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _views = new();
    private readonly System.Windows.Threading.DispatcherTimer _updateTimer =
        new() { Interval = TimeSpan.FromHours(12) };
    /// <summary>
    /// The last version a check offered; null until a check finds one, and read by the install,
    /// notes and skip handlers.
    /// </summary>
    private UpdateInfo? _update;
    /// <summary>
    /// Set when a download starts and cleared only on failure, since success ends in the installer
    /// taking over.
    /// </summary>
    private bool _installing;

    // Dark title bar and taskbar icon before the first frame, so no white flash.
    private const int CaptionColor = 0x20100B;

    public MainWindow()
    {
        // Set before anything else so views built from here on, including the first sky view, can
        // reach the window.
        Instance = this;
        InitializeComponent();
        Title = $"{AppInfo.Name} {AppInfo.DisplayVersion}";
        VersionBadge.Text = AppInfo.DisplayVersion;
        VersionText.Text = AppInfo.Version;
        BuildText.Text = $"Byggd {AppInfo.BuildDate:yyyy-MM-dd}";

        // SourceInitialized runs once the window handle exists but before the window is shown,
        // which the native calls need.
        SourceInitialized += (_, _) =>
        {
            Native.FitAndCenter(this, 1440, 900, 0.94);
            Native.UseDarkTitleBar(this, CaptionColor);
            TaskbarIcon.Apply(this);
        };
        Loaded += (_, _) => TaskbarIcon.Apply(this);
        // The sky view saves its state only if it was ever created, and SkyScreens.CloseAll runs
        // either way.
        Closing += (_, _) => { if (_views.TryGetValue("Sky", out var v) && v is SkyView sv) sv.SaveState(); SkyScreens.CloseAll(); };

        Navigate("Sky");
        Log.Info("Astronomy startade");

        // Screenshots are taken without update checks.
        if (!App.ScreenshotMode) StartUpdateChecks();
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (Host is null) return;          // Checked also fires while the window is being built
        // The Tag must be one of the keys Navigate knows, or it throws.
        if (sender is RadioButton rb && rb.Tag is string key) Navigate(key);
    }

    /// <summary>Show the sky at a specific time and zoom into one object.</summary>
    public void ShowSkyAt(DateTime utc, SkySelection? target)
    {
        // Checked fires only on a change, so the explicit Navigate still shows the sky when its
        // button was already checked.
        NavSky.IsChecked = true;
        Navigate("Sky");
        // GoTo runs only once the sky view exists and is the shown content.
        if (_views.TryGetValue("Sky", out var view) && view is SkyView skyView)
            skyView.GoTo(utc, target);
    }

    /// <summary>Fly around a guided tour.</summary>
    public void StartTour(Tour tour)
    {
        // Same order as ShowSkyAt: select the button, show the sky, then hand it the tour.
        NavSky.IsChecked = true;
        Navigate("Sky");
        if (_views.TryGetValue("Sky", out var view) && view is SkyView skyView)
            skyView.StartTour(tour);
    }

    public void ShowView(string key) => Navigate(key);

    /// <summary>The view that is currently shown.</summary>
    public object CurrentView => Host.Content;

    /// <summary>
    /// Checking the About button navigates through Nav_Checked.
    /// </summary>
    private void VersionCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => NavAbout.IsChecked = true;

    private void Navigate(string key)
    {
        if (!_views.TryGetValue(key, out var view))
        {
            // An unknown key throws before anything is cached, so the shown view stays as it was.
            view = key switch
            {
                "Sky" => new SkyView(),
                "Events" => new EventsView(),
                "Tonight" => new TonightView(),
                "Sats" => new SatellitesView(),
                "Solar" => new SolarSystemView(),
                "Small" => new SmallBodiesView(),
                "Stars" => new StarsView(),
                "Tours" => new ToursView(),
                "Exo" => new ExoplanetsView(),
                "Cosmos" => new CosmosView(),
                "Quiz" => new QuizView(),
                "Lab" => new LabView(),
                "Chart" => new StarChartView(),
                "About" => new AboutView(),
                _ => throw new ArgumentOutOfRangeException(nameof(key)),
            };
            _views[key] = view;
        }
        Host.Content = view;
    }

    // Updates ------------------------------------------------

    private void StartUpdateChecks()
    {
        Updater.RemoveDownloads();                       // clear out last time's installer
        // The task is discarded, but CheckForUpdateAsync catches its own failures and turns them
        // into the returned text.
        _updateTimer.Tick += (_, _) => _ = CheckForUpdateAsync(manual: false);
        _updateTimer.Start();
        // One-shot timer that stops itself on its first tick, giving an early check instead of
        // waiting 12 hours.
        var first = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        first.Tick += (_, _) => { first.Stop(); _ = CheckForUpdateAsync(manual: false); };
        first.Start();
    }

    /// <summary>Searches for a new version. Automatic checks are quiet except when there is news;
    /// the result is also returned as a text, so the About page can report what was found.</summary>
    public async Task<string> CheckForUpdateAsync(bool manual)
    {
        var settings = AppSettings.Current;
        // An empty string means nothing to report, so automatic checks stay silent.
        if (!manual && !settings.CheckForUpdates) return "";
        if (_installing) return "En uppdatering installeras redan.";

        try
        {
            var info = await Updater.CheckAsync();
            // Checked again after the await, since an install may have started while the check was
            // running.
            if (_installing) return "En uppdatering installeras redan.";
            if (info is null) return $"Du har den senaste versionen ({AppInfo.Version}).";
            // A skipped version is hidden only from automatic checks; a manual check still offers
            // it.
            if (!manual && info.Version == settings.SkippedVersion) return "";

            _update = info;
            UpdateHeading.Text = $"Ny version av Astronomy: {info.Version}  (du har {AppInfo.Version})";
            // For notes "# News\n- **Faster** map", the heading is passed over and "- **Faster**
            // map" becomes "Faster map".
            var firstNoteLine = info.Notes.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(l => !l.StartsWith('#')) ?? "";
            UpdateText.Text = firstNoteLine.Length > 0
                ? firstNoteLine.TrimStart('-', ' ').Replace("**", "")
                : "Installeras på någon minut. Inställningar finns kvar.";
            // Reset in case an earlier install attempt left the buttons disabled or the progress
            // bar showing.
            UpdateButtons.IsEnabled = true;
            UpdateProgress.Visibility = Visibility.Collapsed;
            UpdateBar.Visibility = Visibility.Visible;
            return $"Version {info.Version} finns. Klicka på Installera nu överst i fönstret.";
        }
        catch (Exception ex)
        {
            // Only manual failures are logged, but both kinds return the error text.
            if (manual) Log.Error("Sökning efter uppdatering misslyckades", ex);
            return "Det gick inte att leta efter uppdateringar just nu.\n" + ex.Message;
        }
    }

    private async void UpdateInstall_Click(object sender, RoutedEventArgs e)
    {
        var info = _update;
        if (info is null || _installing) return;
        // Set before the first await so a second click or a running check sees the install at
        // once.
        _installing = true;
        UpdateButtons.IsEnabled = false;
        UpdateProgress.Value = 0;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateText.Text = $"Laddar ner Astronomy {info.Version} …";

        try
        {
            // The Progress is created on the UI thread, so its callbacks arrive there; Item1
            // drives the bar and Item2 the text.
            var file = await Updater.DownloadAsync(info, new Progress<(double, string)>(p =>
            {
                UpdateProgress.Value = p.Item1;
                UpdateText.Text = p.Item2;
            }), CancellationToken.None);

            UpdateText.Text = "Installerar … programmet startar igen om en stund.";
            Log.Info($"Installerar version {info.Version}");
            // The short pause gives the installing text a chance to render before the hand-off.
            await Task.Delay(400);
            Updater.InstallAndExit(file);          // the app restarts once the installer is done
        }
        catch (Exception ex)
        {
            // Restores the bar so the user can try again.
            _installing = false;
            UpdateButtons.IsEnabled = true;
            UpdateProgress.Visibility = Visibility.Collapsed;
            UpdateText.Text = "Uppdateringen misslyckades.";
            Log.Error("Uppdateringen misslyckades", ex);
            MessageBox.Show(this,
                "Uppdateringen kunde inte laddas ner eller installeras.\n\n" + ex.Message,
                AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpdateNotes_Click(object sender, RoutedEventArgs e)
    {
        var url = _update?.PageUrl;
        // Falls back to the fixed download page when no update was found or it has no page
        // address.
        Native.Open(string.IsNullOrEmpty(url) ? "https://downloads.example/program/astronomy/" : url);
    }

    /// <summary>
    /// Only hides the bar; _update stays, and the next check that finds it shows the bar again.
    /// </summary>
    private void UpdateLater_Click(object sender, RoutedEventArgs e)
        => UpdateBar.Visibility = Visibility.Collapsed;

    private void UpdateSkip_Click(object sender, RoutedEventArgs e)
    {
        if (_update is not null)
        {
            // Saved at once, so later automatic checks return an empty string for this version.
            AppSettings.Current.SkippedVersion = _update.Version;
            AppSettings.Current.Save();
        }
        UpdateBar.Visibility = Visibility.Collapsed;
    }
}
