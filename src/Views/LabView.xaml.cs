/*
 * Code-behind for a four-tab physics lab page: orbits, blackbody radiation, spectral lines with
 * redshift, and surface gravity on various bodies. The constructor adds explanatory expanders and
 * preset buttons, sets `_ready`, and then refreshes every tab once. After that, slider, checkbox
 * and text handlers push values into the canvas controls (Gravity, Blackbody, Spectrum) and
 * rebuild the Swedish result text. Gravity also reports back through `StateChanged`, which is
 * rate-limited and shown as a table. All numbers are formatted with the Swedish culture in `Sv`.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astronomy.Astro;
using Astronomy.Controls;

namespace Astronomy.Views;

public partial class LabView : UserControl
{
    /// <summary>
    /// Stays false until the constructor has wired everything, so handlers fired while the page is
    /// still being built return early instead of touching half-initialised state.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Guards against launching the orbit twice, since `Loaded` can fire again when the control is
    /// re-attached to the visual tree.
    /// </summary>
    private bool _gravityStarted;
    /// <summary>
    /// Set only inside `SetZ`, so the slider change it causes does not recompute `Spectrum.Z` from
    /// the slider's squared scale and overwrite the exact preset value.
    /// </summary>
    private bool _settingZ;
    /// <summary>
    /// Starts at `MinValue` so the very first orbit state is always shown.
    /// </summary>
    private DateTime _lastState = DateTime.MinValue;
    /// <summary>
    /// Swedish culture: comma decimal separator and space-grouped thousands, e.g. 5770 with "N0"
    /// becomes "5 770".
    /// </summary>
    static readonly CultureInfo Sv = new("sv-SE");

    public LabView()
    {
        InitializeComponent();

        // Orbit updates are throttled to one every 120 ms to limit table rebuilds. A crash
        // bypasses the throttle so the final "kraschade" state is never swallowed.
        Gravity.StateChanged += st =>
        {
            if ((DateTime.UtcNow - _lastState).TotalMilliseconds < 120 && !st.Crashed) return;
            _lastState = DateTime.UtcNow;
            ShowOrbitState(st);
        };
        Loaded += (_, _) =>
        {
            if (_gravityStarted) return;
            _gravityStarted = true;
            // 2π AU/year × 4.7406 ≈ 29.8 km/s, which is Earth's circular-orbit speed at 1 AU
            // around one solar mass.
            Gravity.Launch(1.0, 2 * Math.PI);
        };

        // Fördjupningar
        AddDeep(GDeep, @"Newtons gravitationslag (1687) säger att två kroppar drar i varandra med en kraft som avtar med kvadraten på avståndet:

    F = G · M · m / r²

Kraften pekar alltid mot stjärnan (orange pil), men kroppen har också fart i sidled (blå pil). Den faller hela tiden mot stjärnan – men missar. Det är vad en bana är.

För en cirkelbana måste gravitationen precis räcka till att böja banan:

    v_cirkel = √(G·M / r)     (jorden: 29,8 km/s)

Har kroppen √2 gånger så hög fart räcker gravitationen aldrig till att vända den – den flyr:

    v_flykt = √(2·G·M / r)     (från jordens bana: 42,1 km/s)

Energin avgör banans form: negativ total energi ger en ellips (bunden), noll en parabel och positiv en hyperbel.

Keplers tre lagar (1609–1619), som Newton sedan kunde härleda:
1. Banorna är ellipser med solen i ena brännpunkten.
2. En linje från solen till planeten sveper över lika stora ytor på lika lång tid – planeten går fortast närmast solen. De färgade ytorna visar det: varje yta sveps på en tolftedels år.
3. P² = a³ / M – omloppstiden beror bara på banans storlek och stjärnans massa.

Lag 2 är egentligen att rörelsemängdsmomentet bevaras, eftersom kraften alltid pekar mot stjärnan.");

        // Presets span body heat to hot O stars. The temperature slider works in log10(T), so each
        // button stores the logarithm.
        var presets = new (string Label, double T)[]
        {
            ("Människa 310 K", 310), ("Glödlampa 2 800 K", 2800), ("Röd dvärg 3 000 K", 3000),
            ("Solen 5 772 K", 5772), ("Sirius 9 940 K", 9940), ("Rigel 12 100 K", 12100), ("O-stjärna 40 000 K", 40000)
        };
        foreach (var (label, t) in presets)
        {
            var b = new Button { Content = label, Style = (Style)FindResource("GhostButton"), Padding = new Thickness(6, 2, 6, 2), FontSize = 12 };
            // E.g. 5772 K sets the slider to 3.7613; `UpdateBlackbody` raises it back to 10^x and
            // rounds to 5770 K.
            b.Click += (_, _) => BbTemp.Value = Math.Log10(t);
            BbPresets.Children.Add(b);
        }
        AddDeep(BbDeep, @"En svart kropp tar upp all strålning som träffar den och strålar ut enbart efter sin temperatur. Stjärnor är nästan svarta kroppar. Max Planck fann formeln år 1900 – och för att få den att stämma måste han anta att ljus sänds ut i små energipaket, kvanta. Det blev början på kvantfysiken:

    B(λ, T) = (2hc² / λ⁵) · 1 / (e^(hc / λkT) − 1)

Wiens förskjutningslag ger var toppen ligger:

    λmax = 2 898 µm·K / T

Stefan–Boltzmanns lag ger hur mycket som strålas ut per kvadratmeter (ytan under kurvan):

    P / A = σ · T⁴     (σ = 5,67 · 10⁻⁸ W/m²K⁴)

Dubblad temperatur ger alltså 16 gånger mer strålning. Därför går de hetare jämförelsekurvorna rakt ut över kanten.

Du själv strålar mest vid ≈ 9 µm – i infrarött. Det är därför värmekameror ser människor i mörker. Varför finns inga gröna stjärnor? En stjärna med toppen i grönt (≈ 5 800 K, som solen) strålar nästan lika mycket i rött och blått, och blandningen ser vit ut.");

        // Setting `SelectedIndex` here fires `SelectionChanged`, but `_ready` is still false, so
        // `Spectrum.ElementIndex` is not changed by it.
        foreach (var el in SpectrumCanvas.Elements) SpElement.Items.Add(el.Name);
        SpElement.SelectedIndex = 0;
        var zPresets = new (string Label, double Z)[]
        {
            ("Ingen", 0), ("Andromedagalaxen (närmar sig)", -0.001), ("Virgohopen", 0.0036),
            ("Comahopen", 0.0231), ("Kvasaren 3C 273", 0.158), ("z = 0,4", 0.4),
        };
        foreach (var (label, z) in zPresets)
        {
            var b = new Button { Content = label, Style = (Style)FindResource("GhostButton"), Padding = new Thickness(6, 2, 6, 2), FontSize = 12 };
            // Presets go through `SetZ` because negative values such as Andromeda's −0.001 cannot
            // be reached with the slider, whose scale only yields z ≥ 0.
            b.Click += (_, _) => SetZ(z);
            SpPresets.Children.Add(b);
        }
        AddDeep(SpDeep, @"Varför linjer? Elektronerna i en atom kan bara ha vissa bestämda energier. När en elektron hoppar mellan två nivåer sänds (eller tas upp) en foton med exakt energiskillnaden:

    E = h·f = h·c / λ

För väte gäller Rydbergs formel, som Bohr förklarade 1913:

    1/λ = R · (1/n₁² − 1/n₂²)     (R = 1,097 · 10⁷ m⁻¹)

En het, tät stjärna ger ett kontinuerligt spektrum. När ljuset passerar den svalare gasen i stjärnans atmosfär tas just de våglängderna upp – mörka absorptionslinjer (Fraunhoferlinjer). En tunn, lysande gas (som en nebulosa) ger i stället ljusa emissionslinjer vid samma våglängder.

Dopplereffekten flyttar linjerna: rör sig källan bort sträcks ljuset mot rött, närmar den sig pressas det mot blått:

    z = Δλ / λ ≈ v / c     (för små hastigheter)

Edwin Hubble visade 1929 att nästan alla galaxer är rödförskjutna, och att ju längre bort de är, desto större är förskjutningen:

    v = H₀ · d     (H₀ ≈ 70 km/s per megaparsek)

Det betyder att universum expanderar. För avlägsna galaxer är rödförskjutningen egentligen inte en rörelse genom rymden utan att rymden själv har sträckts ut medan ljuset var på väg. Andromedagalaxen är ett undantag – den närmar sig oss och krockar med Vintergatan om ungefär 4–5 miljarder år.");

        AddDeep(WDeep, @"Massa och tyngd är olika saker. Massan (kg) är hur mycket materia du består av och är densamma överallt. Tyngden är kraften gravitationen drar i dig med:

    F = m · g

Tyngdaccelerationen vid ytan beror på himlakroppens massa och radie:

    g = G · M / R²

Jupiter är 318 gånger tyngre än jorden men också 11 gånger större, så g blir bara 2,5 gånger jordens. På en neutronstjärna – mer massa än solen i en kula på 24 km – blir g hundra miljarder gånger jordens.

Flykthastigheten är farten som behövs för att lämna himlakroppen för gott:

    v_flykt = √(2 · G · M / R)

Från jorden 11,2 km/s, från månen bara 2,4 km/s – därför kunde Apollos lilla månlandare lyfta hem. För ett svart hål är flykthastigheten större än ljusets.", expanded: true);

        BuildWeightTable();
        // From here on, handlers respond. The three calls below then fill each tab once from the
        // current slider values.
        _ready = true;

        UpdateGravityLabels();
        UpdateBlackbody();
        UpdateSpectrum();
    }

    /// <summary>
    /// Renders the formula-rich text into a collapsible "Fördjupning" section appended to the given
    /// panel. It is collapsed unless `expanded` is true.
    /// </summary>
    static void AddDeep(Panel host, string text, bool expanded = false)
    {
        var body = new StackPanel();
        InfoRenderer.AddRichText(body, text);
        host.Children.Add(new Expander
        {
            Header = new TextBlock { Text = "Fördjupning – fysiken bakom", FontWeight = FontWeights.SemiBold, FontSize = 13 },
            Content = body,
            Margin = new Thickness(0, 14, 0, 0),
            IsExpanded = expanded,
        });
    }

    /// <summary>
    /// Shared handler for all four tab toggles: each page is visible exactly when its toggle is
    /// checked. Before `_ready`, visibility stays as declared in XAML.
    /// </summary>
    private void Tab_Checked(object? sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        GravityPage.Visibility = TabGravity.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BlackbodyPage.Visibility = TabBlackbody.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SpectrumPage.Visibility = TabSpectrum.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        WeightPage.Visibility = TabWeight.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------------- Gravitation ----------------

    private void GravPreset_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag holds two invariant-culture numbers separated by ';', e.g. "1;6.2832". A
        // malformed tag makes `double.Parse` or the index access throw.
        if (sender is not Button b || b.Tag is not string tag) return;
        var p = tag.Split(';').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        // The second value is scaled by √M because orbital speeds scale with √(GM). A preset
        // therefore keeps the same shape relative to circular speed when the star mass changes.
        Gravity.Launch(p[0], p[1] * Math.Sqrt(Gravity.StarMass));
    }

    private void GMass_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        Gravity.StarMass = GMass.Value;
        UpdateGravityLabels();
    }

    private void GSpeed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        // The speed slider is log10 of years per second, e.g. 0 → 1 year/s and −1 → 0.1 year/s.
        Gravity.YearsPerSecond = Math.Pow(10, GSpeed.Value);
        UpdateGravityLabels();
    }

    /// <summary>
    /// Also writes `YearsPerSecond`, so the constructor's call syncs the control with the slider.
    /// Rates below one year per second are shown in months, e.g. 0.1 → "1,2 månader per sekund".
    /// </summary>
    private void UpdateGravityLabels()
    {
        GMassText.Text = GMass.Value.ToString("0.0", Sv) + " solmassor";
        var yps = Math.Pow(10, GSpeed.Value);
        GSpeedText.Text = yps < 1
            ? (yps * 12).ToString("0.0", Sv) + " månader per sekund"
            : yps.ToString("0.0", Sv) + " år per sekund";
        Gravity.YearsPerSecond = yps;
    }

    private void GSectors_Click(object sender, RoutedEventArgs e) => Gravity.ShowSectors = GSectors.IsChecked == true;
    /// <summary>
    /// Toggles the simulation; the same button both pauses and resumes.
    /// </summary>
    private void GPause_Click(object sender, RoutedEventArgs e) => Gravity.Running = !Gravity.Running;
    private void GClear_Click(object sender, RoutedEventArgs e) => Gravity.ClearTrail();

    /// <summary>
    /// State speeds are in AU/year and are converted with 4.7406 km/s per AU/year. Shape
    /// classification uses a 0.02 tolerance: unbound with e = 1.01 reads as parabola, and bound
    /// with e = 0.015 as circle. A crash overrides both.
    /// </summary>
    private void ShowOrbitState(OrbitState s)
    {
        const double KmSPerAuYear = 4.7406;
        var rows = new List<(string, string)>
        {
            ("Avstånd", s.R.ToString("0.000", Sv) + " AU"),
            ("Fart", (s.V * KmSPerAuYear).ToString("0.0", Sv) + " km/s"),
            ("Flykthastighet här", (s.EscapeV * KmSPerAuYear).ToString("0.0", Sv) + " km/s"),
            ("Banans form", s.Crashed ? "kraschade i stjärnan"
                : !s.Bound ? (Math.Abs(s.Ecc - 1) < 0.02 ? "parabel – flyr precis" : "hyperbel – flyr för gott")
                : s.Ecc < 0.02 ? "cirkel" : "ellips"),
            ("Excentricitet e", s.Ecc.ToString("0.000", Sv)),
        };
        // Semi-major axis and period only exist for bound orbits.
        if (s.Bound)
        {
            rows.Add(("Halva storaxeln a", s.A.ToString("0.000", Sv) + " AU"));
            // Periods under two years are shown in days, e.g. 0.5 years → 182.6 → "183 dygn".
            rows.Add(("Omloppstid P", s.PeriodYears < 2
                ? (s.PeriodYears * 365.25).ToString("0", Sv) + " dygn"
                : s.PeriodYears.ToString("0.00", Sv) + " år"));
            // Kepler's third law check with a in AU, P in years and M in solar masses: a = 1, M =
            // 1 prints "1,000 = P² = 1,000" when the simulation agrees.
            rows.Add(("Kontroll: a³/M", (Math.Pow(s.A, 3) / Gravity.StarMass).ToString("0.000", Sv) + " = P² = " + (s.PeriodYears * s.PeriodYears).ToString("0.000", Sv)));
        }
        // Sector areas are NaN until two sweeps exist. Both conditions must hold before the row
        // appears.
        if (!double.IsNaN(s.SectorArea1) && Gravity.ShowSectors)
            rows.Add(("Två senaste ytorna", s.SectorArea1.ToString("0.0000", Sv) + " och " + s.SectorArea2.ToString("0.0000", Sv) + " AU²"));

        // The whole table is replaced on each update rather than edited in place.
        GState.Children.Clear();
        GState.Children.Add(InfoRenderer.Table(rows));
    }

    // ---------------- Svart kropp ----------------

    private void BbTemp_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    { if (_ready) UpdateBlackbody(); }

    private void BbCompare_Click(object sender, RoutedEventArgs e)
        => Blackbody.Compare = BbCompare.IsChecked == true;

    private void UpdateBlackbody()
    {
        // Slider holds log10(T). Rounding gives 3.7613 → 5772.0 → 5770 K, while 310.4 K → 310 K.
        double t = Math.Pow(10, BbTemp.Value);
        // Avrunda till hela grader, över 1 000 K till närmaste tiotal
        t = t < 1000 ? Math.Round(t) : Math.Round(t / 10) * 10;
        Blackbody.Temperature = t;
        BbTempText.Text = $"{t.ToString("N0", Sv)} K ({(t - 273.15).ToString("N0", Sv)} °C)";

        double peak = BlackbodyCanvas.WienPeakNm(t);
        // Visible light is taken as 380–750 nm. Only peaks in that range are named by `ColorName`.
        string region = peak < 380 ? "i ultraviolett" : peak > 750 ? "i infrarött" : "i synligt ljus (" + ColorName(peak) + ")";
        // Stefan–Boltzmann: at 5770 K, 5.670e-8 × 5770⁴ ≈ 6.28e7 W/m², printed as "62,8 MW per
        // m²".
        double flux = 5.670374419e-8 * Math.Pow(t, 4);  // W/m²
        string fluxStr = flux >= 1e6 ? (flux / 1e6).ToString("0.0", Sv) + " MW per m²" : flux >= 1e3 ? (flux / 1e3).ToString("0.0", Sv) + " kW per m²" : flux.ToString("0", Sv) + " W per m²";
        double vsSun = Math.Pow(t / StarPhysics.SunTemperature, 4);
        var c = StarPhysics.ColorFromTemperature(t);
        // Hue comes from the RGB of the rendered temperature colour. Blue above red by more than
        // 10 gives "blåvit"; red above blue by more than 60, 15, or less gives the warmer names in
        // turn.
        string hue = c.B > c.R + 10 ? "blåvit" : c.R > c.B + 60 ? "orange–röd" : c.R > c.B + 15 ? "gulvit" : "vit";

        // Peaks of 1000 nm or more switch to µm, e.g. 310 K → about 9.35 µm. The flux ratio to the
        // Sun drops to scientific notation below 0.01, and below 900 K the colour line is replaced
        // by the infrared note.
        BbResult.Text =
            $"Toppen ligger vid λmax = 2 898 µm·K / {t.ToString("N0", Sv)} K = {(peak < 1000 ? peak.ToString("N0", Sv) + " nm" : (peak / 1000).ToString("0.00", Sv) + " µm")} – {region}.\n" +
            $"Utstrålning σT⁴ = {fluxStr} – {(vsSun >= 0.01 ? vsSun.ToString(vsSun < 10 ? "0.00" : "N0", Sv) : vsSun.ToString("0.0E+0", Sv))} gånger solytan.\n" +
            (t < 900 ? "Kroppen syns inte – den glöder bara i infrarött." : $"Färgen för ögat: {hue}.");
    }

    /// <summary>
    /// Lower bounds are exclusive thresholds, checked in order: 502 nm falls through "&lt; 495" and
    /// matches "&lt; 570" → "grönt".
    /// </summary>
    static string ColorName(double nm) => nm switch
    {
        < 450 => "violett", < 495 => "blått", < 570 => "grönt", < 590 => "gult", < 620 => "orange", _ => "rött",
    };

    // ---------------- Spektrum ----------------

    private void SpElement_SelectionChanged(object sender, SelectionChangedEventArgs e)
    { if (!_ready) return; Spectrum.ElementIndex = SpElement.SelectedIndex; UpdateSpectrum(); }

    private void SpMode_Checked(object sender, RoutedEventArgs e)
    { if (!_ready) return; Spectrum.Emission = SpEmission.IsChecked == true; }

    /// <summary>
    /// The slider maps to z quadratically, z = 0.5·s², giving finer steps near zero: s = 0.2 → z =
    /// 0.02, s = 0.8 → z = 0.32.
    /// </summary>
    private void SpZ_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready || _settingZ) return;
        Spectrum.Z = 0.5 * SpZ.Value * SpZ.Value;
        UpdateSpectrum();
    }

    /// <summary>
    /// Inverse of the slider mapping, s = √(z / 0.5). Negative z is clamped to 0 on the slider
    /// while `Spectrum.Z` keeps the real negative value. `Spectrum.Z` is assigned after the flag is
    /// cleared so the exact z wins over any slider round-off.
    /// </summary>
    private void SetZ(double z)
    {
        _settingZ = true;
        SpZ.Value = Math.Sqrt(Math.Max(0, z) / 0.5);
        _settingZ = false;
        Spectrum.Z = z;
        UpdateSpectrum();
    }

    private void UpdateSpectrum()
    {
        double z = Spectrum.Z;
        SpZText.Text = z.ToString("0.0000", Sv);
        const double c = 299_792.458;
        // Relativistic Doppler velocity v = c((1+z)² − 1)/((1+z)² + 1). For z = 0.158: 1.158² =
        // 1.341, 0.341/2.341 × c ≈ 43 670 km/s.
        double vr = c * ((Math.Pow(1 + z, 2) - 1) / (Math.Pow(1 + z, 2) + 1));  // relativistisk
        string dir = z < 0 ? "närmar sig oss" : z > 0 ? "avlägsnar sig" : "står still i förhållande till oss";
        string msg = $"Hastighet: {Math.Abs(vr).ToString("N0", Sv)} km/s – källan {dir}.";
        if (z > 0)
        {
            // v / H₀ gives megaparsecs, and × 3.2616 gives millions of light-years. For z = 0.158:
            // 43 670/70 × 3.2616 ≈ 2 035 million → "2,0 miljarder".
            double ly = vr / 70.0 * 3.2616;  // H₀ = 70 km/s/Mpc, 1 Mpc ≈ 3,2616 miljoner ljusår
            msg += $"\nHubbles lag d = v / H₀ ger ≈ {(ly >= 1000 ? (ly / 1000).ToString("0.0", Sv) + " miljarder" : ly.ToString("N0", Sv) + " miljoner")} ljusår." +
                   (z > 0.1 ? "\n(Vid så stora z behövs en kosmologisk modell – värdet är en grov uppskattning.)" : "");
            // The last entry in the selected element's line list is used as the example line,
            // shifted by the factor (1 + z).
            var el = SpectrumCanvas.Elements[Spectrum.ElementIndex];
            var main = el.Lines[^1];
            msg += $"\nLinjen vid {main.NmAir.ToString("0.0", Sv)} nm{(main.Line.Length > 0 ? " (" + main.Line + ")" : "")} hamnar vid {(main.NmAir * (1 + z)).ToString("0.0", Sv)} nm.";
        }
        SpResult.Text = msg;
    }

    // ---------------- Tyngd ----------------

    private void WMass_TextChanged(object sender, TextChangedEventArgs e)
    { if (_ready) BuildWeightTable(); }

    /// <summary>
    /// GMu is the gravitational parameter G·M in m³/s², and R is the radius in km. This avoids
    /// needing G and the masses separately, because g and escape speed only use their product.
    /// </summary>
    static readonly (string Name, double GMu, double R, string Note)[] Bodies =
    {
        ("Merkurius", 2.2032e13, 2439.7, ""),
        ("Venus", 3.24859e14, 6051.8, ""),
        ("Jorden", 3.986004e14, 6371, ""),
        ("Månen", 4.9048695e12, 1737.4, ""),
        ("Mars", 4.282837e13, 3389.5, ""),
        ("Ceres (dvärgplanet)", 6.26325e10, 469.7, ""),
        ("Jupiter", 1.26686534e17, 69911, "vid molntopparna – ingen fast yta"),
        ("Saturnus", 3.7931187e16, 58232, "vid molntopparna – ingen fast yta"),
        ("Uranus", 5.793939e15, 25362, "vid molntopparna"),
        ("Neptunus", 6.836529e15, 24622, "vid molntopparna"),
        ("Pluto (dvärgplanet)", 8.71e11, 1188.3, ""),
        ("Solen", 1.32712440018e20, 696340, "vid ytan (fotosfären)"),
        ("Vit dvärg (Sirius B)", 1.35366688818360e20, 5800, ""),
        ("Neutronstjärna", 1.857974160252e20, 12, ""),
    };

    /// <summary>
    /// Accepts comma or point decimals. Unparseable, non-positive or above-100 000 input falls back
    /// to 75 kg. Earth's reference g is 3.986004e14 / (6.371e6)² ≈ 9.82 m/s², computed from the
    /// same data as the Jorden row so its ratio is exactly 1.
    /// </summary>
    private void BuildWeightTable()
    {
        if (!double.TryParse(WMass.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double kg) || kg <= 0 || kg > 100_000) kg = 75;
        WTable.Children.Clear();
        double earthG = 3.986004e14 / (6371e3 * 6371e3);

        var header = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        SetColumns(header);
        AddCell(header, 0, "Himlakropp", true);
        AddCell(header, 1, "Tyngdacceleration", true);
        AddCell(header, 2, "Du känns som", true);
        AddCell(header, 3, "Hopp (50 cm här)", true);
        AddCell(header, 4, "Flykthastighet", true);
        WTable.Children.Add(header);

        // Moon example: g = 4.905e12 / (1.7374e6)² ≈ 1.63 m/s² and ratio ≈ 0.166. A 75 kg person
        // feels about 12 kg, the jump becomes 0.5/0.166 ≈ 3.0 m, and escape speed is
        // √(2·4.905e12/1.7374e6) ≈ 2.38 km/s.
        foreach (var (name, gm, rKm, note) in Bodies)
        {
            double r = rKm * 1000;
            double g = gm / (r * r);
            double ratio = g / earthG;
            double esc = Math.Sqrt(2 * gm / r) / 1000;  // km/s

            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            SetColumns(row);
            AddCell(row, 0, name + (note.Length > 0 ? "\n" + note : ""), bold: name == "Jorden");
            AddCell(row, 1, $"{Fmt(g)} m/s² ({Fmt(ratio)} × jorden)");
            // Above 1000 × Earth, the felt mass switches to word-scaled numbers with the "krossas"
            // note.
            AddCell(row, 2, ratio > 1000 ? $"{FmtBig(kg * ratio)} kg – du skulle krossas" : $"{(kg * ratio < 10 ? (kg * ratio).ToString("0.0", Sv) : (kg * ratio).ToString("N0", Sv))} kg");
            double jump = 0.5 / ratio;  // 50 cm på jorden, omvänt proportionellt mot g
            // The jump shrinks as 1/g from 50 cm on Earth. A neutron star (ratio ≈ 1.3e11) gives
            // about 4e-12 m, below the 0.01 mm cutoff, so it shows "omöjligt".
            AddCell(row, 3, jump >= 1 ? jump.ToString("0.0", Sv) + " m" : jump >= 0.01 ? (jump * 100).ToString("0", Sv) + " cm" : jump >= 0.00001 ? (jump * 1000).ToString("0.00", Sv) + " mm" : "omöjligt");
            // At 10 000 km/s or more, the escape speed is also shown as a percentage of
            // `AstroMath.LightKmS`.
            AddCell(row, 4, esc >= 10000 ? $"{FmtBig(esc)} km/s ({(esc / AstroMath.LightKmS * 100).ToString("0", Sv)} % av ljusfarten)" : esc.ToString(esc < 10 ? "0.00" : "N1", Sv) + " km/s");

            // Log scale of 40 px per factor of ten, offset so ratio 0.01 sits at 18 px and Earth
            // (ratio 1) at 98 px. Ratios below 0.01 are floored, and the result is clamped to
            // 4–600 px.
            var barLen = Math.Clamp(18 + 40 * Math.Log10(Math.Max(ratio, 0.01) * 100), 4, 600);
            var bar = new Border
            {
                Height = 4, Width = barLen, CornerRadius = new CornerRadius(2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = (Brush)FindResource(name == "Jorden" ? "GoodBrush" : "AccentBrush"),
                Margin = new Thickness(0, 2, 0, 6), Opacity = 0.7,
            };
            var wrap = new StackPanel();
            wrap.Children.Add(row);
            wrap.Children.Add(bar);
            WTable.Children.Add(wrap);
        }
        WTable.Children.Add(new TextBlock
        {
            Text = "Stapeln visar tyngdaccelerationen i logaritmisk skala – varje steg åt höger är tio gånger mer.",
            Style = (Style)FindResource("Muted"), FontSize = 11.5, Margin = new Thickness(0, 8, 0, 0),
        });
    }

    /// <summary>
    /// Header and each body row are separate Grids. They line up only because every one gets these
    /// same five star widths.
    /// </summary>
    static void SetColumns(Grid g)
    {
        foreach (var w in new[] { 1.4, 1.6, 1.4, 1.0, 1.6 })
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
    }

    /// <summary>
    /// Bold cells use TextBrush. Plain cells are muted only in column 0, so non-Earth body names
    /// look dimmer than their values.
    /// </summary>
    private void AddCell(Grid g, int col, string text, bool bold = false)
    {
        var tb = new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13,
            Margin = new Thickness(0, 0, 10, 0),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = (Brush)FindResource(bold ? "TextBrush" : "MutedBrush"),
        };
        if (col > 0 && !bold) tb.Foreground = (Brush)FindResource("TextBrush");
        Grid.SetColumn(tb, col);
        g.Children.Add(tb);
    }

    /// <summary>
    /// Picks precision by magnitude: 1.625 → "1,63", 24.79 → "24,8", 274 → "274". From a million up
    /// it uses scientific notation such as "1,3E+12".
    /// </summary>
    static string Fmt(double v)
        => v >= 1e6 ? v.ToString("0.0E+0", Sv) : v >= 100 ? v.ToString("N0", Sv) : v >= 10 ? v.ToString("0.0", Sv) : v.ToString("0.00", Sv);
    /// <summary>
    /// Swedish long scale: "biljoner" is 10¹², e.g. 9.75e12 kg → "9,8 biljoner". "0.#" drops a
    /// trailing zero decimal.
    /// </summary>
    static string FmtBig(double v)
        => v >= 1e12 ? (v / 1e12).ToString("0.#", Sv) + " biljoner"
         : v >= 1e9 ? (v / 1e9).ToString("0.#", Sv) + " miljarder"
         : v >= 1e6 ? (v / 1e6).ToString("0.#", Sv) + " miljoner" : v.ToString("N0", Sv);
}
