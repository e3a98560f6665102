/*
 * Code-behind for a control with four tabbed views: a logarithmic zoom through sizes, a timeline
 * of cosmic epochs, an expansion diagram and a galaxy rotation curve. Each view pairs a canvas
 * with a text panel. Sliders and the checkbox push values into the canvases (Scale, Expansion,
 * Rotation), then rebuild the Swedish text from values the canvases compute. The constructor wires
 * the zoom timer and the timeline selection and builds the static extras. It then sets _ready and
 * fills every panel once, because handlers that ran while the XAML loaded returned early.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Astronomy.Astro;
using Astronomy.Controls;

namespace Astronomy.Views;

public partial class CosmosView : UserControl
{
    /// <summary>
    /// Stays false until the constructor has built everything. WPF can raise ValueChanged and
    /// Checked while InitializeComponent is still applying XAML values, when other named elements
    /// may not exist yet. Handlers that touch other controls check this flag first.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// All numbers are formatted with Swedish conventions. For example, 13.97 prints as "14,0", and
    /// N0 groups thousands the Swedish way.
    /// </summary>
    private static readonly CultureInfo Sv = new("sv-SE");
    /// <summary>
    /// Drives the "travel outward" animation. Each 30 ms tick adds 0.025 to the slider, which is
    /// about 0.83 decades of width per second.
    /// </summary>
    private readonly DispatcherTimer _travel = new() { Interval = TimeSpan.FromMilliseconds(30) };

    public CosmosView()
    {
        InitializeComponent();

        _travel.Tick += (_, _) =>
        {
            // Math.Min on the next line clamps the last step to exactly Maximum. That guarantees
            // this stop test is reached, so the timer cannot run forever.
            if (ScaleSlider.Value >= ScaleSlider.Maximum - 0.001) { StopTravel(); return; }
            ScaleSlider.Value = Math.Min(ScaleSlider.Maximum, ScaleSlider.Value + 0.025);
        };
        Timeline.SelectionChanged += ShowEpoch;
        // Stops the animation when the view is hidden, so the timer does not keep moving a slider
        // nobody sees.
        IsVisibleChanged += (_, _) => { if (!IsVisible) StopTravel(); };

        AddDeep(ExpDeep,
            "Edwin Hubble mätte 1929 avstånden till galaxer med cepheider och jämförde med Vesto Sliphers rödförskjutningar. Sambandet blev Hubbles lag:\n\n" +
            "    v = H₀ · d\n\n" +
            "Det betyder inte att vi är i centrum. Om rymden själv växer likformigt ser varje observatör alla andra fly – snabbare ju längre bort. Det visar rutnätet till höger: klicka på vilken galax som helst.\n\n" +
            "Spolar man filmen baklänges möts allt i en punkt. Tiden dit är ungefär 1/H₀:\n\n" +
            "    t ≈ 1 / H₀ = 977,8 / H₀ miljarder år   (H₀ i km/s/Mpc)\n\n" +
            "Med H₀ = 70 blir det ≈ 14 miljarder år, nära den uppmätta åldern 13,8 miljarder år (som räknar med att expansionen först bromsades och sedan accelererade).\n\n" +
            "Hubblespänningen: mätningar av närliggande galaxer ger H₀ ≈ 73, medan bakgrundsstrålningen ger 67,4. Skillnaden är större än mätfelen – kanske ett tecken på ny fysik. Det är en av kosmologins stora olösta frågor just nu.\n\n" +
            "1998 upptäckte två forskarlag (bland dem Saul Perlmutter, Brian Schmidt och Adam Riess) med supernovor att expansionen accelererar. De fick Nobelpriset 2011.");
        AddDeep(DarkDeep,
            "I ett solsystem går de yttre planeterna långsammare, eftersom nästan all massa sitter i mitten (Kepler: v ∝ 1/√r). Om galaxens massa satt där stjärnorna och gasen syns borde de yttre stjärnorna gå långsammare på samma sätt. Vera Rubin mätte på 1970-talet att kurvorna i stället är platta. Farten säger hur mycket massa som finns innanför:\n\n" +
            "    M(r) = v² · r / G\n\n" +
            "Med v = 220 km/s och r = 50 000 ljusår blir det ≈ 2 · 10¹¹ solmassor – mycket mer än stjärnorna och gasen. Fritz Zwicky såg samma sak redan 1933 i Comahopen.\n\n" +
            "Mörk materia märks bara genom gravitationen: den lyser inte, absorberar inte ljus och har inte hittats i några partikelexperiment ännu. Den syns också i gravitationslinser och i bakgrundsstrålningens mönster.\n\n" +
            "Mörk energi är något annat: en egenskap hos själva rymden som får expansionen att accelerera. Vad den är vet ingen.");

        // The bar is built here, but _ready is set only after it. The four Update/Show calls then
        // fill the panels that were skipped during loading.
        BuildCompositionBar();
        _ready = true;
        UpdateScaleText();
        ShowEpoch(Timeline.Selected);
        UpdateH0();
        UpdateDark();
    }

    // ====================================================================
    // klickbar fördjupning
    // ====================================================================

    private static void AddDeep(Panel host, string text)
    {
        // The explanation goes inside an Expander, which starts collapsed, so the long text
        // appears only when the reader opens it.
        var inner = new StackPanel();
        InfoRenderer.AddRichText(inner, text);
        var exp = new Expander
        {
            Header = new TextBlock
            {
                Text = "Fördjupning – fysiken bakom",
                FontWeight = FontWeights.SemiBold, FontSize = 13,
            },
            Content = inner,
            Margin = new Thickness(0, 14, 0, 0),
        };
        host.Children.Add(exp);
    }

    // ====================================================================
    // vyerna
    // ====================================================================

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // The initially checked tab raises Checked during InitializeComponent, before the canvases
        // and panels can be relied on.
        if (!_ready) return;
        StopTravel();
        // Each canvas and its text panel are shown or collapsed together. An IsChecked of null
        // counts as unchecked.
        Show(Scale, ScalePanel, TabScale.IsChecked == true);
        Show(Timeline, BigBangPanel, TabBigBang.IsChecked == true);
        Show(Expansion, ExpansionPanel, TabExpansion.IsChecked == true);
        Show(Rotation, DarkPanel, TabDark.IsChecked == true);
    }

    private static void Show(UIElement canvas, UIElement panel, bool on)
    {
        canvas.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        panel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------- skalan

    private void ScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        // The slider value is the base-10 logarithm of the visible width, in the same unit as the
        // landmarks' DiameterM.
        Scale.LogWidth = ScaleSlider.Value;
        UpdateScaleText();
    }

    private void UpdateScaleText()
    {
        double w = Math.Pow(10, ScaleSlider.Value);
        // Takes the last landmark in list order whose diameter fits within the width plus 5 %. If
        // none fits, the first landmark is used. Example: value 7.3 gives w ≈ 2.0e7, so any
        // landmark up to about 2.09e7 qualifies.
        var l = ScaleCanvas.Landmarks.LastOrDefault(x => x.DiameterM <= w * 1.05)
                ?? ScaleCanvas.Landmarks[0];
        ScaleTitle.Text = l.Name;
        ScaleText.Text = $"{l.About}\n\nBildens bredd: {ScaleCanvas.FormatLength(w)}. Ljuset tar {ScaleCanvas.LightTime(w)} att korsa den.";
    }

    private void Travel_Click(object sender, RoutedEventArgs e)
    {
        // The same button both starts and stops the animation.
        if (_travel.IsEnabled) { StopTravel(); return; }
        // A finished journey restarts from the smallest scale instead of stopping on the first
        // tick. This threshold is looser than the tick's 0.001, so values just short of Maximum
        // also rewind.
        if (ScaleSlider.Value >= ScaleSlider.Maximum - 0.01) ScaleSlider.Value = ScaleSlider.Minimum;
        _travel.Start();
        TravelButton.Content = "Stanna";
    }

    private void StopTravel()
    {
        _travel.Stop();
        TravelButton.Content = "Res ut";
    }

    private void Home_Click(object sender, RoutedEventArgs e)
    {
        StopTravel();
        // Width 10^7.3 ≈ 2.0e7. Setting Value raises ValueChanged, which updates both the canvas
        // and the text.
        ScaleSlider.Value = 7.3;
    }

    // ------------------------------------------------------------- big bang

    private void ShowEpoch(int i)
    {
        // The index is used directly with no bounds check, so it must come from a valid position
        // in Epochs.
        var ep = TimelineCanvas.Epochs[i];
        // Clearing first makes each selection replace the previous card rather than stacking
        // cards.
        EpochHost.Children.Clear();

        var info = new ObjectInfo
        {
            Title = ep.Name,
            Subtitle = $"{FormatTime(ep.Seconds)} efter Big Bang",
            Accent = Color.FromRgb(0x22, 0xD3, 0xEE),
            Description = ep.Text,
        };
        info.Rows.Add(("Temperatur", ep.Temperature));

        // Extra sections are matched by the exact epoch name. Epochs not listed get only the
        // title, subtitle, temperature and description.
        switch (ep.Name)
        {
            case "Universum blir genomskinligt":
                info.Deep.Add(("Den kosmiska bakgrundsstrålningen",
                    "Ljuset från det här ögonblicket har färdats i 13,8 miljarder år. Under tiden har rymden vuxit 1 100 gånger, och ljusets våglängd har sträckts lika mycket. Temperaturen följer\n\n" +
                    "    T = 2,725 K · (1 + z)     (z = 1 100 ger ≈ 3 000 K)\n\n" +
                    "I dag är strålningen 2,725 K. Wiens lag ger toppen vid λ = 2,898 mm·K / 2,725 K = 1,06 mm – mikrovågor. Arno Penzias och Robert Wilson hittade den av en slump 1965 som ett envist brus i en antenn, och fick Nobelpriset 1978. Satelliterna COBE, WMAP och Planck har kartlagt små variationer på en hundratusendel – fröna till alla galaxer."));
                break;
            case "De första atomkärnorna":
                info.Deep.Add(("Big Bang-nukleosyntesen",
                    "Neutroner sönderfaller med en halveringstid på ≈ 10 minuter, så det var bråttom. När temperaturen sjunkit under ≈ 10⁹ K kunde deuterium överleva, och nästan alla kvarvarande neutroner hamnade i helium-4. Med en neutron på sju protoner blir massandelen helium\n\n" +
                    "    Y = 2·(n/p) / (1 + n/p) = 2·(1/7) / (1 + 1/7) = 0,25\n\n" +
                    "– precis vad vi mäter i de äldsta stjärnorna och gasmolnen."));
                break;
            case "I dag":
                info.Deep.Add(("Hur vet vi åldern?",
                    "Flera oberoende metoder ger samma svar: universums expansion (Hubblekonstanten och bakgrundsstrålningens mönster ger 13,8 miljarder år), de äldsta klotformiga stjärnhoparna (12–13 miljarder år, se Stjärnors liv) och de äldsta vita dvärgarnas avsvalning."));
                break;
            case "Inflationen":
                info.Deep.Add(("Varför tror man på inflationen?",
                    "Bakgrundsstrålningen har samma temperatur åt alla håll med en hundratusendels noggrannhet – även från områden som aldrig hunnit utbyta ljus med varandra. Inflationen förklarar det: de var i kontakt före den snabba expansionen. Den förklarar också varför rymden är så nära platt."));
                break;
        }

        // Renders the card into the just-cleared host. The callback ignores its argument.
        InfoRenderer.Render(EpochHost, info, true, _ => { }, null);
    }

    /// <summary>
    /// Picks a unit by magnitude, with 3.156e7 seconds per year. Examples: 1e-32 gives "10^-32
    /// sekunder", 180 gives "3 minuter", 1.2e13 gives "380 000 år", and 4.35e17 gives "13,8
    /// miljarder år".
    /// </summary>
    private static string FormatTime(double s)
    {
        // Below a millisecond, only the rounded power of ten is shown.
        if (s < 0.001) return "10^" + Math.Log10(s).ToString("0", Sv) + " sekunder";
        if (s < 60) return s.ToString("0.##", Sv) + " sekunder";
        if (s < 3_600) return (s / 60).ToString("0", Sv) + " minuter";
        if (s < 3.156e13) return (s / 3.156e7).ToString("N0", Sv) + " år";
        if (s < 3.156e16) return (s / 3.156e7 / 1e6).ToString("N0", Sv) + " miljoner år";
        return (s / 3.156e7 / 1e9).ToString("0.#", Sv) + " miljarder år";
    }

    // ------------------------------------------------------------- expansion

    private void H0Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_ready) UpdateH0();
    }

    private void UpdateH0()
    {
        // Rounded to a whole number so the canvas, the label and the computed age all use the same
        // value.
        double h0 = Math.Round(H0Slider.Value);
        Expansion.H0 = h0;
        H0Text.Text = h0.ToString("0", Sv) + " km/s per Mpc";
        // 977.8 converts 1/H₀ from km/s/Mpc into billions of years. H₀ = 70 gives 13.97, shown as
        // "14,0".
        double age = 977.8 / h0;
        // The fitted value comes from the canvas's own cluster data and does not change with the
        // slider, so readers can compare their choice against it.
        double fit = ExpansionCanvas.FitH0();
        // The last line is simply H₀ × 100 Mpc. For example, 70 gives "7 000 km/s".
        H0Result.Text =
            $"Universums ålder ≈ 1/H₀ = 977,8 / {h0.ToString("0", Sv)} = {age.ToString("0.0", Sv)} miljarder år.\n" +
            $"Bästa linjen genom galaxhoparna (streckad) ger H₀ ≈ {fit.ToString("0", Sv)}.\n" +
            $"En galax 100 Mpc (326 miljoner ljusår) bort flyr med {(h0 * 100).ToString("N0", Sv)} km/s.";
    }

    // ------------------------------------------------------------- mörk materia

    private void DarkCheck_Click(object sender, RoutedEventArgs e)
    {
        // Click, unlike Checked, is raised only by user action, so this handler needs no _ready
        // guard.
        Rotation.DarkMatter = DarkCheck.IsChecked == true;
        UpdateDark();
    }

    private void UpdateDark()
    {
        // Every figure here is taken at this one outer radius. The inner comparison uses 8 kpc.
        const double r = 25;   // kpc, dvs ≈ 82 000 ljusår
        // vis is always the visible-matter speed. tot follows the control's current DarkMatter
        // setting, so the two differ only when dark matter is on.
        double vis = RotationCanvas.VVisible(r);
        double tot = Rotation.VTotal(r);
        double inner = Rotation.VTotal(8);
        // M = v²r/G med G = 4,302·10⁻⁶ kpc·(km/s)²/M☉
        double mVis = vis * vis * r / 4.302e-6;
        // Visible and halo speeds are added in quadrature, since v² scales with enclosed mass over
        // r and the masses add. This ignores the checkbox, so the mass comparison is always shown.
        // Example: v = 220 at 25 kpc gives 220²·25/4.302e-6 ≈ 2.8e11, shown as "28 · 10¹⁰".
        double vFull = Math.Sqrt(RotationCanvas.VVisible(r) * RotationCanvas.VVisible(r) +
                                 RotationCanvas.VHalo(r) * RotationCanvas.VHalo(r));
        double mFull = vFull * vFull * r / 4.302e-6;

        // The first paragraph depends on the checkbox; the mass line after it is the same in both
        // cases.
        DarkResult.Text = (Rotation.DarkMatter
            ? $"Stjärnan längst ut (gul och röd ring: 26 000 och 82 000 ljusår från centrum) går {tot.ToString("0", Sv)} km/s – nästan lika fort som den inre ({inner.ToString("0", Sv)} km/s). Så ser det ut i verkligheten."
            : $"Utan mörk materia skulle stjärnan längst ut gå bara {vis.ToString("0", Sv)} km/s, mot {inner.ToString("0", Sv)} km/s längre in. De vita prickarna – mätningarna – stämmer inte.") +
            $"\n\nMassa innanför 82 000 ljusår: synlig ≈ {(mVis / 1e10).ToString("0", Sv)} · 10¹⁰ M☉, total enligt farten ≈ {(mFull / 1e10).ToString("0", Sv)} · 10¹⁰ M☉.";
    }

    // ------------------------------------------------------------- stapeldiagram

    private void BuildCompositionBar()
    {
        // The shares sum to 100, and the legend below reuses these rows in the same order.
        var segs = new (string Name, double Pct, Color C, string Note)[]
        {
            ("Mörk energi", 68.3, Color.FromRgb(0x46, 0x78, 0xDC), "Får expansionen att accelerera"),
            ("Mörk materia", 26.8, Color.FromRgb(0xA7, 0x8B, 0xFA), "Märks bara genom gravitationen"),
            ("Vanlig materia", 4.9, Color.FromRgb(0xFA, 0xCC, 0x15), "Allt vi kan se: stjärnor, gas, planeter, du"),
        };
        // Star-sized columns make each segment's width proportional to its percentage.
        var bar = new Grid { Height = 22, Margin = new Thickness(0, 0, 0, 10) };
        foreach (var s in segs)
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(s.Pct, GridUnitType.Star) });
        for (int i = 0; i < segs.Length; i++)
        {
            // CornerRadius runs top-left, top-right, bottom-right, bottom-left. Only the first
            // segment rounds its left end and only the last its right end, so the bar looks like
            // one rounded shape.
            var b = new Border
            {
                Background = new SolidColorBrush(segs[i].C),
                CornerRadius = new CornerRadius(i == 0 ? 6 : 0, i == segs.Length - 1 ? 6 : 0, i == segs.Length - 1 ? 6 : 0, i == 0 ? 6 : 0),
            };
            Grid.SetColumn(b, i);
            bar.Children.Add(b);
        }
        CompositionHost.Children.Add(bar);
        // One legend row per segment, with a dot in the segment's colour followed by the wrapping
        // text.
        foreach (var s in segs)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var dot = new Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(s.C), Margin = new Thickness(0, 4, 8, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            row.Children.Add(dot);
            row.Children.Add(new TextBlock
            {
                Text = $"{s.Name} {s.Pct.ToString("0.0", Sv)} % – {s.Note}",
                TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
            });
            CompositionHost.Children.Add(row);
        }
        // FindResource throws if no "Muted" style is reachable from this control.
        CompositionHost.Children.Add(new TextBlock
        {
            Text = "Enligt Planck-satellitens mätningar (2018).",
            Style = (Style)FindResource("Muted"), FontSize = 11.5, Margin = new Thickness(0, 6, 0, 0),
        });
    }
}
