/*
 * Shows an animated flight from Earth to a chosen journey target in a borderless window, with an
 * information card on the left, control buttons at the bottom right and fading hint captions. Open
 * picks the screen of the calling window, and the window is then fitted to that screen's bounds
 * once its native handle exists. FlyCanvas drives the flight: every Frame event refreshes the live
 * status texts, and Finished either reveals the arrival section or only refreshes the buttons. The
 * buttons restart the canvas forward or backward, and UpdateButtons reads the canvas's Progress
 * and Moving to decide which buttons show.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Astronomy.Astro;
using Astronomy.Controls;
using Astronomy.Services;

namespace Astronomy.Views;

public sealed class FlyWindow : Window
{
    /// <summary>
    /// Kilometres per light-year. Together with LightSpeedKmS it turns light-years into
    /// light-travel seconds: 1 ly gives 9.46e12 / 299792.458 ≈ 3.16e7 s, about one year.
    /// </summary>
    const double LightYearKm = 9.4607304725808e+12;
    const double LightSpeedKmS = 299792.458;

    readonly JourneyTarget _target;
    readonly ScreenInfo _screen;

    /// <summary>
    /// Creates and shows a window for the target, on the same screen as the calling window when one
    /// is given.
    /// </summary>
    public static void Open(JourneyTarget target, IReadOnlyList<BodyState> bodies, Window from)
    {
        // With no calling window, a zero handle is passed and DesktopScreens decides which screen
        // to use.
        var s = DesktopScreens.ScreenOf(from == null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(from).Handle);
        var w = new FlyWindow(target, bodies, s);
        // WPF throws when Owner is set to a window that has never been shown, so ownership is only
        // taken from a visible window.
        if (from != null && from.IsVisible) w.Owner = from;
        w.Show();
    }

    readonly FlyCanvas _fly = new FlyCanvas();
    readonly TextBlock _liveDist = new(), _liveSpeed = new(), _liveLight = new();
    /// <summary>
    /// The arrival section stays collapsed until OnFinished reports an arrival. The home button
    /// collapses it again.
    /// </summary>
    readonly StackPanel _arrival = new StackPanel { Visibility = Visibility.Collapsed };
    readonly Button _again = new Button(), _home = new Button();
    /// <summary>
    /// Starts fully transparent. Only the pulse animation in OnFinished makes it visible.
    /// </summary>
    readonly TextBlock _orbitHint = new()
    {
        Text = "Dra med musen för att flyga runt · rulla för att komma närmare",
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 0, 26), Padding = new Thickness(14, 6, 14, 6), FontSize = 14,
        IsHitTestVisible = false, Opacity = 0,
        Foreground = new SolidColorBrush(Color.FromRgb(220, 228, 245)),
        Background = new SolidColorBrush(Color.FromArgb(150, 10, 16, 32))
    };

    /// <summary>
    /// Builds the whole window. The flight itself starts from the Loaded handler, not here.
    /// </summary>
    FlyWindow(JourneyTarget target, IReadOnlyList<BodyState> bodies, ScreenInfo screen)
    {
        _target = target; _screen = screen;
        Title = "Resa till " + target.Name;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Background = Brushes.Black;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Parks the window off the visible desktop at a small size. SourceInitialized then moves
        // and resizes it to the chosen screen.
        Left = -32000; Top = -32000; Width = 200; Height = 200;
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        Foreground = (Brush)Application.Current.FindResource("TextBrush");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        // The canvas is set up before its events are subscribed. UpdateLive is called explicitly
        // on Loaded so the texts are filled before the first Frame.
        _fly.Setup(target, bodies);
        _fly.Frame += UpdateLive;
        _fly.Finished += OnFinished;

        // Grid children stack in insertion order, so the canvas is at the bottom and the card,
        // buttons and hints are drawn over it.
        var root = new Grid();
        root.Children.Add(_fly);
        root.Children.Add(BuildPanel());
        root.Children.Add(BuildButtons());
        root.Children.Add(BuildHint());
        root.Children.Add(_orbitHint);
        Content = root;

        // The native handle first exists at SourceInitialized, which is the earliest point where
        // the window can be placed on the screen's bounds.
        SourceInitialized += (_, _) => DesktopScreens.Place(new System.Windows.Interop.WindowInteropHelper(this).Handle, _screen.Bounds);
        Loaded += (_, _) =>
        {
            Activate();
            UpdateLive();
            // The forward flight starts 0.8 s after loading. The timer stops itself in its first
            // Tick, so it fires only once.
            var start = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(0.8) };
            start.Tick += (_, _) => { start.Stop(); _fly.Start(1); UpdateButtons(); };
            start.Start();
        };
        // PreviewKeyDown sees Escape before any focused child control can handle it.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
    }

    /// <summary>
    /// FindResource throws if the key is missing, so every style named here must exist in the
    /// application resources.
    /// </summary>
    static Style Res(string key) => (Style)Application.Current.FindResource(key);

    UIElement BuildPanel()
    {
        var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 20) };
        panel.Children.Add(new TextBlock { Text = "Resa till " + _target.Name, FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        // Only targets with a Star get a prefix: the star type with its first letter upper-cased,
        // followed by a separator.
        string starPrefix = _target.Star == null
            ? ""
            : char.ToUpper(Journey.StarType(_target.Temperature, _target.RadiusSolar)[0]) + Journey.StarType(_target.Temperature, _target.RadiusSolar).Substring(1) + " · ";
        panel.Children.Add(new TextBlock { Text = starPrefix + "Avstånd från jorden: " + Journey.Distance(_target.DistanceLy), Style = Res("Muted"), Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });

        // Live status box
        var status = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(120, 34, 211, 238)), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 12), Margin = new Thickness(0, 14, 0, 0)
        };
        var statusBox = new StackPanel();
        _liveDist.FontSize = 15; _liveDist.FontWeight = FontWeights.SemiBold; _liveDist.TextWrapping = TextWrapping.Wrap;
        _liveSpeed.FontSize = 13; _liveSpeed.TextWrapping = TextWrapping.Wrap; _liveSpeed.Margin = new Thickness(0, 4, 0, 0);
        _liveLight.FontSize = 13; _liveLight.TextWrapping = TextWrapping.Wrap; _liveLight.Margin = new Thickness(0, 4, 0, 0);
        statusBox.Children.Add(_liveDist);
        statusBox.Children.Add(_liveSpeed);
        statusBox.Children.Add(_liveLight);
        status.Child = statusBox;
        panel.Children.Add(status);

        panel.Children.Add(new TextBlock { Text = "SÅ LÅNG TID TAR RESAN PÅ RIKTIGT", Style = Res("Label"), Margin = new Thickness(0, 18, 0, 6) });
        // Real-world travel times, listed before any arrival content.
        panel.Children.Add(InfoRenderer.Table(Journey.TravelTimes(_target)));
        panel.Children.Add(new TextBlock { Text = Journey.LightFact(_target), TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 19, Margin = new Thickness(0, 12, 0, 0) });

        // The relativity section is added only for interstellar targets.
        if (_target.Interstellar)
        {
            panel.Children.Add(new TextBlock { Text = "OM VI KUNDE FÄRDAS NÄSTAN SOM LJUSET", Style = Res("Label"), Margin = new Thickness(0, 18, 0, 6) });
            InfoRenderer.AddRichText(panel, Journey.Relativity(_target));
        }

        // The arrival content is built up front but stays hidden, and OnFinished only toggles its
        // visibility.
        _arrival.Children.Add(new TextBlock { Text = "FRAMME", Style = Res("Label"), Margin = new Thickness(0, 18, 0, 6) });
        var comparison = Journey.SizeComparison(_target);
        // Empty comparison text, description or fact list each leave their block out.
        if (comparison.Length > 0) _arrival.Children.Add(new TextBlock { Text = comparison, TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        if (_target.Description.Length > 0) _arrival.Children.Add(new TextBlock { Text = _target.Description, TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 19 });
        if (_target.Facts.Count > 0) { var facts = InfoRenderer.Table(_target.Facts); facts.Margin = new Thickness(0, 10, 0, 0); _arrival.Children.Add(facts); }
        if (_target.ExoPlanets.Count > 0)
        {
            _arrival.Children.Add(new TextBlock { Text = "PLANETERNA", Style = Res("Label"), Margin = new Thickness(0, 16, 0, 6) });
            var exo = new System.Text.StringBuilder();
            foreach (var p in _target.ExoPlanets)
            {
                exo.Append($"{p.Name} – {p.Kind}\n");
                // Swedish formatting uses a comma as the decimal separator, so 1.5 AU appears as
                // "1,500".
                exo.Append($"· {p.A.ToString("0.000", Sv)} AE från stjärnan");
                if (!double.IsNaN(p.PeriodDays))
                    exo.Append($" · ett varv på {(p.PeriodDays < 2 ? (p.PeriodDays * 24).ToString("0", Sv) + " timmar" : p.PeriodDays.ToString("0.#", Sv) + " dygn")}");
                // Teq is converted from kelvin to Celsius, so 300 K shows as "27 °C". A NaN period
                // or temperature is simply skipped.
                if (!double.IsNaN(p.Teq)) exo.Append($" · ≈ {(p.Teq - 273.0).ToString("0", Sv)} °C");
                if (p.InHabitableZone) exo.Append(" · i den beboeliga zonen");
                exo.Append($" · upptäckt {p.Year} ({p.Method})\n\n");
            }
            exo.Append("Banorna visas lutade så att de syns. Från jorden ser vi många av dessa system nästan från kanten – därför passerar planeterna framför stjärnan, och det är så de upptäcktes (transitmetoden). Det gröna bandet är den beboeliga zonen, där flytande vatten är möjligt. Planeterna är förstorade; en sekund motsvarar ett dygn.");
            InfoRenderer.AddRichText(_arrival, exo.ToString());
        }
        var body = _target.Body;
        if (body != null)
        {
            // The moon section appears only when the body has a non-null, non-empty description.
            var moons = Moons.Describe(body.Info.Id, body.Info.Name);
            if (moons != null && moons.Length > 0)
            {
                _arrival.Children.Add(new TextBlock { Text = "MÅNARNA", Style = Res("Label"), Margin = new Thickness(0, 16, 0, 6) });
                InfoRenderer.AddRichText(_arrival, moons);
            }
        }
        _arrival.Children.Add(new TextBlock { Text = "Resan i programmet går mycket fortare än ljuset – men vägen, avstånden och hur stjärnorna flyttar sig och ljusnar är på riktigt.", Style = Res("Muted"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 12, 0, 0) });
        panel.Children.Add(_arrival);

        // Fixed 430-wide card on the left, full height. The ScrollViewer lets long arrival content
        // scroll inside it.
        var card = new Border
        {
            Width = 430, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(24, 24, 0, 24), CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1), BorderBrush = (Brush)Application.Current.FindResource("BorderBrush"),
            Background = new SolidColorBrush(Color.FromArgb(215, 20, 27, 49)),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel }
        };
        return card;
    }

    UIElement BuildButtons()
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 24, 22) };
        _again.Style = Res("ToolButton"); _again.Margin = new Thickness(0, 0, 6, 0);
        // Always flies forward (direction 1), whether starting out or continuing from a midway
        // stop.
        _again.Click += (_, _) => { _fly.Start(1); UpdateButtons(); };
        _home.Style = Res("ToolButton"); _home.Margin = new Thickness(0, 0, 6, 0);
        _home.Content = "Flyg hem till jorden";
        // The arrival info is hidden before flying back with direction -1, because it belongs only
        // at the target.
        _home.Click += (_, _) => { _arrival.Visibility = Visibility.Collapsed; _fly.Start(-1); UpdateButtons(); };
        var close = new Button { Content = "Stäng (Esc)", Style = Res("PrimaryButton") };
        close.Click += (_, _) => Close();
        bar.Children.Add(_again);
        bar.Children.Add(_home);
        bar.Children.Add(close);
        // Sets the initial text and visibility before the delayed start hides both buttons during
        // flight.
        UpdateButtons();
        return bar;
    }

    UIElement BuildHint()
    {
        var hint = new TextBlock
        {
            Text = _target.Interstellar ? "Stjärnorna ligger på sina verkliga avstånd – se hur de närmaste sveper förbi" : "Resan går genom solsystemet",
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 24, 0, 0), Padding = new Thickness(14, 6, 14, 6), FontSize = 14,
            IsHitTestVisible = false,
            Foreground = new SolidColorBrush(Color.FromRgb(220, 228, 245)),
            Background = new SolidColorBrush(Color.FromArgb(150, 10, 16, 32))
        };
        // The top hint stays for 6 s and then fades out over 1.5 s. The animation holds its final
        // value, so the hint stays invisible.
        hint.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1.5)) { BeginTime = TimeSpan.FromSeconds(6) });
        return hint;
    }

    /// <summary>
    /// While the canvas is moving, neither button shows. When stopped at the start, only "fly to"
    /// shows. When stopped at the end, only "fly home" shows. When stopped midway, both show.
    /// </summary>
    void UpdateButtons()
    {
        bool atStart = _fly.Progress <= 0, atEnd = _fly.Progress >= 1;
        _again.Content = atStart ? "Flyg till " + _target.Name : "Flyg vidare";
        _again.Visibility = !_fly.Moving && !atEnd ? Visibility.Visible : Visibility.Collapsed;
        _home.Visibility = !_fly.Moving && !atStart ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// On arrival, the orbit hint rises from its current opacity to 1 by 0.4 s, holds until 6 s and
    /// is gone by 7.5 s. A finish without arrival only refreshes the buttons.
    /// </summary>
    void OnFinished(bool arrived)
    {
        if (arrived)
        {
            _arrival.Visibility = Visibility.Visible;
            var pulse = new DoubleAnimationUsingKeyFrames();
            pulse.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.4))));
            pulse.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(6))));
            pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(7.5))));
            _orbitHint.BeginAnimation(OpacityProperty, pulse);
        }
        UpdateButtons();
    }

    void UpdateLive()
    {
        // Distances are read in light-years from the canvas on every frame.
        double fromEarth = _fly.FromEarthLy, remain = _fly.RemainingLy;
        // Three states: arrived; resting on Earth, showing the full distance; otherwise the
        // remaining distance.
        _liveDist.Text = _fly.Progress >= 1 ? "Framme vid " + _target.Name + "!"
            : _fly.Progress <= 0 && !_fly.Moving ? "På jorden – " + Journey.Distance(_target.DistanceLy) + " kvar"
            : "Kvar: " + Journey.Distance(remain);
        _liveSpeed.Text = _fly.Moving ? "Fart: " + SpeedText(_fly.SpeedC) : "Fart: stilla";
        // Light-travel time for the distance already covered. For example, 4.2 ly gives about
        // 1.33e8 s.
        double lightSecs = fromEarth * LightYearKm / LightSpeedKmS;
        // Before any distance is covered, the light time for the whole trip is shown instead,
        // using the target's distance in kilometres.
        _liveLight.Text = fromEarth <= 0
            ? "Ljuset själv skulle behöva " + Journey.Duration(_target.DistanceKm / LightSpeedKmS) + " för hela resan."
            : $"Avverkat {Journey.Distance(fromEarth)} – ljuset hade behövt {Journey.Duration(lightSecs)} för den sträckan.";
    }

    /// <summary>
    /// c is a multiple of light speed. Thresholds: below 0.001 it is shown in km/s (0.0005 gives
    /// "150 km/s"); below 1 as a percentage (0.42 gives "42 %"); then as plain multiples, thousands
    /// (25000 gives "25 tusen"), millions and billions.
    /// </summary>
    static string SpeedText(double c)
    {
        if (c < 0.001) return (c * LightSpeedKmS).ToString("N0", Sv) + " km/s";
        if (c < 1) return (c * 100).ToString("0", Sv) + " % av ljusets hastighet";
        if (c < 1e3) return c.ToString("N0", Sv) + " gånger ljusets hastighet";
        if (c < 1e6) return (c / 1e3).ToString("N0", Sv) + " tusen gånger ljusets hastighet";
        if (c < 1e9) return (c / 1e6).ToString("0.#", Sv) + " miljoner gånger ljusets hastighet";
        return (c / 1e9).ToString("0.#", Sv) + " miljarder gånger ljusets hastighet";
    }

    /// <summary>
    /// Swedish culture for all number formatting here, giving comma decimals and space digit
    /// grouping.
    /// </summary>
    static readonly CultureInfo Sv = new("sv-SE");
}
