/*
 * Runs the star-life simulator, the H-R diagram star picker and the Jeans-mass calculator shown in
 * this view. Choosing a mass (preset, slider or followed star) calls SetMass, which rebuilds the
 * stage list and chips and then Refresh. The timer's Tick advances the fractional position _pos
 * through the stages, and Refresh pushes it to the diagram, the visual, the time slider, the chips
 * and a throttled info panel. Slider changes made in code are wrapped in _updatingSlider or _ready
 * so their ValueChanged handlers do not react to them. Picking a star in the diagram fills a card
 * whose button hands an estimated mass and stage back to SetMass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Astronomy.Astro;
using Astronomy.Controls;
using Astronomy.Infrastructure;

namespace Astronomy.Views;

public partial class StarsView
{
    /// <summary>
    /// Ticks about every 33 ms, roughly 30 frames per second. It runs only while the view is
    /// loaded.
    /// </summary>
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// Gives the decimal comma and space group separators used in all displayed numbers.
    /// </summary>
    private static readonly CultureInfo Sv = new("sv-SE");

    private List<Stage> _stages = new();
    /// <summary>
    /// _pos is the stage index plus the progress within that stage; for example, 2.5 is halfway
    /// through the third stage. _anim is the total animation time in seconds, handed to the visual.
    /// </summary>
    private double _pos, _anim;
    /// <summary>
    /// _ready stays false until construction ends, so slider events raised while the XAML loads are
    /// ignored.
    /// </summary>
    private bool _playing, _ready, _updatingSlider;
    private double _mass = 1.0;
    private DateTime _lastTick = DateTime.UtcNow;
    private bool _jeansDeepBuilt;
    /// <summary>
    /// Holds the open or closed state of the stage info expander across rebuilds, fed back through
    /// the render callback.
    /// </summary>
    private bool _deepExpanded = true;

    public StarsView()
    {
        InitializeComponent();
        // Preset masses become buttons that set the mass slider. The slider is logarithmic, so 15
        // M☉ maps to log10(15) ≈ 1.18.
        foreach (var (text, m) in new (string, double)[] { ("Röd dvärg 0,2", 0.2), ("Solen 1", 1), ("Sirius 2", 2), ("Vega 2,1", 2.1), ("5 M☉", 5), ("Rigel 15", 15), ("Betelgeuse 18", 18), ("Jätte 40", 40) })
        {
            var b = new Button { Content = text, Style = (Style)FindResource("GhostButton"), Padding = new Thickness(6, 2, 6, 2), FontSize = 12 };
            // Setting the slider fires MassSlider_ValueChanged, which calls SetMass.
            b.Click += (_, _) => MassSlider.Value = Math.Log10(m);
            Presets.Children.Add(b);
        }
        Hr.StarPicked += ShowPicked;
        _timer.Tick += (_, _) => Tick();
        Loaded += (_, _) => { _lastTick = DateTime.UtcNow; _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();
        _ready = true;
        // Starts the Sun at position 2.0, the start of its third stage.
        SetMass(1.0, 2.0);
        // UpdateJeans is called directly because Jeans_Changed ignored the slider events raised
        // before _ready was set.
        UpdateJeans();
    }

    // ---------- Simuleringen ----------
    private void SetMass(double m, double startAt)
    {
        _mass = m;
        _stages = StellarEvolution.Track(m);
        // Keeps _pos just below Count so that (int)_pos is always a valid stage index.
        _pos = Math.Min(startAt, _stages.Count - 0.001);
        // Rounds the mass label by size: 0.2 shows as "0,20", 2.1 as "2,1" and 15 as "15".
        MassText.Text = m.ToString(m < 1 ? "0.00" : m < 10 ? "0.0" : "0", Sv) + " solmassor";
        FateText.Text = $"Huvudserien i {StellarEvolution.Years(StellarEvolution.MainSequenceYears(m))}. Slutar som {StellarEvolution.Fate(m)}.";

        StageChips.Children.Clear();
        for (int i = 0; i < _stages.Count; i++)
        {
            // Copies the loop variable so each chip's handler keeps its own stage index.
            int idx = i;
            var b = new ToggleButton { Content = $"{i + 1}. {_stages[i].Name}", Style = (Style)FindResource("ChipToggle") };
            // Jumping to idx + 0.001 puts the position at the very start of that stage while still
            // inside it.
            b.Click += (_, _) => { SetPlaying(false); _pos = idx + 0.001; Refresh(true); };
            StageChips.Children.Add(b);
        }
        // Changing Maximum can coerce Value and raise ValueChanged; the flag keeps that from
        // pausing playback.
        _updatingSlider = true;
        TimeSlider.Maximum = _stages.Count;
        _updatingSlider = false;
        // Resetting to -1 makes the next Refresh rebuild the info panel for the new track.
        _shownStage = -1;
        Refresh(true);
    }

    /// <summary>Sekunder per etapp. Logaritmisk så att en miljard år inte blir timmar.</summary>
    private static double SecondsFor(Stage s) => Math.Clamp(1.3 + 0.32 * Math.Log10(Math.Max(s.Years, 0.01)), 1.6, 5.5);

    private void Tick()
    {
        var now = DateTime.UtcNow;
        // Caps the step at 0.1 s, so a stall or a long gap before the first tick advances the
        // animation by at most one tenth of a second.
        double dt = Math.Min(0.1, (now - _lastTick).TotalSeconds);
        _lastTick = now;
        _anim += dt;

        if (_playing && _stages.Count > 0)
        {
            int s = Math.Min((int)_pos, _stages.Count - 1);
            // The speed per stage comes from SecondsFor. A 10-billion-year stage gives 1.3 +
            // 0.32·10 = 4.5 s, while a 100-year stage gives 1.94 s; results are clamped to 1.6–5.5
            // s.
            _pos += dt / SecondsFor(_stages[s]);
            // At the end the position is pinned just inside the last stage and playback stops.
            if (_pos >= _stages.Count - 0.001)
            {
                _pos = _stages.Count - 0.001;
                SetPlaying(false);
            }
            Refresh(false);
        }
        else
        {
            // Pulsaren behöver fortsätta även om man pausar
            var st = Current(out double f);
            // While paused, only a neutron-star stage is redrawn, so its pulsar keeps spinning
            // without re-rendering the other panels.
            if (st?.Kind == StageKind.NeutronStar) Visual.Set(st, f, _anim);
        }
    }

    private Stage? Current(out double frac)
    {
        frac = 0;
        if (_stages.Count == 0) return null;
        int s = Math.Min((int)_pos, _stages.Count - 1);
        // The fraction is the part of _pos after the stage index, clamped to 0–1.
        frac = Math.Clamp(_pos - s, 0, 1);
        return _stages[s];
    }

    private int _shownStage = -1;

    private void Refresh(bool force)
    {
        try
        {
            var st = Current(out double frac);
            if (st == null) return;
            // The stage's index in the list drives both chip highlighting and the "Skede n av m"
            // subtitle.
            int si = _stages.IndexOf(st);

            Hr.SetTrack(_stages, _pos);
            Visual.Set(st, frac, _anim);

            _updatingSlider = true;
            TimeSlider.Value = _pos;
            _updatingSlider = false;
            for (int i = 0; i < StageChips.Children.Count; i++)
                if (StageChips.Children[i] is ToggleButton tb) tb.IsChecked = i == si;

            // Rebuilding the info panel is throttled to at most once every 0.25 s during playback.
            // It happens at once when forced or when the stage changes.
            if (force || si != _shownStage || (DateTime.UtcNow - _lastInfo).TotalSeconds > 0.25)
            {
                _shownStage = si;
                _lastInfo = DateTime.UtcNow;
                BuildStageInfo(st, si, frac);
            }
        }
        catch (Exception ex) { Log.Error("Stjärnsimuleringen kunde inte ritas", ex); }
    }

    /// <summary>
    /// MinValue makes the first throttle check always pass.
    /// </summary>
    private DateTime _lastInfo = DateTime.MinValue;

    private void BuildStageInfo(Stage st, int idx, double frac)
    {
        var (T, L) = StellarEvolution.PointAt(st, frac);
        double r = StellarEvolution.RadiusAt(st, frac);
        // Age is interpolated within the stage; for example, StartAge 1e9 plus Years 1e10 at frac
        // 0.5 gives 6e9.
        double age = st.StartAge + st.Years * frac;

        var info = new ObjectInfo
        {
            Title = st.Name,
            Subtitle = $"Skede {idx + 1} av {_stages.Count} · stjärna med {_mass.ToString("0.##", Sv)} solmassor",
            Accent = st.Kind == StageKind.Cloud ? Color.FromRgb(150, 110, 200)
                   : st.Kind == StageKind.BlackHole ? Color.FromRgb(255, 160, 80)
                   : StarPhysics.ColorFromTemperature(T > 0 ? T : StarPhysics.SunTemperature)
        };
        info.Rows.Add(("Ålder", age < 1 ? "nyss bildad" : StellarEvolution.Years(age)));
        info.Rows.Add(("Skedet varar", StellarEvolution.Years(st.Years) + (st.Kind is StageKind.WhiteDwarf or StageKind.NeutronStar or StageKind.BlackHole ? " och längre" : "")));
        if (st.Kind == StageKind.Cloud)
            info.Rows.Add(("Temperatur", "10–20 K (−260 °C)"));
        else if (st.Kind != StageKind.BlackHole)
        {
            // Temperatures are rounded to the nearest 10 K and shown with group separators from
            // 1000 K upward: 5772 shows as "5 770 K", 850 stays "850 K", and 100 000 K or more is
            // worded as a bound.
            info.Rows.Add(("Yttemperatur", (T >= 100000 ? "över 100 000" : (Math.Round(T / 10.0) * 10) >= 1000 ? (Math.Round(T / 10.0) * 10).ToString("N0", Sv) : T.ToString("0", Sv)) + " K"));
            if (!st.OffDiagram) info.Rows.Add(("Utstrålning", FormatNum(L) + " × solens"));
            // Radii below 0.05 solar radii are converted to kilometres using 696 340 km per solar
            // radius; for example, 0.009 gives about 6 267 km.
            info.Rows.Add(("Radie", r < 0.05 ? (r * 696340).ToString("N0", Sv) + " km" : FormatNum(r) + " × solens"));
        }
        else info.Rows.Add(("Händelsehorisont", "radie " + ((st.FixedRadius ?? 0) * 696340).ToString("N0", Sv) + " km"));
        info.Rows.Add(("I kärnan", st.Core));
        info.Description = st.Description;
        if (st.Deep.Length > 0) info.Deep.Add(("Fysiken", st.Deep));
        info.Deep.Add(("Massan avgör allt",
            "En stjärnas öde bestäms nästan helt av massan den föds med:\n\n" +
            "    under 0,5 M☉ → röd dvärg, lever biljoner år\n" +
            "    0,5–8 M☉ → röd jätte → planetarisk nebulosa → vit dvärg\n" +
            "    8–25 M☉ → röd superjätte → supernova → neutronstjärna\n" +
            "    över 25 M☉ → supernova eller direkt kollaps → svart hål\n\n" +
            "Gränserna är ungefärliga och beror också på stjärnans sammansättning och hur mycket massa den blåser bort under livet. Dra i massreglaget och spela upp igen för att jämföra."));
        InfoRenderer.Render(StageHost, info, _deepExpanded, v => _deepExpanded = v);
    }

    /// <summary>
    /// Picks the precision by magnitude: 12 345 shows as "12 350", 3.14 as "3,1" and 0.0005 as
    /// "0,0005".
    /// </summary>
    private static string FormatNum(double x)
        => x >= 1000 ? (Math.Round(x / 10) * 10).ToString("N0", Sv)
         : x >= 10 ? x.ToString("0", Sv)
         : x >= 1 ? x.ToString("0.0", Sv)
         : x >= 0.01 ? x.ToString("0.00", Sv) : x.ToString("0.0000", Sv);

    private void SetPlaying(bool on)
    {
        _playing = on;
        PlayIcon.Text = on ? "\uE769" : "\uE768";
        PlayText.Text = on ? "Paus" : "Spela livet";
        // Resets the tick clock so time spent paused is not counted as the first step after
        // resuming.
        _lastTick = DateTime.UtcNow;
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Pressing play at the end of the track starts again from the beginning.
        if (!_playing && _pos >= _stages.Count - 0.01) _pos = 0;
        SetPlaying(!_playing);
    }
    private void Restart_Click(object sender, RoutedEventArgs e) { _pos = 0; SetPlaying(true); Refresh(true); }

    private void MassSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        double m = Math.Pow(10, MassSlider.Value);
        m = m < 1 ? Math.Round(m, 2) : m < 10 ? Math.Round(m, 1) : Math.Round(m);
        // While playing, a new mass restarts at position 2.0. While paused, the current position
        // is kept, but never beyond 2.0.
        SetMass(m, _playing ? 2.0 : Math.Min(_pos, 2.0));
    }

    private void TimeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores values set by Refresh, so only the user's dragging pauses playback and moves the
        // position.
        if (!_ready || _updatingSlider) return;
        SetPlaying(false);
        _pos = Math.Min(TimeSlider.Value, _stages.Count - 0.001);
        Refresh(false);
    }

    // ---------- Vald stjärna i H-R-diagrammet ----------
    private void ShowPicked(Star? s)
    {
        // A null pick hides the card.
        if (s == null) { PickedCard.Visibility = Visibility.Collapsed; return; }
        PickedCard.Visibility = Visibility.Visible;
        PickedHost.Children.Clear();
        double T = StarPhysics.TemperatureFromBV(s.BV);
        double L = StarPhysics.BolometricLuminosity(s, T);
        double R = StarPhysics.RadiusSolar(L, T);
        var (clsLetter, lum) = StarPhysics.ParseSpectrum(s.Spect);

        var info = new ObjectInfo
        {
            Title = s.DisplayName,
            Subtitle = "Vald i diagrammet · " + Constellations.SwedishName(s.Con),
            Accent = StarPhysics.ColorFromTemperature(T),
            Description = string.Join(" ", new[] { StarPhysics.LumClassDescription(lum), StarPhysics.ClassDescription(clsLetter) }.Where(x => x.Length > 0))
        };
        info.Rows.Add(("Yttemperatur", "≈ " + (Math.Round(T / 50.0) * 50).ToString("N0", Sv) + " K"));
        info.Rows.Add(("Utstrålning", FormatNum(L) + " × solens"));
        // The radius row is left out when the radius cannot be computed (NaN).
        if (!double.IsNaN(R)) info.Rows.Add(("Radie", FormatNum(R) + " × solens"));
        info.Rows.Add(("Avstånd", s.DistLy.ToString(s.DistLy < 100 ? "0.0" : "N0", Sv) + " ljusår"));
        if (s.Spect.Length > 0) info.Rows.Add(("Spektraltyp", s.Spect));

        var (mass, kind, note) = StellarEvolution.Estimate(s);
        var follow = new Button
        {
            Style = (Style)FindResource("PrimaryButton"),
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = $"Följ {s.DisplayName} genom livet",
            ToolTip = $"Startar simulatorn med ≈ {mass.ToString("0.#", Sv)} solmassor"
        };
        // The mass and stage kind are captured here, so the button follows this star even after
        // another star is picked.
        follow.Click += (_, _) => FollowStar(mass, kind);
        var cta = new StackPanel();
        cta.Children.Add(follow);
        cta.Children.Add(new TextBlock
        {
            Text = $"Uppskattad massa ≈ {mass.ToString("0.#", Sv)} solmassor. {note}",
            Style = (Style)FindResource("Muted"),
            FontSize = 11.5,
            Margin = new Thickness(0, 6, 0, 0)
        });

        InfoRenderer.Render(PickedHost, info, false, _ => { }, cta);
        RightScroll.ScrollToTop();
    }

    private void FollowStar(double mass, StageKind kind)
    {
        // Uses the same rounding as MassSlider_ValueChanged, so the label and the track match the
        // slider.
        double m = mass < 1 ? Math.Round(mass, 2) : mass < 10 ? Math.Round(mass, 1) : Math.Round(mass);
        // Suppresses the slider handler, which would otherwise call SetMass with its own start
        // position before the one chosen below.
        _ready = false;
        MassSlider.Value = Math.Log10(m);
        _ready = true;
        var track = StellarEvolution.Track(m);
        int si = track.FindIndex(s => s.Kind == kind);
        // Falls back to the main sequence when the estimated kind is not in this track, and to the
        // first stage if neither exists. The +0.5 places the view mid-stage.
        if (si < 0) si = track.FindIndex(s => s.Kind == StageKind.MainSequence);
        SetPlaying(false);
        SetMass(m, Math.Max(0, si) + 0.5);
    }

    private void StarSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        FindStar();
        e.Handled = true;
    }
    private void StarSearch_Click(object sender, RoutedEventArgs e) => FindStar();
    private void ResetZoom_Click(object sender, RoutedEventArgs e) => Hr.ResetZoom();

    private void FindStar()
    {
        string q = StarSearch.Text.Trim();
        if (q.Length == 0) return;
        var stars = StarCatalog.Instance.Stars;
        // Tries an exact proper name first, then an exact Bayer name, then a proper-name prefix.
        // Only stars that can be plotted on the diagram are searched.
        var s = stars.FirstOrDefault(st => IsPlottable(st) && st.Proper.Equals(q, StringComparison.OrdinalIgnoreCase))
             ?? stars.FirstOrDefault(st => IsPlottable(st) && st.BayerName.Equals(q, StringComparison.OrdinalIgnoreCase))
             ?? stars.FirstOrDefault(st => IsPlottable(st) && st.Proper.StartsWith(q, StringComparison.OrdinalIgnoreCase));
        if (s == null)
        {
            MessageBox.Show($"Hittade ingen stjärna som heter \"{q}\" i diagrammet.\n\nPröva till exempel Betelgeuse, Rigel, Vega, Sirius eller Aldebaran.", AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Hr.FocusStar(s);
    }

    /// <summary>
    /// A star needs a positive, non-NaN luminosity, a positive distance and a B−V value to get a
    /// point on the diagram.
    /// </summary>
    internal static bool IsPlottable(Star s) => !double.IsNaN(s.Lum) && s.Lum > 0 && s.DistPc > 0 && !double.IsNaN(s.BV);

    // ---------- Jeansfysiken ----------
    private void Jeans_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { if (_ready) UpdateJeans(); }

    private void UpdateJeans()
    {
        double T = JTemp.Value;
        // The density slider is log10 of particles per cm³. Multiplying by 1e6 gives particles per
        // m³.
        double n = Math.Pow(10, JDens.Value) * 1e6;            // till per m³
        double M = Math.Pow(10, JMass.Value);

        const double G = 6.674e-11, kB = 1.380649e-23, mp = 1.6735e-27;
        const double mu = 2.33;                                 // molekylärt moln av väte och helium
        double rho = n * mu * mp;
        // Converts kilograms to solar masses by dividing by 1.989e30. For T = 10 K and 10⁴ cm⁻³, ρ
        // ≈ 3.9e-17 kg/m³, which gives about 5.4 M☉.
        double MJ = Math.Pow(5 * kB * T / (G * mu * mp), 1.5) * Math.Sqrt(3.0 / (4 * Math.PI * rho)) / 1.989e30;
        // Free-fall time in seconds is divided by 3.156e7 to give years. For the same cloud it
        // comes to about 340 000 years.
        double tff = Math.Sqrt(3.0 * Math.PI / (32 * G * rho)) / 3.156e7;

        JTempText.Text = $"{T:0} K ({T - 273.15:0} °C)";
        JDensText.Text = FormatPow(Math.Pow(10, JDens.Value)) + " molekyler/cm³";
        JMassText.Text = FormatPow(M) + " solmassor";
        // A mass exactly equal to the Jeans mass counts as stable.
        bool collapses = M > MJ;
        JResult.Text = collapses ? "Molnet kollapsar – stjärnor bildas!" : "Molnet är stabilt – trycket vinner";
        JResult.Foreground = (Brush)FindResource(collapses ? "GoodBrush" : "WarnBrush");
        JDetail.Text = $"Jeansmassan är {FormatPow(MJ)} solmassor. " +
            (collapses ? $"Molnet är {FormatPow(M / MJ)} gånger tyngre och faller ihop på ungefär {StellarEvolution.Years(tff)} (frifallstiden). Det splittras i många klumpar – en hel stjärnhop."
                       : $"Molnet behöver {FormatPow(MJ / M)} gånger mer massa, bli kallare eller tätare för att kollapsa. En stötvåg från en supernova kan pressa ihop det.");

        // UpdateJeans runs on every slider change, but the explanatory expander is added only
        // once.
        if (!_jeansDeepBuilt)
        {
            _jeansDeepBuilt = true;
            var sp = new StackPanel();
            InfoRenderer.AddRichText(sp,
                "James Jeans räknade 1902 ut när gravitationen vinner över gasens värmerörelse. " +
                "Lägesenergin måste vara större än rörelseenergin. Det ger Jeansmassan:\n\n" +
                "    M_J = (5kT / (G·μ·m_H))^(3/2) · (3 / (4πρ))^(1/2)\n\n" +
                "Varmare gas (större T) rör sig snabbare och står emot bättre – Jeansmassan växer. " +
                "Tätare gas (större ρ) gör gravitationen starkare – Jeansmassan minskar. Därför bildas stjärnor i de kallaste och tätaste molnen, som Orionnebulosan.\n\n" +
                "μ = 2,33 är medelmassan per partikel i ett moln av vätemolekyler och helium, uttryckt i väteatommassor.");
            JDeep.Children.Add(new Expander { Header = new TextBlock { Text = "Fördjupning – fysiken bakom", FontWeight = FontWeights.SemiBold, FontSize = 13 }, Content = sp, Margin = new Thickness(0, 10, 0, 0) });
        }
    }

    /// <summary>
    /// Values of a million or more are given in "miljoner", so 1e7 shows as "10 miljoner". Smaller
    /// values follow the same magnitude steps as FormatNum.
    /// </summary>
    private static string FormatPow(double x)
        => x >= 1e6 ? $"{x / 1e6:0.#} miljoner" : x >= 1000 ? (Math.Round(x / 10) * 10).ToString("N0", Sv) : x >= 10 ? x.ToString("0", Sv) : x >= 1 ? x.ToString("0.0", Sv) : x.ToString("0.00", Sv);
}
