/*
 * Animates a solar-system scene from a simulated UTC clock that can follow real time, run at a
 * chosen speed, or jump by fixed steps. A render-priority timer calls Tick; Tick moves the clock
 * and calls Recompute. Recompute updates the scene from T, shows the local date in Swedish, and
 * rebuilds the info panel at most twice a second unless forced. The flags _live and _playing
 * select the mode, and live mode wins when both are set. Leaving live mode copies the current time
 * into _simUtc first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Astronomy.Astro;
using Astronomy.Controls;
using Astronomy.Infrastructure;

namespace Astronomy.Views;

public partial class SolarSystemView : UserControl
{
    /// <summary>
    /// 33 ms gives roughly 30 ticks per second.
    /// </summary>
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
    private static readonly System.Globalization.CultureInfo Sv = new("sv-SE");

    /// <summary>
    /// The simulated moment; every scene position and the info panel derive from it through T.
    /// </summary>
    private DateTime _simUtc = DateTime.UtcNow;
    private bool _live = true;
    private bool _playing;
    /// <summary>
    /// Simulated days per real second, replaced by the Tag of the chosen speed item; negative
    /// values run time backwards.
    /// </summary>
    private double _daysPerSecond = 7;
    private DateTime _lastTick = DateTime.UtcNow;
    /// <summary>
    /// MinValue makes any elapsed-time check against it pass, so the next check always rebuilds;
    /// the selection handler resets it for that reason.
    /// </summary>
    private DateTime _lastInfo = DateTime.MinValue;
    /// <summary>
    /// Passed to InfoRenderer and updated through its callback, so the expanded state survives
    /// every rebuild of the panel.
    /// </summary>
    private bool _deepExpanded;

    public SolarSystemView()
    {
        InitializeComponent();

        // Tidstakten: från ett dygn per sekund till tio år. Negativ = baklänges.
        foreach (var (label, dps) in new[]
        {
            ("1 dygn / sekund", 1d), ("1 vecka / sekund", 7d), ("1 månad / sekund", 30.44),
            ("1 år / sekund", 365.25), ("10 år / sekund", 3652.5), ("Baklänges 1 månad/s", -30.44),
        })
        { SpeedBox.Items.Add(new ComboBoxItem { Content = label, Tag = dps }); }
        // Index 2 is the one-month-per-second entry.
        SpeedBox.SelectedIndex = 2;

        // Snabbhopp – planeterna är kända namn man ofta vill fram till.
        foreach (var b in SolarSystem.Planets.Prepend(SolarSystem.Sun).Append(SolarSystem.Moon))
        {
            var btn = new Button
            {
                Content = b.Name,
                Style = (Style)FindResource("ToolButton"),
                Margin = new Thickness(0, 0, 6, 6),
            };
            var body = b;
            btn.Click += (_, _) => Scene.FocusOn(body);
            Jump.Children.Add(btn);
        }

        Scene.SelectionChanged += _ => { _lastInfo = DateTime.MinValue; BuildInfo(); };
        _timer.Tick += (_, _) => Tick();
        // Resetting _lastTick on load keeps the first dt from counting the time the view was not
        // shown.
        Loaded += (_, _) => { _lastTick = DateTime.UtcNow; _timer.Start(); Recompute(true); };
        Unloaded += (_, _) => _timer.Stop();
        Recompute(true);
    }

    /// <summary>
    /// Builds a SkyFrame for the simulated time with both other arguments zero and takes its T,
    /// which Scene.Update and ObjectInfoBuilder consume.
    /// </summary>
    private double T => new SkyFrame(_simUtc, 0, 0).T;

    private void Tick()
    {
        var now = DateTime.UtcNow;
        // Real seconds since the previous tick; for example 0.033 s at 30.44 days per second
        // advances the clock about one day.
        double dt = (now - _lastTick).TotalSeconds;
        _lastTick = now;

        if (_live)
        {
            // I nuläge följer systemet klockan, men bara var femte sekund:
            // planeterna rör sig knappt på en sekund.
            if ((now - _lastInfo).TotalSeconds < 5) return;
            // The five-second throttle works because Recompute then finds _lastInfo over 0.5 s
            // old, and BuildInfo stamps it with the current time.
            _simUtc = now;
        }
        else if (_playing)
        {
            // AddDays throws beyond the DateTime range; playback then stops and _simUtc keeps its
            // previous value.
            try { _simUtc = _simUtc.AddDays(dt * _daysPerSecond); }
            catch (ArgumentOutOfRangeException) { SetPlaying(false); }
            // Playback halts at these bounds and pins the date to the edge it crossed. For
            // example, running backwards past 1700 stops on 1 January 1700 UTC, and forwards past
            // 2300 on its last second.
            if (_simUtc.Year < 1700 || _simUtc.Year > 2300)
            {
                SetPlaying(false);
                _simUtc = _simUtc.Year < 1700 ? new DateTime(1700, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                                               : new DateTime(2300, 12, 31, 23, 59, 59, DateTimeKind.Utc);
            }
        }
        else return;

        // Reached only in live or playing mode; paused ticks return early.
        Recompute(false);
    }

    private void Recompute(bool force)
    {
        try
        {
            Scene.Update(T);
            var local = TimeZoneInfo.ConvertTimeFromUtc(_simUtc, TimeZoneInfo.Local);
            // While playing, weekday and clock time are dropped from the format.
            var date = local.ToString(_playing ? "d MMMM yyyy" : "dddd d MMMM yyyy  HH:mm", Sv);
            // Swedish day and month names are lowercase, so the first character is capitalised.
            DateText.Text = char.ToUpper(date[0], Sv) + date[1..];
            LiveBadge.Visibility = _live ? Visibility.Visible : Visibility.Collapsed;

            // Without force, the panel is rebuilt at most twice per second during playback.
            if (force || (DateTime.UtcNow - _lastInfo).TotalSeconds >= 0.5)
                BuildInfo();
        }
        catch (Exception ex) { Log.Error("Solsystemet kunde inte beräknas", ex); }
    }

    private void BuildInfo()
    {
        // Stamped before rendering, so throttling still holds if rendering throws.
        _lastInfo = DateTime.UtcNow;
        var b = Scene.Selected;
        if (b == null)
        {
            InfoHost.Children.Clear();
            InfoHost.Children.Add(new TextBlock { Text = "Välj en planet", Style = (Style)FindResource("H2"), FontSize = 17 });
            InfoHost.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Muted"), FontSize = 13, Margin = new Thickness(0, 8, 0, 0),
                Text = "Klicka på en planet (eller välj den ovanför) för att flyga dit och se banan, farten och fysiken bakom.\n\n"
                     + "Tryck Spela och se planeterna gå runt solen – de inre snabbt, de yttre långsamt, precis som Keplers lagar säger.\n\n"
                     + "Pröva Verklig skala: då förstår man varför rymden kallas rymd.",
            });
            return;
        }
        try
        {
            var oi = ObjectInfoBuilder.ForOrbitView(b, T, Scene.PositionOf(b), Scene.PositionOf(SolarSystem.Earth));
            InfoRenderer.Render(InfoHost, oi, _deepExpanded, v => _deepExpanded = v, null);
        }
        catch (Exception ex) { Log.Error("Planetinformationen kunde inte tas fram", ex); }
    }

    // --- knappar ---

    private void Step_Click(object sender, RoutedEventArgs e)
    {
        // The Tag is parsed with the invariant culture; for example a Tag of "-365.25" steps back
        // one year.
        if (sender is Button { Tag: string s } && double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double days))
        {
            if (_live) _simUtc = DateTime.UtcNow;   // tidshopp utgår från nuläget
            _live = false;
            // An out-of-range jump is ignored, leaving the date unchanged but the view out of live
            // mode.
            try { _simUtc = _simUtc.AddDays(days); } catch (ArgumentOutOfRangeException) { }
            Recompute(true);
        }
    }

    private void Now_Click(object sender, RoutedEventArgs e)
    {
        _live = true;
        // SetPlaying also refreshes _lastTick and the play button.
        SetPlaying(false);
        _simUtc = DateTime.UtcNow;
        Recompute(true);
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Starting from live mode freezes the clock at the current time before toggling playback.
        if (_live) { _simUtc = DateTime.UtcNow; _live = false; }
        SetPlaying(!_playing);
        Recompute(true);
    }

    private void SetPlaying(bool on)
    {
        _playing = on;
        PlayIcon.Text = on ? "\uE769" : "\uE768";
        PlayText.Text = on ? "Paus" : "Spela";
        // The next tick measures dt from this moment.
        _lastTick = DateTime.UtcNow;
    }

    private void SpeedBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SpeedBox.SelectedItem is ComboBoxItem { Tag: double d }) _daysPerSecond = d;
    }

    private void Chip_Click(object sender, RoutedEventArgs e)
    {
        // All four toggles are read from their chips on every click, whichever chip was clicked.
        Scene.ShowOrbits = ChipOrbits.IsChecked == true;
        Scene.ShowNames = ChipNames.IsChecked == true;
        Scene.ShowBelt = ChipBelt.IsChecked == true;
        Scene.ShowEarthLine = ChipLine.IsChecked == true;
        // Only the real-scale chip moves the camera, refocusing the selected body or showing the
        // full overview.
        if (sender == ChipReal)
        {
            Scene.RealScale = ChipReal.IsChecked == true;
            if (Scene.Selected is { } b) Scene.FocusOn(b);    // behåll samma blick
            else Scene.Overview(inner: false);
        }
        Scene.InvalidateVisual();
    }

    /// <summary>
    /// The two overview buttons differ only in the inner flag.
    /// </summary>
    private void All_Click(object sender, RoutedEventArgs e) => Scene.Overview(inner: false);
    private void Inner_Click(object sender, RoutedEventArgs e) => Scene.Overview(inner: true);
}
