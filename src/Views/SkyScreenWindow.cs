/*
 * Shows the star sky full-screen on one monitor, either as an interactive window or as a passive
 * wallpaper layer. The constructor builds the sky canvas, a clock line and, outside wallpaper
 * mode, a hint, a toolbar and an info card, and wires their events. A DispatcherTimer calls
 * Recompute, which builds a new SkyFrame and planet positions from the chosen city and the
 * window's own clock and pushes them to the canvas. The window's clock is a start time plus
 * stopwatch time multiplied by a speed factor, and SetRate rebases it. Selecting an object fills
 * the info card through BuildInfo, and follow mode recentres the view on each recompute.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Astronomy.Astro;
using Astronomy.Controls;
using Astronomy.Infrastructure;
using Astronomy.Services;

namespace Astronomy.Views;

/// <summary>
/// Ett fönster per skärm:
///  - utan rubrik, i skärmens fulla storlek
///  - läge för bakgrunden som fönsterlöst lager bakom skrivbordsikonerna
///  - stängning med Esc / F11
/// </summary>
public sealed class SkyScreenWindow : Window
{
    /// <summary>
    /// Its Bounds set the canvas magnitude boost and the window's on-screen placement.
    /// </summary>
    private readonly ScreenInfo _screen;
    private readonly SkyCanvas _sky = new();
    private readonly TextBlock _clock = new();
    private readonly TextBlock _hint = new();
    /// <summary>
    /// Drives both the simulated clock in CurrentUtc and the twinkle phase. SetRate restarts it, so
    /// both count from zero again.
    /// </summary>
    private readonly Stopwatch _clockWatch = new();

    private DateTime _startUtc = DateTime.UtcNow;
    private double _rate = 1;
    /// <summary>
    /// Filled in the same order as Speeds by BuildToolbar, so index i of this list belongs to
    /// Speeds[i] in SetRate. It stays empty in wallpaper mode.
    /// </summary>
    private readonly List<System.Windows.Controls.Primitives.ToggleButton> _speedChips = new();

    /// <summary>
    /// Used for Swedish weekday and month names and a decimal comma in every formatted text.
    /// </summary>
    private static readonly CultureInfo Sv = new("sv-SE");

    public SkyScreenWindow(ScreenInfo screen, bool wallpaper,
        double az, double alt, double fov)
    {
        _screen = screen;
        this.IsWallpaper = wallpaper;

        Title = "Astronomy – stjärnhimlen";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = !wallpaper;
        Background = Brushes.Black;
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        Foreground = (Brush)Application.Current.FindResource("TextBrush");
        WindowStartupLocation = WindowStartupLocation.Manual;

        // The window starts small and far outside the desktop. Its real position and size are
        // applied to the native handle in the SourceInitialized handler.
        Left = -32000;
        Top = -32000;
        Width = 200;
        Height = 200;

        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        try { Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/Astronomy.ico")); }
        catch (Exception) { /* ikonen är en behaglighet, inte en förutsättning */ }

        _sky.ViewAz = az;
        _sky.ViewAlt = alt;
        _sky.Fov = fov;
        _sky.AlwaysNight = AppSettings.Current.ScreenAlwaysNight;
        // Twinkling is forced off for the wallpaper, whatever the saved setting says.
        _sky.Twinkle = !wallpaper && AppSettings.Current.ScreenTwinkle;

        if (!wallpaper)
        {
            // Only the interactive window takes over the application's clock and speed, if one is
            // supplied. The wallpaper always shows real time, because Recompute uses
            // DateTime.UtcNow for it.
            var clock = SkyScreens.AppClock?.Invoke();
            if (clock is not null) { _startUtc = clock.Value.utc; _rate = clock.Value.speed; }
        }
        _clockWatch.Start();

        // Wider screens show fainter stars. For example, 1280 px or less gives 0, 2560 px gives
        // log2(2)·0.6 = 0.6, and 3840 px gives 1.58·0.6 ≈ 0.95, which is clamped to 0.9.
        _sky.ExtraMagnitude = Math.Clamp(Math.Log2(screen.Bounds.Width / 1280.0) * 0.6, 0, 0.9);

        if (wallpaper) _sky.IsHitTestVisible = false;

        _clock.HorizontalAlignment = HorizontalAlignment.Left;
        _clock.VerticalAlignment = VerticalAlignment.Bottom;
        // The wallpaper clock sits higher (64 instead of 20), presumably to stay clear of the
        // taskbar area.
        _clock.Margin = new Thickness(24, 0, 0, wallpaper ? 64 : 20);
        _clock.FontSize = 15;
        _clock.Foreground = new SolidColorBrush(Color.FromArgb(150, 200, 210, 235));
        _clock.IsHitTestVisible = false;

        _hint.Text = "Dra för att titta runt · rulla för att zooma · klicka på ett objekt · Esc eller F11 avslutar";
        _hint.HorizontalAlignment = HorizontalAlignment.Center;
        _hint.VerticalAlignment = VerticalAlignment.Top;
        _hint.Margin = new Thickness(0, 24, 0, 0);
        _hint.Padding = new Thickness(14, 6, 14, 6);
        _hint.FontSize = 14;
        _hint.Foreground = new SolidColorBrush(Color.FromRgb(220, 228, 245));
        _hint.Background = new SolidColorBrush(Color.FromArgb(150, 10, 16, 32));
        _hint.IsHitTestVisible = false;

        var grid = new Grid();
        grid.Children.Add(_sky);
        grid.Children.Add(_clock);
        if (!wallpaper)
        {
            grid.Children.Add(_hint);
            grid.Children.Add(BuildToolbar());
            BuildInfoCard();
            grid.Children.Add(_infoCard);

            // A cleared selection also switches follow off. A new selection is centred only if
            // follow is already on. The card is rebuilt in both cases, and BuildInfo hides it when
            // nothing is selected.
            _sky.SelectionChanged += sel =>
            {
                if (sel is null) SetFollow(false);
                else if (_follow) CenterOnSelection();
                BuildInfo();
            };
            // Att dra i himlen släpper "följ".
            _sky.Panned += () => { if (_follow) SetFollow(false); };
        }
        Content = grid;

        // The wallpaper updates every 20 seconds, which is enough for a minute-resolution clock.
        // The interactive view updates every 100 ms so that sped-up time and twinkling move
        // smoothly.
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = wallpaper ? TimeSpan.FromSeconds(20) : TimeSpan.FromMilliseconds(100)
        };
        _timer.Tick += delegate { Recompute(); };

        SourceInitialized += (_, _)
            => DesktopScreens.Place(new WindowInteropHelper(this).Handle, _screen.Bounds);

        Loaded += delegate
        {
            // The first Recompute runs before the timer starts, so the sky and clock are filled at
            // first display rather than one interval later.
            Recompute();
            _timer.Start();
            if (!wallpaper)
            {
                Activate();
                _sky.Focus();
                // Tipset tonar bort av sig självt.
                var fade = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1.2)) { BeginTime = TimeSpan.FromSeconds(4) };
                _hint.BeginAnimation(OpacityProperty, fade);
            }
        };
        // Stops the timer after the window closes, so no Tick calls Recompute on it any more.
        Closed += delegate { _timer.Stop(); };

        PreviewKeyDown += (_, e) =>
        {
            // Esc släpper först en markering; först därefter avslutas helskärmen.
            if (!IsWallpaper && e.Key == Key.Escape && _sky.Selected is not null)
            {
                _sky.Selected = null;
                e.Handled = true;
                return;
            }
            // F11 closes even while something is selected. Only Esc gets the two-step behaviour
            // above.
            if (!IsWallpaper && e.Key is Key.Escape or Key.F11)
            {
                SkyScreens.CloseFullscreen();
                e.Handled = true;
            }
        };
    }

    public bool IsWallpaper { get; }

    /// <summary>
    /// Lägger fönstret bakom skrivbordsikonerna på sin skärm.
    /// </summary>
    public bool AttachToDesktop()
        => DesktopScreens.AttachBehindIcons(new WindowInteropHelper(this).EnsureHandle(), _screen.Bounds);

    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Skärmens klocka: starttiden plus förfluten tid gånger tidsfaktorn.
    /// </summary>
    private DateTime CurrentUtc()
    {
        // A large speed can push the date past DateTime's range, and AddSeconds then throws. In
        // that case the real current time is used instead. For example, at 3600 after 10 s the sky
        // shows 36,000 s, which is 10 hours ahead of the start.
        try { return _startUtc.AddSeconds(_clockWatch.Elapsed.TotalSeconds * _rate); }
        catch (ArgumentOutOfRangeException) { return DateTime.UtcNow; }
    }

    private static readonly (string Name, double Rate)[] Speeds =
    [
        ("Realtid", 1),
        ("1 min/s", 60),
        ("10 min/s", 600),
        ("1 h/s", 3600)
    ];

    private static string SpeedName(double rate)
        => Speeds.FirstOrDefault(s => s.Rate == rate).Name ?? "×" + rate.ToString("0", Sv);

    private void SetRate(double rate, DateTime? from = null)
    {
        // Rebasing on the current simulated time keeps the sky from jumping when only the speed
        // changes. Passing from instead jumps straight to that time.
        _startUtc = from ?? CurrentUtc();
        _rate = rate;
        _clockWatch.Restart();
        // Only the chip whose rate equals the new rate stays checked. If the rate matches none of
        // them, all are cleared.
        for (int i = 0; i < Speeds.Length; i++) _speedChips[i].IsChecked = Speeds[i].Rate == rate;
        Recompute();
        _sky.Focus();
    }

    private UIElement BuildToolbar()
    {
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 24, 20)
        };
        var dark = new System.Windows.Controls.Primitives.ToggleButton
        {
            Content = "Stjärnor även på dagen",
            Style = (Style)Application.Current.FindResource("ChipToggle"),
            IsChecked = _sky.AlwaysNight,
            Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "Av: himlen ljusnar och stjärnorna försvinner när solen går upp, som i verkligheten."
        };
        dark.Click += delegate
        {
            _sky.AlwaysNight = dark.IsChecked == true;
            AppSettings.Current.ScreenAlwaysNight = _sky.AlwaysNight;
            AppSettings.Current.Save();
            _sky.Focus();
        };

        var magText = new TextBlock
        {
            Text = "Stjärnor till mag " + AppSettings.Current.StarMagLimit.ToString("0.0", Sv),
            Foreground = new SolidColorBrush(Color.FromRgb(200, 210, 235)), FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
        };
        // Snaps in steps of 0.5 between magnitude 2 and 8. Clicking it does not take keyboard
        // focus away from the sky.
        var slider = new Slider
        {
            Minimum = 2, Maximum = 8, Value = AppSettings.Current.StarMagLimit,
            Width = 110, TickFrequency = 0.5, IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0),
            Focusable = false,
            ToolTip = "Lägre tal ger färre men tydligare stjärnor"
        };
        // Each change is saved right away and the canvas is redrawn. No Recompute is needed,
        // because the limit is read from the settings.
        slider.ValueChanged += (_, e) =>
        {
            AppSettings.Current.StarMagLimit = e.NewValue;
            magText.Text = "Stjärnor till mag " + e.NewValue.ToString("0.0", Sv);
            _sky.InvalidateVisual();
            AppSettings.Current.Save();
        };

        var twinkle = new System.Windows.Controls.Primitives.ToggleButton
        {
            Content = "Tindrande stjärnor",
            Style = (Style)Application.Current.FindResource("ChipToggle"),
            IsChecked = _sky.Twinkle,
            Margin = new Thickness(0, 0, 18, 0),
            ToolTip = "Luftens turbulens får stjärnorna att fladdra – mest nära horisonten, där vi ser genom mest luft."
        };
        twinkle.Click += delegate
        {
            _sky.Twinkle = twinkle.IsChecked == true;
            AppSettings.Current.ScreenTwinkle = _sky.Twinkle;
            AppSettings.Current.Save();
            _sky.Focus();
        };

        bar.Children.Add(magText);
        bar.Children.Add(slider);
        bar.Children.Add(dark);
        bar.Children.Add(twinkle);

        foreach (var (name, rate) in Speeds)
        {
            var chip = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = name,
                Style = (Style)Application.Current.FindResource("ChipToggle"),
                IsChecked = rate == _rate,
                Margin = new Thickness(0, 0, 4, 0),
                ToolTip = rate == 1
                    ? "Himlen vrider sig i verklig takt (ett varv per dygn)"
                    : "Tiden går " + name
            };
            // The loop variable rate is captured per iteration, so each chip sets its own speed.
            chip.Click += delegate { SetRate(rate); };
            _speedChips.Add(chip);
            bar.Children.Add(chip);
        }
        var now = new Button
        {
            Content = "Nu",
            Style = (Style)Application.Current.FindResource("ToolButton"),
            Margin = new Thickness(4, 0, 18, 0),
            ToolTip = "Tillbaka till klockan i datorn"
        };
        // Returns to the computer's clock at real-time speed, and checks the "Realtid" chip.
        now.Click += delegate { SetRate(1, DateTime.UtcNow); };
        bar.Children.Add(now);

        var exit = new Button { Content = "Avsluta helskärm", Style = (Style)Application.Current.FindResource("ToolButton") };
        exit.Click += delegate { SkyScreens.CloseFullscreen(); };
        bar.Children.Add(exit);
        return bar;
    }

    private readonly Border _infoCard = new();
    private readonly StackPanel _infoHost = new();
    private bool _deepExpanded;
    /// <summary>
    /// These hold the latest results from Recompute. BuildInfo, CenterOnSelection and the fly
    /// button read them, so they all work from the same moment.
    /// </summary>
    private IReadOnlyList<BodyState> _bodies = Array.Empty<BodyState>();
    private City _city = Cities.Default;
    private SkyFrame? _frame;
    private bool _follow;
    private System.Windows.Controls.Primitives.ToggleButton? _followChip;

    private void BuildInfoCard()
    {
        _infoCard.HorizontalAlignment = HorizontalAlignment.Right;
        _infoCard.VerticalAlignment = VerticalAlignment.Stretch;
        _infoCard.Width = 400;
        _infoCard.Margin = new Thickness(0, 24, 24, 72);
        _infoCard.CornerRadius = new CornerRadius(12);
        _infoCard.BorderThickness = new Thickness(1);
        _infoCard.BorderBrush = (Brush)Application.Current.FindResource("BorderBrush");
        _infoCard.Background = new SolidColorBrush(Color.FromArgb(225, 20, 27, 49));
        _infoCard.Visibility = Visibility.Collapsed;

        _infoHost.Margin = new Thickness(18, 16, 18, 18);
        _infoCard.Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _infoHost };
    }

    /// <summary>
    /// Set at the start of each build. Recompute compares it with the time to rebuild the card
    /// every 15 seconds while an object stays selected.
    /// </summary>
    private DateTime _infoBuilt;
    private SkySelection? _shownSelection;

    private void BuildInfo()
    {
        _infoBuilt = DateTime.UtcNow;
        var sel = _sky.Selected;
        // Before the first Recompute, _frame is still null, so the card stays hidden even if
        // something is selected.
        if (sel is null || _frame is null)
        {
            _infoCard.Visibility = Visibility.Collapsed;
            _sky.RightInset = 0;
            return;
        }
        ObjectInfo info;
        try
        {
            // Only the first filled part of the selection is used, tried in this order. For a
            // body, the matching BodyState is taken from the current list. If none matches, First
            // throws, and the catch below shows a card with just the name and a short message.
            info = sel switch
            {
                { Star: { } s } => ObjectInfoBuilder.ForStar(s, _frame, _city),
                { Body: { } b } => ObjectInfoBuilder.ForBody(
                    _bodies.First(x => x.Info == b), _frame, _city, _bodies),
                { Dso: { } d } => ObjectInfoBuilder.ForDso(d, _frame, _city),
                { Small: { } c } => ObjectInfoBuilder.ForSmallBody(c, _frame, _city),
                { Constellation: { } c } => ObjectInfoBuilder.ForConstellation(c, _frame, _city),
                _ => new ObjectInfo { Title = sel.Name }
            };
        }
        catch (Exception ex)
        {
            Log.Error("Informationen kunde inte tas fram", ex);
            info = new ObjectInfo { Title = sel.Name, Description = "Informationen kunde inte tas fram." };
        }
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // A new follow chip is made on every rebuild, and the field always points to the current
        // one, so SetFollow updates the visible chip.
        _followChip = new System.Windows.Controls.Primitives.ToggleButton
        {
            Content = "Följ hela tiden",
            Style = (Style)Application.Current.FindResource("ChipToggle"),
            IsChecked = _follow,
            Margin = new Thickness(0, 0, 6, 6),
            ToolTip = "Håll objektet i mitten medan himlen vrider sig. Dra i himlen för att släppa."
        };
        _followChip.Click += delegate { SetFollow(_followChip.IsChecked == true); _sky.Focus(); };
        actions.Children.Add(_followChip);

        var center = new Button { Content = "Centrera en gång", Style = (Style)Application.Current.FindResource("ToolButton"), Margin = new Thickness(0, 0, 6, 6) };
        center.Click += delegate { CenterOnSelection(); _sky.Focus(); };
        actions.Children.Add(center);

        // The "Flyg dit" button appears only when a journey can be built for this selection.
        if (Journey.Create(sel, _bodies, info) is { } trip)
        {
            var fly = new Button { Content = "Flyg dit", Style = (Style)Application.Current.FindResource("PrimaryButton"), Margin = new Thickness(0, 0, 6, 6) };
            fly.Click += delegate { FlyWindow.Open(trip, _bodies, this); };
            actions.Children.Add(fly);
        }
        var close = new Button { Content = "Stäng (Esc)", Style = (Style)Application.Current.FindResource("GhostButton"), Margin = new Thickness(0, 0, 0, 6) };
        close.Click += delegate { _sky.Selected = null; _sky.Focus(); };
        actions.Children.Add(close);

        var scroll = (ScrollViewer)_infoCard.Child!;
        // Samma objekt behåller sin rullning; ett nytt objekt börjar överst.
        double keep = Equals(_shownSelection, sel) ? scroll.VerticalOffset : 0;
        InfoRenderer.Render(_infoHost, info, _deepExpanded,
            v => _deepExpanded = v, actions);
        _shownSelection = sel;
        _infoCard.Visibility = Visibility.Visible;
        // Tells the canvas how much of the right side is covered: 400 + 24 = 424 px.
        _sky.RightInset = _infoCard.Width + _infoCard.Margin.Right;
        // Layout is forced first so that the new content's height is known. Otherwise the saved
        // offset could be cut to the old extent.
        scroll.UpdateLayout();
        scroll.ScrollToVerticalOffset(keep);
    }

    /// <summary>Vrider himlen så att objektet står i centrum, med hänsyn till ljusbrytningen.</summary>
    private void CenterOnSelection()
    {
        if (_sky.Selected is null || _frame is null) return;
        // Does nothing if the object has no horizontal position. The refracted position is used
        // because the canvas draws objects where they appear to the eye.
        var h = Topocentric.HorizonOf(_sky.Selected, _frame, _bodies);
        if (h is not null) _sky.LookAt(SkyFrame.Refract(h.Value));
    }

    /// <summary>
    /// Styr &#34;Följ hela tiden&#34;. Utan markerat objekt går det inte att följa.
    /// </summary>
    private void SetFollow(bool on)
    {
        // Asking to follow with nothing selected leaves follow off and unchecks the chip.
        _follow = on && _sky.Selected is not null;
        if (_followChip is not null) _followChip.IsChecked = _follow;
        if (_follow) CenterOnSelection();
    }

    private void Recompute()
    {
        try
        {
            // The city is looked up again on each tick, so a changed setting takes effect at the
            // next recompute.
            var city = Cities.Find(AppSettings.Current.City);
            var utc = IsWallpaper ? DateTime.UtcNow : CurrentUtc();
            // Twinkling follows real stopwatch seconds, not simulated time, so it does not speed
            // up with the clock.
            _sky.TwinkleTime = _clockWatch.Elapsed.TotalSeconds;
            var frame = new SkyFrame(utc, city.Lat, city.Lon);
            var bodies = SolarSystem.Compute(frame.T);

            // All three are stored before centring and updating, so CenterOnSelection and the
            // canvas use the same new frame.
            _city = city; _frame = frame; _bodies = bodies;
            if (_follow) CenterOnSelection();
            _sky.Update(frame, bodies);

            // Real-time speed adds no suffix. Other speeds add, for example, " · 1 h/s".
            string rateName = _rate == 1 ? "" : " · " + SpeedName(_rate);
            _clock.Text = IsWallpaper
                ? city.Name + " · " + frame.Local.ToString("dddd d MMMM HH:mm", Sv)
                : city.Name + " · " + frame.Local.ToString("dddd d MMMM yyyy HH:mm:ss", Sv) + rateName;

            // The card is refreshed every 15 seconds at most, not on every 100 ms tick, and never
            // in wallpaper mode.
            if (!IsWallpaper && _sky.Selected is not null && (DateTime.UtcNow - _infoBuilt).TotalSeconds >= 15)
                BuildInfo();
        }
        catch (Exception ex)
        {
            // A failed tick is only logged. The fields and the canvas keep their previous values,
            // and the next tick tries again.
            Log.Error("Himlen på skärmen kunde inte beräknas", ex);
        }
    }
}
