/*
 * Code-behind for the exoplanet explorer, which fills its combo boxes and then turns the catalog
 * into a searchable, filtered and sorted list. Picking a planet in that list drives the system
 * drawing, the highlight in the scatter chart and the info panel. Clicking a dot in the chart only
 * fills a side panel, whose button leads back to the catalog through OpenInCatalog. The transit
 * and radial-velocity workshops turn slider values into physical results and explanatory text.
 * Every event handler checks _ready, so nothing is computed until the constructor has filled the
 * boxes, and RvPreset_Click clears the flag briefly to batch its own updates.
 */
using Astronomy.Astro;
using Astronomy.Infrastructure;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Astronomy.Views;

/// <summary>
/// Utforskaren av upptäckta exoplaneter: hela katalogen med filter och en vy över
/// den valda planetens system, statistikdiagrammet som visar vad metoderna hittar,
/// samt verkstäderna för transit- och radialhastighetsmetoderna.
/// </summary>
public partial class ExoplanetsView : UserControl
{
    /// <summary>
    /// RvPreset_Click also clears this flag for a moment, so its three slider assignments end in
    /// one UpdateRv instead of three.
    /// </summary>
    private bool _ready;          // blockerar byggarbete medan XAML initieras
    private bool _deepExpanded;   // kommer ihåg en öppnad fördjupning mellan val
    /// <summary>
    /// Set the first time each workshop adds its explanation expander, so later updates never add a
    /// second one.
    /// </summary>
    private bool _trDeepBuilt, _rvDeepBuilt;
    /// <summary>
    /// Swedish culture gives comma decimals and Swedish grouping in all numbers shown, and Swedish
    /// alphabetical order when sorting by name.
    /// </summary>
    static readonly CultureInfo Sv = new("sv-SE");

    public ExoplanetsView()
    {
        InitializeComponent();

        var all = ExoplanetCatalog.All;
        CountText.Text = all.Count.ToString("N0", Sv) + " bekräftade planeter · Open Exoplanet Catalogue";

        // The order of these entries is the index order that the filter switch in ApplyFilter
        // relies on, so adding or moving one means changing that switch too.
        foreach (var f in new[] { "Alla planeter", "I beboelig zon", "Jordlika och superjordar",
                                  "Gasjättar", "Transitmetoden", "Radialhastighet",
                                  "Direkt avbildning", "Mikrolinsning", "Närmast (inom 50 ljusår)" })
            FilterBox.Items.Add(f);
        // Setting an index here may raise change handlers, but _ready is still false, so they
        // return and the list is built only once, further down.
        FilterBox.SelectedIndex = 0;
        // These entries map to the sort switch in ApplyFilter by position in the same way.
        foreach (var s in new[] { "Närmast först", "Namn", "Nyast upptäckt",
                                  "Äldst upptäckt", "Minst först", "Störst först" })
            SortBox.Items.Add(s);
        SortBox.SelectedIndex = 0;
        // Items are added in StarTypes order, so the selected index can be used directly as an
        // index into StarTypes in UpdateTransit.
        foreach (var (name, _, _) in StarTypes) TrStar.Items.Add(name);
        TrStar.SelectedIndex = 0;   // solen

        // A click in the chart only fills the chart's own info panel and leaves the list selection
        // unchanged.
        Scatter.PlanetPicked += p => ShowScatterInfo(p);

        _ready = true;

        ApplyFilter();
        // Prefers TRAPPIST-1 e and otherwise falls back to the first planet in catalog order. Both
        // are in the list, because no search or filter is active yet, and the assignment raises
        // PlanetList_SelectionChanged.
        var first = all.FirstOrDefault(p => p.Name == "TRAPPIST-1 e") ?? all.FirstOrDefault();
        if (first != null) PlanetList.SelectedItem = first;

        // Builds the chart text and placeholder, then computes the first results of both
        // workshops, which also adds their expanders.
        BuildScatterText();
        UpdateTransit();
        UpdateRv();
    }

    /// <summary>
    /// Each page is visible only while its own tab is checked. The handler returns early while XAML
    /// is still loading, when the page fields may not be assigned yet.
    /// </summary>
    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        CatalogPage.Visibility = TabCatalog.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ScatterPage.Visibility = TabScatter.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TransitPage.Visibility = TabTransit.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RvPage.Visibility = TabRv.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    // ----- Katalogen -------------------------------------------------------

    private void Filter_Changed(object sender, RoutedEventArgs e) { if (_ready) ApplyFilter(); }

    /// <summary>
    /// Runs as a pipeline of text search, then category filter, then sort, then a bound list. An
    /// exception is logged and leaves the previous list in place.
    /// </summary>
    private void ApplyFilter()
    {
        try
        {
            IEnumerable<Exoplanet> q = ExoplanetCatalog.All;

            string text = SearchBox.Text.Trim();
            // Whitespace-only input means no text filter. Otherwise a case-insensitive match on
            // the planet name or on the host star name is enough.
            if (text.Length > 0)
                q = q.Where(p => p.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                              || p.Star.Contains(text, StringComparison.OrdinalIgnoreCase));

            // Index 0, or -1 when nothing is selected, keeps every planet. The Kind and Method
            // strings must match the catalog values exactly. DistLy <= 50 is false for NaN, so
            // planets without a known distance drop out of filter 8.
            q = FilterBox.SelectedIndex switch
            {
                1 => q.Where(p => p.InHabitableZone),
                2 => q.Where(p => p.Kind is "Jordlik stenplanet" or "Superjord"),
                3 => q.Where(p => p.Kind == "Gasjätte"),
                4 => q.Where(p => p.Method == "transit"),
                5 => q.Where(p => p.Method == "RV"),
                6 => q.Where(p => p.Method == "imaging"),
                7 => q.Where(p => p.Method == "microlensing"),
                8 => q.Where(p => p.DistLy <= 50),
                _ => q
            };

            // Name sort ignores case and follows Swedish order. Oldest-first drops planets with
            // Year 0 or less, while newest-first keeps them at the end. Size sorts use
            // LabelRadius, where a mass of 8 Earth masses gives a cube root of 2 as the radius,
            // and they drop planets with neither a radius nor a mass. The default sort places NaN
            // distances last.
            q = SortBox.SelectedIndex switch
            {
                1 => q.OrderBy(p => p.Name, StringComparer.Create(Sv, true)),
                2 => q.OrderByDescending(p => p.Year).ThenBy(p => p.Name),
                3 => q.Where(p => p.Year > 0).OrderBy(p => p.Year).ThenBy(p => p.Name),
                4 => q.Where(p => !double.IsNaN(LabelRadius(p))).OrderBy(LabelRadius),
                5 => q.Where(p => !double.IsNaN(LabelRadius(p))).OrderByDescending(LabelRadius),
                _ => q.OrderBy(p => double.IsNaN(p.DistPc) ? double.MaxValue : p.DistPc)
            };

            // Materialised once, so Count and Contains below do not run the query again.
            var list = q.ToList();
            // The current selection is read before the source is replaced and restored only if the
            // planet is still in the new list. Otherwise the list has no selection, and the detail
            // panels keep showing the previous planet, because the selection handler returns on a
            // non-planet.
            var remembered = PlanetList.SelectedItem;
            PlanetList.ItemsSource = list;
            ListCount.Text = list.Count.ToString("N0", Sv) + " planeter";

            if (remembered is Exoplanet p0 && list.Contains(p0))
                PlanetList.SelectedItem = p0;
        }
        catch (Exception ex)
        {
            Log.Error("Exoplanetlistan kunde inte filtreras", ex);
        }
    }

    /// <summary>
    /// Scrolls to the planet, draws its system, marks it in the chart and renders its info, with a
    /// fly button added when a journey exists.
    /// </summary>
    private void PlanetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PlanetList.SelectedItem is not Exoplanet p) return;
        PlanetList.ScrollIntoView(p);
        SystemView.Show(p);
        Scatter.Selected = p;

        try
        {
            WrapPanel? actions = null;
            // A null journey means no action panel, and Render receives null for it.
            var trip = Journey.ForExoSystem(p);
            if (trip != null)
            {
                actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 4) };
                var fly = new Button
                {
                    Content = "Flyg till " + p.Star,
                    Style = (Style)FindResource("PrimaryButton"),
                    ToolTip = "Res till stjärnan och se planeterna i sina banor"
                };
                // Positions are computed when the button is clicked, from a SkyFrame at the
                // current UTC time with the fixed values 59.33 and 18.07. Only its T is passed on.
                fly.Click += (_, _) => FlyWindow.Open(
                    trip,
                    SolarSystem.Compute(new SkyFrame(DateTime.UtcNow, 59.33, 18.07).T),
                    Window.GetWindow(this));
                actions.Children.Add(fly);
            }
            // The current expander state and a setter are passed in, so an opened deep section
            // stays open when the next planet is selected.
            InfoRenderer.Render(InfoHost, ObjectInfoBuilder.ForExoplanet(p),
                _deepExpanded, v => _deepExpanded = v, actions);
        }
        catch (Exception ex)
        {
            Log.Error("Exoplanetinformationen kunde inte visas", ex);
        }
    }

    /// <summary>Planetens etikettradie: jordradier om den är mätt, annars uppskattad ur
    /// massan.</summary>
    internal static double LabelRadius(Exoplanet p) =>
        !double.IsNaN(p.RadiusEarth) ? p.RadiusEarth
        : !double.IsNaN(p.MassEarth) ? Math.Cbrt(p.MassEarth) : double.NaN;

    /// <summary>Visar planeten i katalogen: rensar filtret vid behov, byter till
    /// katalogfliken och väljer planeten.</summary>
    private void OpenInCatalog(Exoplanet p)
    {
        // Only when the planet is missing from the shown list are the search and category cleared
        // and the filter reapplied, with the sort kept. The explicit call makes sure the planet is
        // in the list before it is selected.
        if (PlanetList.ItemsSource is IEnumerable<Exoplanet> shown && !shown.Contains(p))
        {
            SearchBox.Text = "";
            FilterBox.SelectedIndex = 0;
            ApplyFilter();
        }
        TabCatalog.IsChecked = true;            // Tab_Checked synkar sidorna
        // Raises PlanetList_SelectionChanged, which scrolls to the planet and updates every panel.
        PlanetList.SelectedItem = p;
    }

    // ----- Statistiken -----------------------------------------------------

    private void Axis_Checked(object sender, RoutedEventArgs e)
    {
        // The chart's ShowRadius follows the AxisRadius button.
        if (_ready) Scatter.ShowRadius = AxisRadius.IsChecked == true;
    }

    /// <summary>
    /// Called once from the constructor. It also adds the placeholder that stays until a dot is
    /// clicked.
    /// </summary>
    private void BuildScatterText()
    {
        ScatterText.Children.Clear();
        InfoRenderer.AddRichText(ScatterText, "Varje prick är en planet, färgad efter hur den hittades. Solsystemets planeter är gula ringar.\n\nSe hur metoderna hittar olika sorters planeter: transitmetoden (blå) hittar framför allt planeter nära sin stjärna – ju närmare, desto större chans att banan råkar gå rakt framför stjärnan sett från oss, och desto oftare sker passagen. Radialhastighet (orange) hittar tunga planeter, eftersom de drar mest i stjärnan. Direkt avbildning (rosa) ser bara unga, heta jättar långt från sin stjärna.\n\nDet kallas urvalseffekter: diagrammet visar vad vi kan upptäcka, inte hur planetsystem i allmänhet ser ut. En kopia av vårt solsystem skulle vara mycket svår att hitta med dagens teknik – jorden ligger i ett nästan tomt hörn.\n\nKlicka på en prick för att se planeten.");
        ScatterInfo.Children.Add(new TextBlock
        {
            Text = "Ingen planet vald", Style = (Style)FindResource("Muted"), FontSize = 13
        });
    }

    private void ShowScatterInfo(Exoplanet p)
    {
        var button = new Button
        {
            Content = "Visa systemet",
            Style = (Style)FindResource("PrimaryButton"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 0, 0)
        };
        // The captured planet is opened in the catalog, switching tabs and clearing filters if
        // needed.
        button.Click += (_, _) => OpenInCatalog(p);

        // Här visas planetens uppgifter utan fördjupningen, med knappen till katalogen.
        var trimmed = ObjectInfoBuilder.ForExoplanet(p);
        // The deep section is removed, and the fixed false plus a no-op setter keep this panel
        // from changing the catalog's _deepExpanded.
        trimmed.Deep.Clear();
        InfoRenderer.Render(ScatterInfo, trimmed, false, _ => { }, button);
    }

    // ----- Verkstäderna ----------------------------------------------------

    private static readonly (string Name, double Mass, double T)[] StarTypes =
    {
        ("Solen (G2V, 5 772 K)", 1.0, 5772),
        ("Röd dvärg som TRAPPIST-1 (M8, 2 560 K)", 0.12, 2560),
        ("Röd dvärg (M3, 3 400 K)", 0.40, 3400),
        ("Orange dvärg (K2, 5 000 K)", 0.75, 5000),
        ("Vit stjärna (A0, 9 600 K)", 2.4, 9600),
    };

    private void Transit_Changed(object sender, RoutedEventArgs e)
    {
        if (_ready) UpdateTransit();
    }

    private void TrPreset_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds a radius in Earth radii in invariant format. The slider works in log10, so a
        // Tag of "10" gives the value 1.
        if (sender is Button { Tag: string s } && double.TryParse(s,
                NumberStyles.Float, CultureInfo.InvariantCulture, out double r))
            TrRadius.Value = Math.Log10(r);
    }

    private void UpdateTransit()
    {
        // Slider value 0 means 1 Earth radius and value 1 means 10 Earth radii.
        double r = Math.Pow(10, TrRadius.Value);
        // Math.Max guards against index -1 when no star is selected. Index 0 is the sun entry.
        var (_, starMass, starT) = StarTypes[Math.Max(0, TrStar.SelectedIndex)];
        double impact = TrImpact.Value;

        // Must run before Transit.K and Transit.Depth are read below, since they reflect this
        // call.
        Transit.Set(r, starMass, starT, impact);

        TrRadiusText.Text = r.ToString(r < 10 ? "0.00" : "0.0", Sv) + " jordradier";
        // Above 1 + K the planet's disc clears the star completely. With K = 0.1, for example, the
        // label reads "missar stjärnan" from an impact of 1.1.
        TrImpactText.Text = impact < 0.05 ? "mitt över" :
                            impact > 1 + Transit.K ? "missar stjärnan"
                            : impact.ToString("0.00", Sv);

        double k = Transit.K;
        // Shows the theoretical depth k² next to the simulated one. For the Earth in front of the
        // sun, k² is about 0.000084, so four decimals are used and the display reads 0.0084 %.
        TrResult.Text = Transit.Depth <= 0
            ? "Planeten passerar ovanför stjärnan sett från oss – ingen transit. Bara banor som råkar ligga nästan i vår synlinje ger transiter."
            : $"Rp / R★ = {k.ToString("0.0000", Sv)}\nDjup ≈ (Rp/R★)² = {(k * k * 100).ToString(k * k < 0.001 ? "0.0000" : "0.000", Sv)} %\nUppmätt i simuleringen: {(Transit.Depth * 100).ToString(Transit.Depth < 0.001 ? "0.0000" : "0.000", Sv)} %" +
              (impact > 0.7 ? "\nPlaneten går nära kanten där stjärnan är mörkare – därför blir djupet mindre." : "");

        if (!_trDeepBuilt)
        {
            _trDeepBuilt = true;
            var infoBox = new StackPanel();
            InfoRenderer.AddRichText(infoBox, "Hur mycket ljuset minskar beror på hur stor del av stjärnskivan planeten täcker:\n\n    djup ≈ (R_planet / R★)²\n\nJupiter framför solen ger 1 %, jorden bara 0,0084 % – som en mygga framför en strålkastare. Pröva jorden framför en röd dvärg: stjärnan är så liten att samma planet ger ett mycket större djup. Därför har man hittat många jordstora planeter runt röda dvärgar, som TRAPPIST-1.\n\nRandförmörkning: stjärnans kant ser mörkare ut, eftersom vi där ser in i svalare, högre lager. Det ger ljuskurvan dess rundade botten.\n\nSannolikheten att en slumpvis lutad bana ger transit är ungefär R★ / a. För jorden sett från en annan stjärna är den bara 0,5 %. Därför bevakade Kepler-teleskopet 150 000 stjärnor samtidigt i fyra år.\n\nNär planeten passerar kan stjärnljuset också gå genom planetens atmosfär. James Webb-teleskopet har på så sätt mätt koldioxid, vatten och andra molekyler i exoplaneters atmosfärer.");
            TrDeep.Children.Add(new Expander
            {
                Header = new TextBlock { Text = "Fördjupning – fysiken bakom", FontWeight = FontWeights.SemiBold, FontSize = 13 },
                Content = infoBox,
                Margin = new Thickness(0, 14, 0, 0)
            });
        }
    }

    private void Rv_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_ready) UpdateRv();
    }

    /// <summary>
    /// Tag is "mass;distance;star mass", in Earth masses, AU and solar masses. Mass and distance go
    /// to log10 sliders and star mass to a linear one. A malformed Tag throws from double.Parse.
    /// </summary>
    private void RvPreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string s }) return;
        var parts = s.Split(';').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        _ready = false;
        RvMass.Value = Math.Log10(parts[0]);
        RvDist.Value = Math.Log10(parts[1]);
        RvStar.Value = parts[2];
        _ready = true;
        UpdateRv();
    }

    private void UpdateRv()
    {
        double mp = Math.Pow(10, RvMass.Value);   // i jordmassor
        double a = Math.Pow(10, RvDist.Value);     // i AU
        double ms = RvStar.Value;                  // solmassor

        // Kepler's third law in years, AU and solar masses. Jupiter at a = 5.2 around ms = 1 gives
        // P ≈ 11.86 years, and K = 28.43 × 1 × 11.86^(−1/3) ≈ 12.5 m/s.
        double p = Math.Sqrt(a * a * a / ms);      // år
        double k = 28.43 * (mp / Exoplanet.EarthMassesPerJupiter) * Math.Pow(ms, -2.0 / 3.0) * Math.Pow(p, -1.0 / 3.0);

        // Passes the computed amplitude to the Rv chart.
        Rv.K = k;

        // From 300 Earth masses upward, the mass is shown in Jupiter masses.
        RvMassText.Text = mp >= 300
            ? (mp / Exoplanet.EarthMassesPerJupiter).ToString("0.00", Sv) + " Jupitermassor"
            : mp.ToString(mp < 10 ? "0.00" : "0", Sv) + " jordmassor";
        RvDistText.Text = a.ToString(a < 0.1 ? "0.000" : "0.00", Sv) + " AU";
        RvStarText.Text = ms.ToString("0.00", Sv) + " solmassor";

        // Below 0.05 years the period is shown in days with one decimal, below 2 years in whole
        // days, and otherwise in years.
        string period = p < 0.05 ? (p * 365.25).ToString("0.0", Sv) + " dygn"
            : p < 2 ? (p * 365.25).ToString("0", Sv) + " dygn"
            : p.ToString("0.0", Sv) + " år";

        // The verdict thresholds are 1 m/s and 0.1 m/s on K.
        string verdict = k >= 1 ? "Mätbart med dagens bästa spektrografer (HARPS, ESPRESSO når under 1 m/s)."
            : k >= 0.1 ? "Mycket svårt – på gränsen för de allra bästa instrumenten. Stjärnans egen aktivitet stör mer än så."
            : "För litet för dagens instrument.";

        // Multiplying by 3.6 converts m/s to km/h.
        RvResult.Text = $"Omloppstid P = √(a³/M★) = {period}\nStjärnans hastighet K ≈ {Fmt(k)} m/s ({Fmt(k * 3.6)} km/h)\n" + verdict;

        if (!_rvDeepBuilt)
        {
            _rvDeepBuilt = true;
            var infoBox = new StackPanel();
            InfoRenderer.AddRichText(infoBox, "Planeten och stjärnan går runt den gemensamma tyngdpunkten. Rörelsemängden är lika stor åt båda hållen, så M★·v★ = M_p·v_p – en tung stjärna rör sig mycket långsamt. Ur Keplers och Newtons lagar följer (för cirkulär bana sedd från sidan):\n\n    K = 28,4 m/s · (M_p / M_J) · (M★ / M☉)^(−2/3) · (P / 1 år)^(−1/3)\n\nHastigheten mäts med dopplereffekten: ljuset från en stjärna som närmar sig pressas ihop mot blått, och från en som avlägsnar sig sträcks det mot rött:\n\n    Δλ / λ = v / c\n\nMed v = 12,5 m/s (Jupiter–solen) blir förskjutningen 4 · 10⁻⁸ av våglängden – en tusendel av en atoms storlek på spektrografens detektor. Därför mäter man tusentals linjer samtidigt och kalibrerar mot laserfrekvenskammar.\n\nMichel Mayor och Didier Queloz hittade 1995 den första planeten runt en solliknande stjärna, 51 Pegasi b, med den här metoden och fick Nobelpriset i fysik 2019.\n\nVi vet inte hur banan lutar, så metoden ger minimimassan M·sin i.");
            RvDeep.Children.Add(new Expander
            {
                Header = new TextBlock { Text = "Fördjupning – fysiken bakom", FontWeight = FontWeights.SemiBold, FontSize = 13 },
                Content = infoBox,
                Margin = new Thickness(0, 14, 0, 0)
            });
        }
    }

    /// <summary>
    /// Fewer decimals as the value grows. For example, 12.47 gives "12,5", 0.09 gives "0,09" and
    /// 0.0009 gives "0,0009".
    /// </summary>
    private static string Fmt(double v) => v switch
    {
        >= 100 => v.ToString("N0", Sv),
        >= 1 => v.ToString("0.0", Sv),
        >= 0.01 => v.ToString("0.00", Sv),
        _ => v.ToString("0.0000", Sv)
    };
}
