/*
 * Shows the sky for a chosen place and instant and keeps it updated as simulated time runs live,
 * paused or played at a chosen rate. A render-priority timer drives Tick, which moves _simUtc
 * forward and calls Recompute. Recompute rebuilds the shared _frame and _bodies, which every panel
 * builder and selection helper then reads. The side panels (object info, body list, status) are
 * rebuilt on a forced recompute or when both enough real time and enough simulated time have
 * passed. Search, guided tours and buttons all end in SelectAndCenter, and display options are
 * written straight into AppSettings.Current and saved.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Astronomy.Astro;
using Astronomy.Controls;
using Astronomy.Services;

namespace Astronomy.Views;

/// <summary>
/// Himlen sedd från en vald plats vid en vald tidpunkt, med sökning, visningsval
/// och information om objekten.
/// </summary>
public partial class SkyView : UserControl
{
    /// <summary>
    /// Swedish culture formats every displayed date and number, with decimal commas and lower-case
    /// Swedish day and month names, and also parses DateInput. InvariantCulture is used only for
    /// button tags and the Julian day.
    /// </summary>
    private static readonly CultureInfo Sv = new CultureInfo("sv-SE");

    /// <summary>
    /// Fires about 30 times a second. Each tick goes through Tick, which decides whether a
    /// recompute is needed at all.
    /// </summary>
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// The simulated instant everything is computed for. While _live is set it follows the real
    /// clock; otherwise it stays frozen, or advances while _playing is set.
    /// </summary>
    private DateTime _simUtc = DateTime.UtcNow;
    private bool _live = true;
    /// <summary>
    /// Simulated seconds per real second. 3600 matches SpeedBox index 3, which the constructor
    /// selects, and negative rates run time backwards.
    /// </summary>
    private double _speed = 3600;
    /// <summary>
    /// Real time of the previous tick; Tick multiplies the gap since then by _speed.
    /// </summary>
    private DateTime _lastTick = DateTime.UtcNow;
    /// <summary>
    /// Starts at MinValue so the first live tick always passes the one-second throttle.
    /// </summary>
    private DateTime _lastRecompute = DateTime.MinValue;
    /// <summary>
    /// Real and simulated times of the last BuildInfo. Recompute compares both of them to decide
    /// when the side panels are due again.
    /// </summary>
    private DateTime _infoBuiltReal = DateTime.MinValue;
    private DateTime _infoBuiltSim = DateTime.MinValue;
    /// <summary>
    /// Stays true for most of the constructor. Setting the initial CityBox and InstrumentBox
    /// selections therefore neither saves settings nor changes the view.
    /// </summary>
    private bool _loading = true;
    private City _city = Cities.Default;
    /// <summary>
    /// Remembers whether the "Fördjupning" expander is open, because BuildInfo recreates it as
    /// often as once a second while time plays.
    /// </summary>
    private bool _deepExpanded;
    /// <summary>
    /// When set, Recompute turns the camera back onto the selected object after every time step.
    /// </summary>
    private bool _follow;
    /// <summary>
    /// Naked-eye field of view that is restored when the instrument is removed. It is captured only
    /// when moving from no eyepiece to an instrument.
    /// </summary>
    private double _fovBeforeInstrument = 100;

    /// <summary>
    /// Frame and body positions from the latest recompute. Header, panels, search and tours all
    /// read these instead of computing their own.
    /// </summary>
    private SkyFrame _frame;
    private List<BodyState> _bodies;

    public SkyView()
    {
        InitializeComponent();

        // Restores the saved display options. Setting IsChecked from code does not raise Click, so
        // Chip_Click does not resave anything here.
        var s = AppSettings.Current;
        _city = Cities.Find(s.City);

        CityBox.ItemsSource = Cities.All;
        CityBox.SelectedItem = _city;

        ChipLines.IsChecked = s.ShowConstellationLines;
        ChipMilkyWay.IsChecked = s.ShowMilkyWay;
        ChipSmall.IsChecked = s.ShowSmallBodies;
        MagSlider.Value = s.StarMagLimit;
        MagText.Text = s.StarMagLimit.ToString("0.0", Sv);
        MwSlider.Value = s.MilkyWayStrength;
        ChipConNames.IsChecked = s.ShowConstellationNames;
        ChipStarNames.IsChecked = s.ShowStarNames;
        ChipEcliptic.IsChecked = s.ShowEcliptic;
        ChipDso.IsChecked = s.ShowDeepSky;
        ChipSat.IsChecked = s.ShowSatellites;
        ChipAltAz.IsChecked = s.ShowAltAzGrid;
        ChipEq.IsChecked = s.ShowEquatorialGrid;
        ChipBelow.IsChecked = s.ShowBelowHorizon;

        ChipRealistic.IsChecked = s.RealisticSky;
        ChipNight.IsChecked = s.NightMode;

        var speeds = new (string, double)[]
        {
            ("Realtid", 1), ("1 minut / sekund", 60), ("10 minuter / sekund", 600),
            ("1 timme / sekund", 3600), ("6 timmar / sekund", 21600), ("1 dygn / sekund", 86400),
            ("1 vecka / sekund", 604800), ("Baklänges 1 h/s", -3600), ("Baklänges 1 dygn/s", -86400)
        };
        // Each item carries its rate in Tag as a double. Because SpeedBox_SelectionChanged has no
        // _loading guard, choosing index 3 also sets _speed to 3600.
        foreach (var (label, v) in speeds)
            SpeedBox.Items.Add(new ComboBoxItem { Content = label, Tag = v });
        SpeedBox.SelectedIndex = 3;

        // A null instrument entry is shown as "Blotta ögat". Index 0 is selected while _loading is
        // still true, so its handler returns before touching the view.
        foreach (var ins in Instrument.All)
            InstrumentBox.Items.Add(ins?.Short ?? "Blotta ögat");
        InstrumentBox.SelectedIndex = 0;

        Sky.ViewAz = s.ViewAz;
        Sky.ViewAlt = s.ViewAlt;
        Sky.Fov = s.ViewFov;

        // Choosing an object rebuilds the info panel at once instead of waiting for the throttled
        // rebuild in Recompute.
        Sky.SelectionChanged += _ => { HintText.Visibility = Visibility.Collapsed; BuildInfo(); };
        Sky.ViewChanged += () => HintText.Visibility = Visibility.Collapsed;

        SkyScreens.Changed += UpdateWallpaperButton;
        // Gives fullscreen and wallpaper views the app's clock. In live mode they get real time at
        // rate 1; otherwise they get the simulated time, at _speed while playing and 1.0 while
        // paused.
        SkyScreens.AppClock = () => (_live ? DateTime.UtcNow : _simUtc, !_live && _playing ? _speed : 1.0);

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F11) { ShowFullscreenHere(); e.Handled = true; }
        };

        // Creates the first frame and bodies so _frame and _bodies are never unset when a handler
        // or Recompute reads them.
        _frame = new SkyFrame(_simUtc, _city.Lat, _city.Lon);
        _bodies = SolarSystem.Compute(_frame.T);
        _timer.Tick += (_, _) => Tick();

        // _lastTick is reset here so the first tick's dt does not include the time between
        // construction and loading.
        Loaded += (_, _) =>
        {
            _lastTick = DateTime.UtcNow;
            _timer.Start();
            Recompute(true);
            SatelliteService.Instance.EnsureLoadedAsync(false);   // hämtas i bakgrunden
            SmallBodyService.Instance.EnsureLoadedAsync(false);
        };

        // Service Updated events queue a forced recompute through the dispatcher instead of
        // recomputing inside the event itself.
        void RecomputeLater() => Dispatcher.BeginInvoke(() => Recompute(true));
        SatelliteService.Instance.Updated += RecomputeLater;     // nya banelement → nya positioner
        SmallBodyService.Instance.Updated += RecomputeLater;
        // Leaving the visual tree stops the timer and persists the view through SaveState.
        Unloaded += (_, _) => { _timer.Stop(); SaveState(); };
        // From here on, CityBox and InstrumentBox changes take effect. The forced recompute fills
        // the header and panels before Loaded runs, and Loaded recomputes once more.
        _loading = false;
        Recompute(true);
    }

    /// <summary>
    /// Hoppa till en tidpunkt och gärna ett himmelsobjekt.
    /// </summary>
    public void GoTo(DateTime utc, SkySelection? target)
    {
        // Leaves live mode and pauses so the chosen instant stays put. The recompute runs before
        // centering so the target is located in the new frame.
        _live = false;
        SetPlaying(false);
        _simUtc = utc;
        Recompute(true);
        if (target is not null) SelectAndCenter(target);
    }

    public void SaveState()
    {
        // Saves only the view direction, field of view and city. Display options are already saved
        // by their own handlers as they change.
        var s = AppSettings.Current;
        s.ViewAz = Sky.ViewAz;
        s.ViewAlt = Sky.ViewAlt;
        s.ViewFov = Sky.Fov;
        s.City = _city.Name;
        s.Save();
    }

    // ---------------------------------------------------------------- tid

    private void Tick()
    {
        // dt is measured between ticks instead of assumed to be 33 ms, so the playback rate holds
        // even when ticks arrive late.
        var real = DateTime.UtcNow;
        var dt = real - _lastTick;
        _lastTick = real;

        // In live mode it recomputes at most once per real second and jumps straight to the real
        // clock. When paused outside live mode nothing moves, so the final else skips the
        // recompute.
        if (_live) { if ((real - _lastRecompute).TotalSeconds < 1) return; _simUtc = real; }
        else if (_playing)
        {
            // At 3600 s/s, a 33 ms tick advances 118.8 simulated seconds. AddSeconds throws past
            // the range of DateTime, and playback then simply stops with the time unchanged.
            try { _simUtc = _simUtc.AddSeconds(dt.TotalSeconds * _speed); }
            catch (ArgumentOutOfRangeException) { SetPlaying(false); }
            // Playback is clamped to the years 1600–2400, the same range DateInput_KeyDown
            // accepts. Running past 2400 stops at 2400-12-31 23:59:59 UTC.
            if (_simUtc.Year < 1600 || _simUtc.Year > 2400)
            {
                _simUtc = _simUtc.Year < 1600
                    ? new DateTime(1600, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                    : new DateTime(2400, 12, 31, 23, 59, 59, DateTimeKind.Utc);
                SetPlaying(false);
            }
        }
        else return;

        // Passing false updates the sky and header on every tick but leaves the side panels to the
        // dueForInfo check.
        Recompute(false);
    }

    private void Recompute(bool force)
    {
        // Errors are logged and swallowed, so a failed computation never leaves a timer tick or
        // event handler as an exception.
        try
        {
            _lastRecompute = DateTime.UtcNow;
            _frame = new SkyFrame(_simUtc, _city.Lat, _city.Lon);
            _bodies = SolarSystem.Compute(_frame.T);

            // Follow mode aims only when the selection has a horizon position, and it uses the
            // refracted position just as SelectAndCenter does.
            if (_follow && Sky.Selected is { } follow && Topocentric.HorizonOf(follow, _frame, _bodies) is { } hp)
                Sky.LookAt(SkyFrame.Refract(hp));

            // Sky.Satellites is refilled only here, so toggling ShowSatellites takes effect from
            // the next recompute.
            Sky.Satellites = AppSettings.Current.ShowSatellites ? ComputeSatellites() : [];
            Sky.Update(_frame, _bodies);
            UpdateHeader();
            // Both conditions must hold. Playing at 3600 s/s, one real second covers 3600
            // simulated seconds, so the panels rebuild about once a second. In live mode, or when
            // playing at rate 1, 30 simulated seconds take 30 real seconds, so they rebuild every
            // 30 seconds.
            var dueForInfo = (DateTime.UtcNow - _infoBuiltReal).TotalSeconds >= 1.0 && Math.Abs((_simUtc - _infoBuiltSim).TotalSeconds) >= 30;
            if (force || dueForInfo) { BuildInfo(); BuildBodyList(); BuildStatus(); }
        }
        catch (Exception ex) { Infrastructure.Log.Error("Himlen kunde inte beräknas", ex); }
    }

    private List<SatLook> ComputeSatellites()
    {
        // Returns an empty list until the service has satellites. The sun direction is computed
        // once per call and shared by every satellite.
        var list = new List<SatLook>();
        var all = SatelliteService.Instance.All;
        if (all.Count == 0) return list;
        var sun = SatelliteService.SunDir(_frame);
        foreach (var sat in all)
        {
            var look = SatelliteService.Look(sat, _simUtc, _city.Lat, _city.Lon, sun);
            // Keeps satellites down to 5° below the horizon and drops any satellite whose position
            // could not be computed.
            if (look is not null && look.AltDeg > -5) list.Add(look);
        }
        return list;
    }

    private void UpdateHeader()
    {
        var dt = _frame.Local;
        var d = dt.ToString("dddd d MMMM yyyy  HH:mm:ss", Sv);
        // Swedish day names are lower case, so the first character is upper-cased before display.
        DateText.Text = char.ToUpper(d[0], Sv) + d[1..];
        LiveBadge.Visibility = _live ? Visibility.Visible : Visibility.Collapsed;

        var bits = new List<string> { _city.Name, Twilight(Sky.SunAltitude) };
        // While playing, the header repeats the label of the chosen speed.
        if (_playing) bits.Add($"Tiden går: {((ComboBoxItem)SpeedBox.SelectedItem).Content}");
        // Warns for years outside 1800–2050, even though DateInput and playback accept 1600–2400.
        if (dt.Year is < 1800 or > 2050) bits.Add("⚠ planetlägena är osäkra utanför åren 1800–2050");
        SubText.Text = string.Join("  ·  ", bits);

        // The box is not overwritten while the user is typing in it.
        if (!DateInput.IsKeyboardFocusWithin)
            DateInput.Text = dt.ToString("yyyy-MM-dd HH:mm", Sv);
    }

    /// <summary>
    /// The bands are tested from the top down. For example, -7° fails &gt;= -6 and matches &gt;=
    /// -12, giving "Nautisk skymning"; exactly -18° still counts as astronomical twilight.
    /// </summary>
    private static string Twilight(double sunAlt) => sunAlt switch
    {
        >= 0 => "Dag",
        >= -6 => "Borgerlig skymning",
        >= -12 => "Nautisk skymning",
        >= -18 => "Astronomisk skymning",
        _ => "Natt",
    };

    private void Step_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag holds a signed number of minutes, and a tag that does not parse makes the
        // click do nothing.
        if (sender is not Button b || b.Tag is not string tag
            || !int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes)) return;
        // Stepping from live mode starts at the current real time. A step past the DateTime range
        // leaves the time unchanged but still recomputes.
        if (_live) _simUtc = DateTime.UtcNow;
        _live = false;
        try { _simUtc = _simUtc.AddMinutes(minutes); } catch (ArgumentOutOfRangeException) { }
        Recompute(true);
    }

    private void Now_Click(object sender, RoutedEventArgs e)
    {
        // Returns to the real clock and stops playback. Tick then keeps _simUtc on real time once
        // per second.
        _live = true; SetPlaying(false);
        _simUtc = DateTime.UtcNow;
        Recompute(true);
    }

    private bool _playing;
    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Starting playback from live mode begins at the current real time; otherwise the click
        // toggles between playing and paused.
        if (_live) { _simUtc = DateTime.UtcNow; _live = false; }
        SetPlaying(!_playing);
        Recompute(true);
    }

    private void SetPlaying(bool on)
    {
        _playing = on;
        PlayIcon.Text = on ? "\uE769" : "\uE768";
        PlayText.Text = on ? "Paus" : "Spela";
        // Resetting _lastTick keeps the next Tick from counting the paused stretch. Without it,
        // resuming would jump by the pause length times _speed.
        _lastTick = DateTime.UtcNow;
    }

    private void SpeedBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only items that carry a double Tag change the rate.
        if (SpeedBox.SelectedItem is ComboBoxItem { Tag: double v }) _speed = v;
    }

    private void DateInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Only Enter acts. The text is read as local wall-clock time in one of these sv-SE
        // formats, and only years 1600–2400 are accepted.
        var formats = new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-dd HH" };
        if (DateTime.TryParseExact(DateInput.Text.Trim(), formats, Sv, DateTimeStyles.None, out var local)
            && local.Year is >= 1600 and <= 2400)
        {
            try
            {
                // ConvertTimeToUtc throws ArgumentException for a local time that does not exist.
                // The retry then reads it one hour later; in a zone that skips 02:00–03:00, for
                // example, 02:30 becomes 03:30.
                _simUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.Local);
            }
            catch (ArgumentException)
            {
                _simUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local.AddHours(1), DateTimeKind.Unspecified), TimeZoneInfo.Local);
            }
            _live = false; SetPlaying(false);
            // Clearing focus lets UpdateHeader write the normalised text back into the box.
            Keyboard.ClearFocus();
            Recompute(true);
        }
        else MessageBox.Show("Skriv datum och tid som 2026-12-24 20:00 (åren 1600–2400).", AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Information);
        // Enter is marked handled whether or not the text parsed.
        e.Handled = true;
    }

    private void CityBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _city is set even while loading so the initial selection and the computed place agree.
        // Saving and recomputing happen only after loading.
        if (CityBox.SelectedItem is not City c) return;
        _city = c;
        if (_loading) return;
        var s = AppSettings.Current; s.City = c.Name; s.Save();
        Recompute(true);
    }

    // ---------------------------------------------------------------- visning

    private void Chip_Click(object sender, RoutedEventArgs e)
    {
        // All chips share this handler, which copies every chip's current state into the settings
        // before saving. Because of that, the click order never matters.
        var s = AppSettings.Current;
        s.ShowConstellationLines = ChipLines.IsChecked == true;
        s.ShowMilkyWay = ChipMilkyWay.IsChecked == true;
        s.ShowSmallBodies = ChipSmall.IsChecked == true;
        s.ShowConstellationNames = ChipConNames.IsChecked == true;
        s.ShowStarNames = ChipStarNames.IsChecked == true;
        s.ShowEcliptic = ChipEcliptic.IsChecked == true;
        s.ShowDeepSky = ChipDso.IsChecked == true;
        s.ShowSatellites = ChipSat.IsChecked == true;
        s.ShowAltAzGrid = ChipAltAz.IsChecked == true;
        s.ShowEquatorialGrid = ChipEq.IsChecked == true;
        s.ShowBelowHorizon = ChipBelow.IsChecked == true;
        s.RealisticSky = ChipRealistic.IsChecked == true;
        s.NightMode = ChipNight.IsChecked == true;
        s.Save();
        Sky.RefreshStyle();
    }

    private void InstrumentBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Math.Max guards against a SelectedIndex of -1 when nothing is selected.
        var inst = Instrument.All[Math.Max(0, InstrumentBox.SelectedIndex)];
        // The field of view is stored only when going from naked eye to an instrument. Switching
        // between instruments therefore keeps the original naked-eye value for later.
        if (inst is not null && Sky.Eyepiece is null) _fovBeforeInstrument = Sky.Fov;
        Sky.Eyepiece = inst;
        // A null instrument restores the stored field of view; otherwise the field is set from the
        // instrument's eyepiece.
        Sky.Fov = inst is null ? _fovBeforeInstrument : Sky.EyepieceFov(inst);
        HintText.Visibility = Visibility.Collapsed;
        BuildInstrumentCard(inst);
    }

    private void BuildInstrumentCard(Instrument? inst)
    {
        // The card is hidden for the naked eye and rebuilt from the instrument's own figures
        // otherwise.
        InstrumentCard.Visibility = inst is null ? Visibility.Collapsed : Visibility.Visible;
        if (inst is null) return;

        // The field of view is also given in full-moon widths of 0.52°; for example, 1.3° becomes
        // 2.5 full moons. FocalMm > 0 chooses the telescope description over the binocular one.
        var info = new ObjectInfo
        {
            Title = inst.Name,
            Subtitle = "Så här ser himlen ut genom instrumentet",
            Accent = Color.FromRgb(200, 210, 235),
            Rows =
            {
                ("Öppning", $"{inst.ApertureMm} mm"),
                ("Förstoring", $"{inst.Magnification}×"),
                ("Synfält", $"{inst.FovDeg.ToString("0.0#", Sv)}° ({(inst.FovDeg / 0.52).ToString("0.#", Sv)} fullmånar)"),
                ("Ljusinsamling", $"{inst.LightGain.ToString("N0", Sv)} gånger ögat"),
                ("Svagaste stjärnor", $"magnitud ≈ {inst.LimitMag.ToString("0.0", Sv)} (programmets katalog går till 8)"),
                ("Upplösning", $"≈ {inst.DawesArcsec.ToString("0.0", Sv)}″ (ögat ≈ 60″)"),
            },
            Description = inst.FocalMm > 0
                ? "Pröva Orionnebulosan (M42), Andromedagalaxen (M31), Plejaderna (M45) eller Jupiter. "
                + "Nebulosor och galaxer ser ut som gråa dimfläckar – ögat ser inte färger i mörker; "
                + "färgerna på foton kommer från lång exponering."
                : "En kikare är perfekt för stora objekt: Plejaderna, Andromedagalaxen, Vintergatans stjärnfält och månens kratrar. "
                + "Förstoringen är liten, så synfältet är stort och bilden ljusstark.",
        };
        // The worked magnification figures appear only when FocalMm is positive.
        info.Deep.Add(("Förstoring och synfält",
            "Ett teleskops förstoring är objektivets brännvidd delat med okularets:\n\n" +
            "    förstoring = f_objektiv / f_okular" +
            (inst.FocalMm > 0 ? $" = {inst.FocalMm} / {inst.EyepieceMm} = {inst.Magnification}×" : "") + "\n\n" +
            "Synfältet blir ungefär okularets skenbara synfält delat med förstoringen. Mer förstoring ger alltså " +
            "mindre synfält – och mörkare bild."));
        // For a 70 mm aperture this shows (70/7)² = 100, and 5·log₁₀(10) = 5 magnitudes fainter
        // than the naked eye.
        info.Deep.Add(("Öppningen är viktigast",
            "Hur mycket ljus som samlas beror på öppningens area. Jämfört med ögats pupill (≈ 7 mm i mörker):\n\n" +
            $"    (D / 7 mm)² = ({inst.ApertureMm} / 7)² ≈ {inst.LightGain.ToString("N0", Sv)}\n\n" +
            $"Varje faktor 2,512 i ljus ger en magnitud till: 5 · log₁₀({inst.ApertureMm}/7) ≈ {(5 * Math.Log10(inst.ApertureMm / 7.0)).ToString("0.0", Sv)} magnituder svagare än blotta ögat.\n\n" +
            "Öppningen bestämmer också den finaste detalj som kan ses (ljusets böjning, diffraktion). Dawes gräns:\n\n" +
            "    θ ≈ 116″ / D(mm) = " + inst.DawesArcsec.ToString("0.00", Sv) +
            "″\n\nUtgångspupillen är " + inst.ExitPupilMm.ToString("0.0", Sv) + " mm – ljusknippet som går in i ögat. " +
            "Är den större än din pupill går ljus förlorat."));

        // The card is rendered with a no-op callback and no further context.
        InfoRenderer.Render(InstrumentHost, info, false, _ => { }, null);
    }

    private void Fullscreen_Click(object sender, RoutedEventArgs e)
    {
        // Är det flera skärmar kan varje skärm få sin egen vy.
        if (DesktopScreens.All().Count > 1) OpenScreensDialog(false);
        else ShowFullscreenHere();
    }
    private void Wallpaper_Click(object sender, RoutedEventArgs e) => OpenScreensDialog(true);

    /// <summary>
    /// Finds the screen holding this window, or passes IntPtr.Zero when there is no window. It also
    /// passes the current direction and field of view so fullscreen opens where the user was
    /// looking.
    /// </summary>
    private void ShowFullscreenHere()
    {
        var owner = Window.GetWindow(this);
        var here = DesktopScreens.ScreenOf(owner is null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(owner).Handle);
        SkyScreens.ShowFullscreen([here], ScreenView.SameAsApp, Sky.ViewAz, Sky.ViewAlt, Sky.Fov);
    }

    private void OpenScreensDialog(bool wallpaper)
    {
        // The modal dialog starts from the current view, and the flag tells it whether this is for
        // the wallpaper or for fullscreen.
        var dlg = new SkyScreensDialog(Sky.ViewAz, Sky.ViewAlt, Sky.Fov, wallpaper)
        { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
    }

    /// <summary>
    /// Runs on SkyScreens.Changed, so the label follows the wallpaper state however that state was
    /// changed.
    /// </summary>
    private void UpdateWallpaperButton() =>
        WallpaperButtonText.Text = SkyScreens.WallpaperActive ? "Bakgrunden är på" : "Skrivbordsbakgrund";

    // ---------------------------------------------------------------- guidade turer

    private Tour? _tour;
    /// <summary>
    /// Zero-based index into _tour.Steps; it is shown to the user as one-based.
    /// </summary>
    private int _tourStep;

    /// <summary>
    /// Starting a tour always begins at its first step, even if another tour was in progress.
    /// </summary>
    public void StartTour(Tour tour) { _tour = tour; _tourStep = 0; TourPanel.Visibility = Visibility.Visible; ApplyTourStep(); }

    private void ApplyTourStep()
    {
        if (_tour is null) return;
        // A step with a Time goes through GoTo, which pauses playback. A step without a target
        // clears the selection.
        var step = _tour.Steps[_tourStep];
        var target = step.Target?.Invoke();

        if (step.Time is { } when) GoTo(when(), target);
        else if (target is not null) SelectAndCenter(target);
        if (target is null) Sky.Selected = null;

        // NaN means the tour step keeps the current value. These values are applied after
        // centering, so a step's own view overrides the camera move from SelectAndCenter.
        if (!double.IsNaN(step.Az)) Sky.ViewAz = step.Az;
        if (!double.IsNaN(step.Alt)) Sky.ViewAlt = step.Alt;
        if (!double.IsNaN(step.Fov)) Sky.Fov = step.Fov;
        HintText.Visibility = Visibility.Collapsed;

        // Step index 2 in a tour of 5 steps shows "STEG 3 AV 5".
        TourStepText.Text = $"{_tour.Title.ToUpperInvariant()} · STEG {_tourStep + 1} AV {_tour.Steps.Count}";
        TourTitle.Text = step.Title;
        TourText.Text = step.Text;
        TourPrev.IsEnabled = _tourStep > 0;
        TourNext.Content = _tourStep < _tour.Steps.Count - 1 ? "Nästa →" : "Klar";
        // The fly button appears only when the step offers it and a journey can be built. The null
        // info here only tests whether a trip is possible.
        TourFly.Visibility = step.OfferFly && target is not null
            && Journey.Create(target, _bodies, null) is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TourPrev_Click(object sender, RoutedEventArgs e) { if (_tourStep > 0) { _tourStep--; ApplyTourStep(); } }
    private void TourNext_Click(object sender, RoutedEventArgs e)
    {
        if (_tour is null) return;
        // Next on the last step ends the tour instead of moving on.
        if (_tourStep < _tour.Steps.Count - 1) { _tourStep++; ApplyTourStep(); return; }
        TourEnd_Click(sender, e);
    }

    private void TourFly_Click(object sender, RoutedEventArgs e)
    {
        // Calls the step's target factory again so the trip is built for the current frame, this
        // time with full object info.
        var target = _tour?.Steps[_tourStep].Target?.Invoke();
        if (target is null) return;
        var trip = Journey.Create(target, _bodies, BuildInfoFor(target));
        if (trip is not null) FlyWindow.Open(trip, _bodies, Window.GetWindow(this));
    }

    /// <summary>Samma fakta som i informationsrutan, för stjärnor, deep sky-objekt och solsystemets kroppar.</summary>
    private ObjectInfo? BuildInfoFor(SkySelection sel)
    {
        try
        {
            // Only stars, deep-sky objects and solar-system bodies get info. Every other kind, and
            // any exception, including First finding no matching body, yields null.
            return sel.Star is { } star ? ObjectInfoBuilder.ForStar(star, _frame, _city)
                 : sel.Dso is { } dso ? ObjectInfoBuilder.ForDso(dso, _frame, _city)
                 : sel.Body is { } body ? ObjectInfoBuilder.ForBody(_bodies.First(x => x.Info == body), _frame, _city, _bodies)
                 : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Ending a tour keeps the current view, time and selection.
    /// </summary>
    private void TourEnd_Click(object sender, RoutedEventArgs e) { _tour = null; TourPanel.Visibility = Visibility.Collapsed; }

    private void MagSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // MagText can still be null if the slider raises ValueChanged before every named element
        // exists.
        if (MagText is null) return;
        AppSettings.Current.StarMagLimit = e.NewValue;
        MagText.Text = e.NewValue.ToString("0.0", CultureInfo.GetCultureInfo("sv-SE"));
        Sky?.InvalidateVisual();
        AppSettings.Current.Save();
    }
    private void MwSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Every slider step saves the settings and redraws the sky, with no recompute.
        AppSettings.Current.MilkyWayStrength = e.NewValue;
        Sky?.InvalidateVisual();
        AppSettings.Current.Save();
    }

    private void Look_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string dir }) return;
        switch (dir)
        {
            // The zenith view only ever widens the field of view to at least 120°. Other tags are
            // parsed as an azimuth in degrees and set the altitude to 25°.
            case "zenith": Sky.ViewAlt = 89.5; Sky.Fov = Math.Max(Sky.Fov, 120); break;   // rakt upp
            case "all": Sky.ViewAlt = 35; Sky.Fov = 170; break;                            // vid fisksyn
            default: Sky.ViewAz = double.Parse(dir, CultureInfo.InvariantCulture); Sky.ViewAlt = 25; break;
        }
        HintText.Visibility = Visibility.Collapsed;
    }

    // ---------------------------------------------------------------- sök

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter runs the same search as the button and is marked handled.
        Search();
        e.Handled = true;
    }
    private void Search_Click(object sender, RoutedEventArgs e) => Search();

    /// <summary>
    /// Maps Swedish and English names, ignoring case, to the Ids in SolarSystem.All, so "Månen" and
    /// "moon" both find the same body.
    /// </summary>
    private static readonly Dictionary<string, string> BodyAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sol"] = "sun", ["solen"] = "sun", ["sun"] = "sun",
        ["måne"] = "moon", ["månen"] = "moon", ["moon"] = "moon",
        ["merkurius"] = "mercury", ["mercury"] = "mercury", ["venus"] = "venus", ["mars"] = "mars",
        ["jupiter"] = "jupiter", ["saturnus"] = "saturn", ["saturn"] = "saturn", ["uranus"] = "uranus",
        ["neptunus"] = "neptune", ["neptune"] = "neptune",
    };

    private void Search()
    {
        // An empty or blank query does nothing.
        var q = SearchBox.Text.Trim();
        if (q.Length == 0) return;

        SkySelection? sel = null;
        // Rymdstationerna finns först när banelementen har hämtats.
        if (q.Equals("ISS", StringComparison.OrdinalIgnoreCase)
            || q.StartsWith("rymdstation", StringComparison.OrdinalIgnoreCase))
            sel = SatelliteService.Instance.Iss is { } iss ? new SkySelection(null, null, null, null, iss, null) : null;
        // The ISS and Tiangong queries give no selection until the orbital elements have loaded,
        // and the search then falls through to the later steps.
        if (q.Equals("Tiangong", StringComparison.OrdinalIgnoreCase))
            sel = SatelliteService.Instance.Tiangong is { } tg ? new SkySelection(null, null, null, null, tg, null) : null;
        // Assumes every alias target exists in SolarSystem.All; First would throw otherwise.
        if (sel is null && BodyAliases.TryGetValue(q, out var id))
            sel = new SkySelection(null, SolarSystem.All.First(b => b.Id == id), null, null, null, null);
        // Exact matches are tried before prefix matches. The order is: star proper name,
        // constellation, deep-sky object, Bayer name or "HIP n", then proper-name prefix, and
        // constellation prefix last.
        var stars = StarCatalog.Instance.Stars;
        if (sel is null)
        { var s = stars.FirstOrDefault(s => s.Proper.Equals(q, StringComparison.OrdinalIgnoreCase)); sel = s is not null ? new SkySelection(s, null, null, null, null, null) : null; }
        if (sel is null)
        { var c = Constellations.All.FirstOrDefault(c => c.Swedish.Equals(q, StringComparison.OrdinalIgnoreCase) || c.Latin.Equals(q, StringComparison.OrdinalIgnoreCase) || c.Abbr.Equals(q, StringComparison.OrdinalIgnoreCase)); sel = c is not null ? new SkySelection(null, null, c, null, null, null) : null; }
        if (sel is null)
        { var o = DeepSky.Find(q); sel = o is not null ? new SkySelection(null, null, null, o, null, null) : null; }
        // Hipparcos numbers match only in the exact form "HIP 123", and only stars with a positive
        // number can match.
        if (sel is null)
        { var s = stars.FirstOrDefault(s => s.BayerName.Equals(q, StringComparison.OrdinalIgnoreCase) || (s.Hip > 0 && q.Equals($"HIP {s.Hip}", StringComparison.OrdinalIgnoreCase))); sel = s is not null ? new SkySelection(s, null, null, null, null, null) : null; }
        if (sel is null)
        { var s = stars.FirstOrDefault(s => s.Proper.StartsWith(q, StringComparison.OrdinalIgnoreCase)); sel = s is not null ? new SkySelection(s, null, null, null, null, null) : null; }
        if (sel is null)
        { var c = Constellations.All.FirstOrDefault(c => c.Swedish.StartsWith(q, StringComparison.OrdinalIgnoreCase) || c.Latin.StartsWith(q, StringComparison.OrdinalIgnoreCase)); sel = c is not null ? new SkySelection(null, null, c, null, null, null) : null; }

        // Only when every step fails does the user get a message, with example names to try.
        if (sel is null)
        {
            MessageBox.Show($"Hittade inget som heter \"{q}\".\n\nPröva till exempel Vega, Sirius, Mars, Månen, Orion, M42 eller Andromedagalaxen.", AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SelectAndCenter(sel);
    }

    private void SelectAndCenter(SkySelection sel)
    {
        Sky.Selected = sel;
        // Without a horizon position the object is still selected but the camera stays put.
        if (Topocentric.HorizonOf(sel, _frame, _bodies) is { } p)
        {
            Sky.LookAt(SkyFrame.Refract(p));                      // vänd kameran hit – också under horisonten
            // With no eyepiece, stars, deep-sky objects and other non-body selections only ever
            // narrow the view. A 30′ deep-sky object gives 30/60·8 = 4, raised to the 8° minimum,
            // while a 120′ object gives 16°. Anything without a size gives 70°.
            if (Sky.Eyepiece is null && sel.Body is null && sel.Constellation is null)
                Sky.Fov = Math.Min(Sky.Fov, sel.Dso is { SizeArcmin: > 0 } d ? Math.Max(8, d.SizeArcmin / 60 * 8) : 70);
        }
    }

    // ---------------------------------------------------------------- informationsrutan till höger

    private void BuildInfo()
    {
        // Records the build time on both clocks for the dueForInfo check in Recompute.
        _infoBuiltReal = DateTime.UtcNow; _infoBuiltSim = _simUtc;
        InfoHost.Children.Clear();

        // With nothing selected, the panel shows instructions instead of facts.
        if (Sky.Selected is not { } sel)
        {
            InfoHost.Children.Add(new TextBlock { Text = "Välj ett objekt", Style = (Style)FindResource("H2"), FontSize = 17 });
            InfoHost.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Muted"), Margin = new Thickness(0, 8, 0, 0), FontSize = 13,
                Text = "Klicka på en stjärna, planet eller stjärnbild på himlen – eller sök efter den ovanför. "
                     + "Här visas var den står, när den går upp och ned och vad den är för något.\n\n"
                     + "Under Fördjupning finns fysiken bakom, med formler och uträkningar för just det objektet."
            });
            return;
        }

        ObjectInfo o;
        try
        {
            // The kinds are tested in this order, and a selection of an unrecognised kind falls
            // back to its name only. A satellite whose position cannot be computed gets a short
            // explanation instead of an error.
            o = sel.Star is { } star ? ObjectInfoBuilder.ForStar(star, _frame, _city)
              : sel.Body is { } body ? ObjectInfoBuilder.ForBody(_bodies.First(x => x.Info == body), _frame, _city, _bodies)
              : sel.Dso is { } dso ? ObjectInfoBuilder.ForDso(dso, _frame, _city)
              : sel.Small is { } small ? ObjectInfoBuilder.ForSmallBody(small, _frame, _city)
              : sel.Sat is { } sat ? (SatelliteService.Look(sat, _simUtc, _city.Lat, _city.Lon) is { } look
                    ? ObjectInfoBuilder.ForSatellite(look, _city)
                    : new ObjectInfo { Title = sat.Tle.Name, Description = "Läget kan inte räknas ut – banelementen är för gamla." })
              : sel.Constellation is { } con ? ObjectInfoBuilder.ForConstellation(con, _frame, _city)
              : new ObjectInfo { Title = sel.Name };
        }
        catch (Exception ex)
        {
            // A failing builder is logged, and the panel then shows just the name and a notice.
            Infrastructure.Log.Error("Informationen kunde inte tas fram", ex);
            InfoHost.Children.Add(new TextBlock { Text = sel.Name, Style = (Style)FindResource("H2") });
            InfoHost.Children.Add(new TextBlock { Text = "Informationen kunde inte tas fram.", Style = (Style)FindResource("Muted") });
            return;
        }

        var title = new DockPanel();
        title.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = 14, Height = 14, Margin = new Thickness(0, 4, 10, 0), VerticalAlignment = VerticalAlignment.Top,
            Fill = new SolidColorBrush(o.Accent),
        });
        // The coloured dot uses the object's Accent colour.
        title.Children.Add(new TextBlock { Text = o.Title, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        InfoHost.Children.Add(title);
        if (o.Subtitle.Length > 0)
            InfoHost.Children.Add(new TextBlock { Text = o.Subtitle, Style = (Style)FindResource("Muted"), Margin = new Thickness(24, 2, 0, 0) });

        // Åtgärder
        var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 4) };
        var center = new Button { Content = "Centrera", Style = (Style)FindResource("ToolButton"), Margin = new Thickness(0, 0, 6, 6) };
        // The buttons capture sel, so they act on the object the panel was built for even after
        // the selection changes.
        center.Click += (_, _) => SelectAndCenter(sel);
        row.Children.Add(center);
        var follow = new ToggleButton { Content = "Följ när tiden går", Style = (Style)FindResource("ChipToggle"), IsChecked = _follow, Margin = new Thickness(0, 0, 6, 6) };
        // Switching follow on centres immediately, and Recompute keeps re-aiming from then on.
        follow.Click += (_, _) => { _follow = follow.IsChecked == true; if (_follow) SelectAndCenter(sel); };
        row.Children.Add(follow);
        // The fly button appears only when Journey can build a trip for this selection.
        if (Journey.Create(sel, _bodies, o) is { } trip)
        {
            var fly = new Button { Content = "Flyg dit", Style = (Style)FindResource("PrimaryButton"), Margin = new Thickness(0, 0, 6, 6), ToolTip = "Res till objektet – och se hur lång tid det skulle ta på riktigt" };
            fly.Click += (_, _) => FlyWindow.Open(trip, _bodies, Window.GetWindow(this));
            row.Children.Add(fly);
        }
        var clear = new Button { Content = "Avmarkera", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(0, 0, 0, 6) };
        // Clearing the selection also turns follow off.
        clear.Click += (_, _) => { _follow = false; Sky.Selected = null; };
        row.Children.Add(clear);
        InfoHost.Children.Add(row);

        // Fakta
        InfoHost.Children.Add(Table(o.Rows));
        // The facts heading and table appear only when there are facts.
        if (o.Facts.Count > 0)
        {
            InfoHost.Children.Add(new TextBlock { Text = "FAKTA", Style = (Style)FindResource("Label"), Margin = new Thickness(0, 14, 0, 6) });
            InfoHost.Children.Add(Table(o.Facts));
        }
        if (o.Description.Length > 0)
            InfoHost.Children.Add(new TextBlock
            {
                Text = o.Description, TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 19,
                Foreground = (Brush)FindResource("TextBrush"), Margin = new Thickness(0, 14, 0, 0),
            });

        // Rubriksektioner med förklarande text
        foreach (var (heading, text) in o.Sections)
        {
            // Sections go through InfoRenderer.AddRichText, while the deep-dive text below uses
            // this class's AddRichText.
            InfoHost.Children.Add(new TextBlock { Text = heading, Style = (Style)FindResource("Label"), Margin = new Thickness(0, 16, 0, 6) });
            var host = new StackPanel();
            InfoRenderer.AddRichText(host, text);
            InfoHost.Children.Add(host);
        }

        // Djupdykningen
        if (o.Deep.Count > 0)
        {
            var deep = new StackPanel { Margin = new Thickness(2, 4, 2, 0) };
            foreach (var (heading, text) in o.Deep)
            {
                deep.Children.Add(new TextBlock { Text = heading, Style = (Style)FindResource("H2"), Margin = new Thickness(0, 12, 0, 6) });
                AddRichText(deep, text);
            }
            var exp = new Expander
            {
                Header = new TextBlock { Text = "Fördjupning – fysiken bakom", FontWeight = FontWeights.SemiBold, FontSize = 13.5 },
                Content = deep, IsExpanded = _deepExpanded, Margin = new Thickness(0, 16, 0, 0),
            };
            // The expander state is written back to _deepExpanded so the next rebuild opens it the
            // same way.
            exp.Expanded += (_, _) => _deepExpanded = true;
            exp.Collapsed += (_, _) => _deepExpanded = false;
            InfoHost.Children.Add(exp);
        }
    }

    /// <summary>Fördjupningen innehåller vanlig text, men rader som börjar med fyra blanksteg blir
    /// matematik och räkningar – de visas i en egen ruta med teckensnitt med fast bredd.</summary>
    private void AddRichText(Panel host, string text)
    {
        var para = new List<string>();
        void Flush()
        {
            // Blank lines inside a paragraph are kept and only leading and trailing ones are
            // removed. Tracing "A\n\n    x = 1\n\nB": "A" and "" flush as "A", then "x = 1" gets a
            // box, then "" and "B" flush as "B".
            var t = string.Join("\n", para).Trim('\n');
            para.Clear();
            if (t.Length == 0) return;
            host.Children.Add(new TextBlock
            {
                Text = t, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, LineHeight = 18.5,
                Foreground = (Brush)FindResource("MutedBrush"), Margin = new Thickness(0, 0, 0, 8),
            });
        }

        foreach (var line in text.Split('\n'))
        {
            // Exactly four leading spaces mark a formula line. Its text is trimmed and shown in
            // its own box, and the pending paragraph is flushed first to keep the order.
            if (line.StartsWith("    "))
            {
                Flush();
                host.Children.Add(new Border
                {
                    Background = (Brush)FindResource("Surface2Brush"), CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 8),
                    Child = new TextBlock
                    {
                        Text = line.Trim(), FontFamily = (FontFamily)FindResource("MonoFont"), FontSize = 13,
                        Foreground = (Brush)FindResource("AccentBrush"), TextWrapping = TextWrapping.Wrap,
                    },
                });
            }
            else para.Add(line);
        }
        // Flushes the text that follows the last formula line.
        Flush();
    }

    private Grid Table(List<(string Key, string Value)> rows)
    {
        // The first column is fixed at 132 px for keys and the second takes the rest for values,
        // with one auto-height row per pair.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < rows.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var k = new TextBlock { Text = rows[i].Key, Style = (Style)FindResource("Muted"), Margin = new Thickness(0, 3, 8, 3) };
            var v = new TextBlock { Text = rows[i].Value, TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 3, 0, 3) };
            Grid.SetRow(k, i); Grid.SetRow(v, i); Grid.SetColumn(v, 1);
            grid.Children.Add(k); grid.Children.Add(v);
        }
        return grid;
    }

    private void BuildBodyList()
    {
        // The list is rebuilt from _bodies on each panel refresh.
        BodyList.Children.Clear();
        foreach (var b in _bodies)
        {
            // Refraction is applied before the altitude test, so a body just below the true
            // horizon can still be listed as above it.
            var (alt, az) = SkyFrame.AltAz(SkyFrame.Refract(Topocentric.Horizon(b, _frame)));
            var above = alt > 0;
            var row = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7, 10, 7), Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
            };
            var hover = (Brush)FindResource("HoverBrush");
            row.MouseEnter += (_, _) => row.Background = hover;
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            // Each row's click handler gets its own captured copy of the body info for its
            // iteration.
            var info = b.Info;
            row.MouseLeftButtonUp += (_, _) => SelectAndCenter(new SkySelection(null, info, null, null, null, null));

            var dock = new DockPanel();
            var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(right, Dock.Right);
            right.Children.Add(new TextBlock
            {
                Text = above ? alt.ToString("0", Sv) + "° " + AstroMath.CompassName(az) : "under horisonten",
                FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = above ? (Brush)FindResource("GoodBrush") : (Brush)FindResource("MutedBrush"),
            });
            dock.Children.Add(right);

            dock.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 10, Height = 10, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
                Fill = new SolidColorBrush(info.Color),
            });
            var name = new StackPanel();
            name.Children.Add(new TextBlock { Text = info.Name, FontSize = 13.5, FontWeight = FontWeights.SemiBold });
            // The Sun shows its distance, the Moon its phase name and illuminated percentage, and
            // every other body its magnitude and distance.
            var extra = b.Info.Kind switch
            {
                BodyKind.Sun => b.DistanceAu.ToString("0.000", Sv) + " AU bort",
                BodyKind.Moon => SolarSystem.MoonPhaseName(SolarSystem.MoonPhaseAngle(_frame.T)) + " · " + (b.Illuminated * 100).ToString("0", Sv) + " % belyst",
                _ => $"mag {b.Magnitude.ToString("0.0", Sv)} · {b.DistanceAu.ToString("0.00", Sv)} AU bort",
            };
            name.Children.Add(new TextBlock { Text = extra, Style = (Style)FindResource("Muted"), FontSize = 11.5 });
            dock.Children.Add(name);
            row.Child = dock;
            BodyList.Children.Add(row);
        }
    }

    private DateTime _statusDate = DateTime.MinValue;
    private string _statusCity = "";
    private RiseSetResult? _sunRs;

    private void BuildStatus()
    {
        StatusHost.Children.Clear();
        var dtLocal = _frame.Local;
        // Sunrise and sunset are computed again only when the local date or city changes, or when
        // nothing has been cached yet.
        if (_sunRs is null || dtLocal.Date != _statusDate || _statusCity != _city.Name)
        {
            _statusDate = dtLocal.Date; _statusCity = _city.Name;
            // The callback gives the Sun's altitude for any frame RiseSet asks about. -0.833° is
            // the usual altitude for sunrise and sunset, covering refraction and the Sun's radius.
            _sunRs = RiseSet.Compute(dtLocal, _city.Lat, _city.Lon, fr =>
            {
                var sun = SolarSystem.ComputeBody(SolarSystem.Sun, fr.T);
                return SkyFrame.AltAz(fr.ToHorizon(sun.Geo.Normalized())).altDeg;
            }, -0.833);
        }
        var rs = _sunRs;
        // A missing rise or set time is shown as "–".
        var sunText = rs.AlwaysUp ? "Midnattssol – solen går inte ned i dag"
            : rs.NeverUp ? "Polarnatt – solen går inte upp i dag"
            : $"upp {rs.Rise?.ToString("HH:mm", Sv) ?? "–"} · ned {rs.Set?.ToString("HH:mm", Sv) ?? "–"}";

        // The light condition comes from Sky.SunAltitude, while the sidereal time and Julian day
        // come from the current frame.
        var rows = new List<(string, string)>
        {
            ("Ljusläge", Twilight(Sky.SunAltitude) + " (solen " + Sky.SunAltitude.ToString("0", Sv) + "°)"),
            ("Solen i dag", sunText),
            ("Plats", $"{_city.Name}: {Math.Abs(_city.Lat).ToString("0.00", Sv)}° N, {Math.Abs(_city.Lon).ToString("0.00", Sv)}° O"),
            ("Svagaste stjärnor", "magnitud " + Sky.LimitingMagnitude.ToString("0.0", Sv)),
            ("Lokal stjärntid", _frame.LstText),
            ("Juliansk dag", _frame.JdUt.ToString("0.0000", CultureInfo.InvariantCulture)),
        };
        StatusHost.Children.Add(Table(rows));

        var deep = new StackPanel();
        // The Expander is recreated closed on every rebuild.
        AddRichText(deep,
            "Stjärntiden är vilken rektascension som står i söder just nu. Stjärnorna kommer tillbaka till "
          + "samma läge efter ett stjärndygn, 23 h 56 min 4 s – fyra minuter kortare än ett soldygn, eftersom "
          + "jorden också går runt solen. Därför går varje stjärna upp fyra minuter tidigare för varje dag, och "
          + "vinterns stjärnbilder är andra än sommarens.\n\n"
          + "    stjärntid = 280,46° + 360,9856° · (JD − 2 451 545) + longitud\n\n"
          + "Den julianska dagen (JD) är ett löpande dagnummer som astronomer använder för att slippa kalendrar "
          + "och tidszoner. Dag 0 började vid middagstid den 1 januari 4713 f.Kr.\n\n"
          + "Skymningen delas in efter hur långt under horisonten solen står: borgerlig (0–6°), nautisk (6–12°) "
          + "och astronomisk (12–18°). Först när solen är mer än 18° under horisonten är himlen helt mörk. "
          + "I södra Sverige blir det aldrig astronomiskt mörkt runt midsommar.");
        StatusHost.Children.Add(new Expander
        {
            Header = new TextBlock { Text = "Om tid och skymning", FontWeight = FontWeights.SemiBold, FontSize = 13 },
            Content = deep, Margin = new Thickness(0, 12, 0, 0),
        });
    }
}
