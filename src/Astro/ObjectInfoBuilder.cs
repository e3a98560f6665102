/*
 * Turns computed sky and orbit data into the Swedish text of an information panel for one selected
 * object: title, subtitle, accent colour, a description and four lists (Rows for the current sky
 * state, Facts for fixed data, Deep for worked explanations, Sections for extra text). Each public
 * For… method handles one kind of object and returns a new ObjectInfo, and the class keeps no
 * state of its own. The sky methods share AddPosition and AddRiseSet, which read a SkyFrame and
 * give RiseSet.Compute an altitude function to evaluate at each frame it samples. Numbers are
 * formatted through N, Big and FormatFactor in the sv-SE culture, so the worked formulas print the
 * same values the rows use.
 */
using System.Globalization;
using System.Windows.Media;

namespace Astronomy.Astro;

/// <summary>
/// Fyller i alla texter i informationspanelen: grunduppgifterna i klartext och fördjupningar.
/// Formlerna skrivs ut med de riktiga talen, så man kan räkna efter själv.
/// </summary>
public static class ObjectInfoBuilder
{
    /// <summary>
    /// Kilometres per astronomical unit and light speed in km/s. Multiplying a distance in AU by
    /// AuKm and dividing by CKmPerS gives light time in seconds, e.g. 1 AU ≈ 499 s ≈ 8,3 minutes.
    /// </summary>
    private const double AuKm = 1.495978707e8;
    private const double CKmPerS = 299792.458;
    /// <summary>
    /// Used where a value arrives in radians, such as the TLE inclination and the Math.Asin result
    /// for the lunar parallax.
    /// </summary>
    private const double Rad2Deg = 180.0 / Math.PI;

    // Alla tal skrivs med svensk formatering.
    private static readonly CultureInfo Sv = new("sv-SE");
    /// <summary>
    /// The "N" pattern gives digit grouping and a fixed number of decimals with sv-SE separators:
    /// N(1234.56) gives "1 234,6" and N(1234.56, 0) gives "1 235". Rounding happens inside
    /// ToString, so callers pass unrounded values.
    /// </summary>
    private static string N(double v, int dec = 1) => v.ToString("N" + dec, Sv);

    /// <summary>Ett stort tal i klartext: 1,5 · 10^12 blir "1,5 biljoner".</summary>
    private static string Big(double v) => v >= 1e12 ? N(v / 1e12) + " biljoner"
        : v >= 1e9 ? N(v / 1e9) + " miljarder"
        : v >= 1e6 ? N(v / 1e6) + " miljoner"
        : N(v, 0);

    /// <summary>
    /// Shows hours and minutes of a rise, transit or set time. A null time prints "–" instead of
    /// throwing, which lets AddRiseSet pass missing events straight through.
    /// </summary>
    private static string Time(DateTime? t) => t?.ToString("HH:mm", Sv) ?? "–";

    /// <summary>
    /// Altitude gets one decimal and azimuth whole degrees, with a compass name taken from the
    /// azimuth. A negative altitude appends the below-horizon note. Example: (12.34, 181.6) gives
    /// "12,3° · … (182°)". Callers pass the refraction-corrected altitude, so the note agrees with
    /// the number shown.
    /// </summary>
    private static string AltAzText(double alt, double az)
        => $"{N(alt)}° · {AstroMath.CompassName(az)} ({N(az, 0)}°)" + (alt < 0 ? "  – under horisonten" : "");

    /// <summary>
    /// Adds the three position rows shared by small bodies, stars, deep-sky objects and
    /// solar-system bodies. The direction comes in twice: already turned into the horizon frame for
    /// altitude and azimuth, and as the J2000 vector for equatorial coordinates of date. This lets
    /// ForBody pass a topocentric horizon vector while RA/Dec still come from the geocentric
    /// direction.
    /// </summary>
    private static void AddPosition(ObjectInfo info, Vec3 j2000, Vec3 horizon, SkyFrame f)
    {
        var (alt, az) = SkyFrame.AltAz(horizon);
        // Refraction lifts the geometric altitude to the apparent one. The correction is applied
        // to this row only; rise and set use their own threshold in RiseSet.Compute.
        double app = alt + SkyFrame.RefractionDeg(alt);
        info.Rows.Add(("Höjd · riktning", AltAzText(app, az)));
        // RA and Dec are derived from the J2000 vector through the frame, not from the horizon
        // vector, so they do not depend on the observer's latitude or longitude.
        var (ra, dec) = f.EquatorialOfDate(j2000);
        info.Rows.Add(("Rektascension", AstroMath.FormatRa(ra)));
        info.Rows.Add(("Deklination", AstroMath.FormatDms(dec)));
    }

    /// <summary>
    /// Writes either one summary row or three separate rows. AlwaysUp is checked before NeverUp,
    /// and both return early, so rise, transit and set rows appear only for objects that cross the
    /// threshold. dayText is appended to the two summary sentences.
    /// </summary>
    private static void AddRiseSet(ObjectInfo info, RiseSetResult rs, string dayText)
    {
        if (rs.AlwaysUp)
        {
            // A circumpolar object still has a highest point, so its transit altitude and time are
            // folded into the single summary row.
            info.Rows.Add(("Upp och ned",
                $"Cirkumpolär här – går aldrig ned {dayText}. Högst {N(rs.TransitAltDeg, 0)}° kl. {Time(rs.Transit)}"));
            return;
        }
        if (rs.NeverUp) { info.Rows.Add(("Upp och ned", "Går inte upp här " + dayText)); return; }

        // Each time goes through Time, so a missing rise or set on an otherwise normal day prints
        // "–" rather than failing.
        info.Rows.Add(("Går upp", Time(rs.Rise)));
        info.Rows.Add(("Högst på himlen", $"{Time(rs.Transit)} ({N(rs.TransitAltDeg, 0)}°)"));
        info.Rows.Add(("Går ned", Time(rs.Set)));
    }

    /// <summary>Julianskt datum till svenskt datumformat.</summary>
    private static string JdToText(double jd)
    {
        // Counts days from the J2000 epoch, JD 2451545.0 at 1 January 2000 12:00 UTC, and adds
        // them as fractional days. Example: JD 2451546.5 gives 3 January 2000 00:00 UTC.
        try
        {
            DateTime d = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc).AddDays(jd - 2451545.0);
            // The date is converted to local time before formatting, so near midnight the shown
            // day can differ from the UTC day.
            return d.ToLocalTime().ToString("d MMMM yyyy", Sv);
        }
        catch (ArgumentOutOfRangeException)
        {
            // A Julian date outside DateTime's range makes AddDays throw. The fact then shows a
            // dash instead of failing the whole panel.
            return "–";
        }
    }

    // ---------------------------------------------------------------
    //  Rymdstenar: kometer, asteroider, dvärgplaneter
    // ---------------------------------------------------------------
    public static ObjectInfo ForSmallBody(SmallBody b, SkyFrame f, City city)
    {
        // The state is computed once and reused for every row and formula below. Magnitude,
        // distances and light time therefore all refer to the same instant of f.
        SmallState st = b.State(f);
        // Any kind other than Dwarf or Asteroid is labelled a comet.
        string kind = b.Kind switch { SmallKind.Dwarf => "Dvärgplanet", SmallKind.Asteroid => "Asteroid", _ => "Komet" };

        // Comet subtitles depend on the orbit. e ≥ 1 is an open orbit seen once. Otherwise a
        // period under 200 years counts as periodic and anything longer as long-periodic. Other
        // kinds get no suffix. The accent colour is parsed from a hex string and cast to Color.
        var info = new ObjectInfo
        {
            Title = b.Name,
            Subtitle = kind + (b.Kind == SmallKind.Comet
                ? (b.E >= 1 ? " · kommer en gång och försvinner sedan" : b.PeriodYears < 200 ? " · periodisk" : " · långperiodisk")
                : ""),
            Accent = b.Kind == SmallKind.Comet ? ((Color)ColorConverter.ConvertFromString("#8CE6BE")) : (Color)ColorConverter.ConvertFromString("#C8B9A0"),
        };
        // Magnitude is NaN when no brightness is available, and the row is then left out.
        // Otherwise the thresholds pick a visibility hint: 5,9 gives naked eye, 7,5 binoculars, 10
        // a small telescope, 13 a larger one, and 15 or more too faint.
        if (!double.IsNaN(st.Magnitude))
        {
            info.Rows.Add(("Ljusstyrka", "magnitud " + N(st.Magnitude) +
                (st.Magnitude < 6 ? " – syns med blotta ögat i mörker"
                 : st.Magnitude < 9 ? " – syns i kikare"
                 : st.Magnitude < 12 ? " – syns i ett mindre teleskop"
                 : st.Magnitude < 15 ? " – kräver ett större teleskop" : " – för svag för amatörteleskop")));
        }
        // The same direction serves both as the J2000 vector and, transformed here, as the horizon
        // vector.
        AddPosition(info, st.Dir, f.ToHorizon(st.Dir), f);
        // The lambda captures st.Dir, so RiseSet evaluates one fixed direction at each sampled
        // frame. Unlike ForBody, the body's own motion during the day is not recomputed.
        AddRiseSet(info, RiseSet.Compute(f.Local, city.Lat, city.Lon,
            fr => SkyFrame.AltAz(fr.ToHorizon(st.Dir)).Item1, -0.567), "i dag");
        // EarthDistance is in AU. Multiplying by AuKm and dividing by 1e6 gives millions of km
        // before Big. Example: 0,5 AU gives 74,8, which prints as "75 miljoner km".
        info.Rows.Add(("Avstånd till jorden", N(st.EarthDistance, 2) + " AU (" + Big(st.EarthDistance * AuKm / 1e6) + " miljoner km)"));
        info.Rows.Add(("Avstånd till solen", N(st.SunDistance, 2) + " AU"));
        // Light time in minutes is AU × km per AU ÷ km/s ÷ 60. At 2 AU this is ≈ 16,6 minutes.
        // From 120 minutes (≈ 14,4 AU) the next row switches to hours with one decimal.
        double minutes = st.EarthDistance * AuKm / CKmPerS / 60.0;
        info.Rows.Add(("Ljusets restid", minutes < 120 ? N(minutes, 0) + " minuter" : N(minutes / 60, 1) + " timmar"));

        // Shows the perihelion distance q and the perihelion time Tp. Tp is a Julian date, which
        // JdToText turns into a local date.
        info.Facts.Add(("Perihelium (närmast solen)", N(b.Q, 3) + " AU · " + JdToText(b.Tp)));
        // Aphelion and period exist only for bound orbits, so both facts are skipped when e ≥ 1.
        if (b.E < 1)
        {
            info.Facts.Add(("Aphelium (längst bort)", N(b.Aphelion, 2) + " AU"));
            // Periods of 1 000 years or more are rounded to the nearest hundred before Big.
            // Examples: 2 534 years gives "≈ 2 500 år" and 12 345 678 years gives "≈ 12,3 miljoner
            // år".
            info.Facts.Add(("Ett varv runt solen", b.PeriodYears < 1000 ? N(b.PeriodYears, 1) + " år" : "≈ " + Big(Math.Round(b.PeriodYears / 100) * 100) + " år"));
        }
        // The eccentricity note depends on e: e ≥ 1 is open, e above 0,9 is very elongated, and
        // any other value gets no note.
        info.Facts.Add(("Excentricitet", N(b.E, 4) + (b.E >= 1 ? " (öppen bana – återkommer aldrig)" : b.E > 0.9 ? " (mycket avlång)" : "")));
        // An inclination above 90° means the body moves round the Sun in the opposite sense to the
        // planets, which is why the note is added.
        info.Facts.Add(("Lutning mot ekliptikan", N(b.I, 1) + "°" + (b.I > 90 ? " (går baklänges runt solen)" : "")));
        // Diameter and H are optional fields. NaN means unknown and leaves the fact out.
        if (!double.IsNaN(b.DiameterKm)) info.Facts.Add(("Diameter", Big(b.DiameterKm) + " km"));
        if (!double.IsNaN(b.H)) info.Facts.Add(("Absolut magnitud H", N(b.H, 1)));

        // All comets share one fixed description, while other kinds use their own About text.
        info.Description = b.Kind == SmallKind.Comet
            ? "En komet är en smutsig snöboll av is, damm och sten, några kilometer stor, som kommer från solsystemets yttre delar. "
              + "När den närmar sig solen förångas isen och bildar ett moln (koma) och svansar som alltid pekar bort från solen."
            : b.About;

        if (b.Kind == SmallKind.Comet)
        {
            // The printed comet magnitude formula is filled with the same H, distances and
            // magnitude the rows use. It shows 2,5·G as the 2,5·n coefficient, so G acts as the
            // activity exponent n in the text.
            info.Deep.Add(("Varför har kometen svansar?",
                "Kometkärnan är fryst vatten, kolmonoxid och koldioxid blandat med damm. Innanför ungefär 3 AU från solen "
                + "börjar isen sublimera – gå direkt från fast form till gas – och drar med sig damm.\n\n"
                + "Två svansar bildas: dammsvansen trycks bort av solljusets strålningstryck och böjer sig bakåt längs banan, "
                + "gulvit av reflekterat solljus. Jonsvansen består av joniserad gas som solvinden blåser rakt bort från solen i "
                + "400 km/s, och lyser blått av kolmonoxidjoner.\n\n"
                + "Därför pekar svansen alltid bort från solen – även när kometen är på väg bort, då går den med svansen före.\n\n"
                + "Kometens ljusstyrka växer mycket snabbare än för en asteroid när den närmar sig solen, eftersom mer is förångas:\n\n"
                + $"    m = H + 5·log₁₀ Δ + 2,5·n·log₁₀ r = {N(b.H, 1)} + 5·log₁₀ {N(st.EarthDistance, 2)} + {N(2.5 * b.G, 1)}·log₁₀ {N(st.SunDistance, 2)} ≈ {N(st.Magnitude, 1)}\n\n"
                + "där Δ är avståndet till jorden och r till solen (AU). Kometers ljusstyrka är svår att förutsäga – de kan blossa upp eller falla sönder."));
        }

        // The Kepler section is added only for e < 1, where a = q/(1 − e) is finite. The text
        // prints b.A and b.PeriodYears rather than computing them here. Example: q = 0,586 and e =
        // 0,967 give a ≈ 17,8 AU and P ≈ 75 years.
        if (b.E < 1)
        {
            info.Deep.Add(("Keplers tredje lag",
                "Omloppstiden följer direkt av banans storlek: kvadraten på omloppstiden (år) är lika med kuben på halva storaxeln (AU).\n\n"
                + $"    a = q / (1 − e) = {N(b.Q, 3)} / (1 − {N(b.E, 4)}) = {N(b.A, 3)} AU\n"
                + $"    P = a^1,5 = {N(b.A, 3)}^1,5 ≈ {(b.PeriodYears < 1000 ? N(b.PeriodYears, 1) : Big(b.PeriodYears))} år"));
        }
        return info;
    }

    // ---------------------------------------------------------------
    //  Stjärnor
    // ---------------------------------------------------------------
    public static ObjectInfo ForStar(Star s, SkyFrame f, City city)
    {
        // The subtitle collects the constellation (Swedish and Latin name), the Bayer name when
        // the star also has a proper name, and the HIP number when Hip is positive, all joined
        // with " · ".
        var info = new ObjectInfo { Title = s.DisplayName };

        string conName = Constellations.SwedishName(s.Con);
        var lines = new List<string> { $"Stjärna i {conName} ({Constellations.LatinName(s.Con)})" };
        if (s.Proper.Length > 0 && s.BayerName.Length > 0) lines.Add(s.BayerName);
        if (s.Hip > 0) lines.Add($"HIP {s.Hip}");
        info.Subtitle = string.Join(" · ", lines);

        // The temperature estimated from B−V drives the bolometric luminosity, the accent colour
        // and later the radius. When it is NaN, the temperature, colour and radius sections below
        // drop out through their NaN checks.
        double temp = StarPhysics.TemperatureFromBV(s.BV);
        double lsun = StarPhysics.BolometricLuminosity(s, temp);
        info.Accent = StarPhysics.ColorFromTemperature(temp);

        // ParseSpectrum splits the spectral string into a class and a luminosity class. lum equal
        // to "V" later selects the main-sequence lifetime section.
        var (cls, lum) = StarPhysics.ParseSpectrum(s.Spect);

        info.Rows.Add(("Skenbar magnitud", N(s.Mag, 2)));
        AddPosition(info, s.Dir, f.ToHorizon(s.Dir), f);
        AddRiseSet(info, RiseSet.Compute(f.Local, city.Lat, city.Lon,
            fr => SkyFrame.AltAz(fr.ToHorizon(s.Dir)).Item1, -0.567), "i dag");

        // DistPc > 0 marks a known distance. Light-years get one decimal under 100 ly and none
        // from 100 up, and parsecs always get two decimals. Zero or a negative value shows
        // "okänt".
        if (s.DistPc > 0) info.Facts.Add(("Avstånd", N(s.DistLy, s.DistLy < 100 ? 1 : 0) + " ljusår ("
                                                    + N(s.DistPc, 2) + " parsek)"));
        else info.Facts.Add(("Avstånd", "okänt"));
        if (s.Spect.Length > 0)
        {
            var ls = StarPhysics.LumClassShort(lum);
            // The short luminosity-class text is appended only when it is non-null and non-empty,
            // which the property pattern checks in one test.
            info.Facts.Add(("Spektraltyp", s.Spect + (ls is { Length: > 0 } ? " – " + ls : "")));
        }
        // Temperature is rounded to the nearest 50 K: 5 778 K gives 115,56, which rounds to 116
        // and prints 5 800 K.
        if (!double.IsNaN(temp)) info.Facts.Add(("Yttemperatur", "≈ " + N(Math.Round(temp / 50) * 50, 0) + " K"));
        // Luminosity and radius are listed only with a known distance, the same condition the size
        // section below uses.
        if (!double.IsNaN(lsun) && s.DistPc > 0) info.Facts.Add(("Utstrålning", FormatFactor(lsun) + " × solens"));
        // Radius is computed from luminosity and temperature. The NaN check on the next line drops
        // cases where no radius comes out.
        double rsun = StarPhysics.RadiusSolar(lsun, temp);
        if (!double.IsNaN(rsun) && s.DistPc > 0) info.Facts.Add(("Radie (beräknad)", FormatFactor(rsun) + " × solens"));
        if (s.DistPc > 0)
        {
            // Light-years double as years of light travel. Under 2 000 ly the row names a calendar
            // year, namely the current year minus the rounded distance (430 ly gives current year
            // − 430). Farther stars get "years ago" rounded to hundreds through Big.
            double yearsAgo = s.DistLy;
            int year = DateTime.Now.Year;
            info.Facts.Add(("Ljuset lämnade stjärnan",
                yearsAgo < 2000 ? $"omkring år {year - (int)Math.Round(yearsAgo)}" : "för ungefär " + Big(Math.Round(yearsAgo / 100) * 100) + " år sedan"));
        }

        // Class and luminosity-class descriptions are joined with a space after empty strings are
        // dropped, so there is no stray leading or doubled space.
        info.Description = string.Join(" ", new[] { StarPhysics.ClassDescription(cls), StarPhysics.LumClassDescription(lum) }
            .Where(x => x.Length > 0));

        // ---- Fördjupningar ---------------------------------------------------
        double ratio = Math.Pow(10, 0.4 * (6 - s.Mag));
        // ratio = 10^(0,4·(6 − m)) compares the star with the naked-eye limit m = 6: m = 1 gives
        // 100, and m = −1,46 gives ≈ 964.
        info.Deep.Add(("Magnitudskalan",
            "Ljusstyrkan anges i magnituder, en skala från antikens Grekland där 1 var de ljusaste stjärnorna och 6 de svagaste. "
            + "Skalan är logaritmisk och baklänges: 5 magnituder är exakt 100 gånger i ljusstyrka, så ett steg är ≈ 2,512 gånger.\n\n"
            + $"{s.DisplayName} har m = {N(s.Mag, 2)} och är alltså 10^(0,4 · (6 − {N(s.Mag, 2)})) ≈ {FormatFactor(ratio)} gånger ljusare "
            + "än de svagaste stjärnorna du kan se med blotta ögat (m ≈ 6)."));

        // This section needs both a known distance and an absolute magnitude, since the distance
        // modulus ties the two together.
        if (s.DistPc > 0 && !double.IsNaN(s.AbsMag))
        {
            // Example: m = 0,03 and M = 0,58 give μ = −0,55 and d = 10^((−0,55 + 5)/5) ≈ 7,8 pc.
            // The printed d is s.DistPc itself, not this recomputation.
            double mu = s.Mag - s.AbsMag;
            // Parallax in milliarcseconds is 1000 / DistPc. The comparison distance
            // 0,027·DistPc·206,265 km is where an object 0,027 m across spans the same angle.
            // Example: 10 pc gives 100 mas and ≈ 56 km.
            info.Deep.Add(("Avstånd och absolut magnitud",
                "Hur ljus en stjärna ser ut beror både på hur mycket ljus den sänder ut och på avståndet. Den absoluta "
                + "magnituden M är hur ljus stjärnan skulle se ut på 10 parseks (32,6 ljusårs) avstånd. Sambandet kallas "
                + "avståndsmodulen:\n\n    m − M = 5 · log₁₀(d / 10 pc)\n\n"
                + $"För {s.DisplayName}: {N(s.Mag, 2)} − ({N(s.AbsMag, 2)}) = {N(mu, 2)}, vilket ger "
                + $"d = 10^(({N(mu, 2)} + 5) / 5) ≈ {N(s.DistPc, 1)} pc ≈ {N(s.DistLy, 0)} ljusår.\n\n"
                + "Avståndet till de närmaste stjärnorna mäts med parallax: när jorden går runt solen ser stjärnan ut att flytta sig "
                + "lite fram och tillbaka. Parallaxen p (bågsekunder) ger avståndet d = 1/p parsek. För " + s.DisplayName + " är "
                + $"p ≈ {N(1000.0 / s.DistPc, 2)} millibågsekunder – ungefär som en tjugokrona sedd på {N(0.027 * s.DistPc * 206.265, 0)} km avstånd."));
        }

        if (!double.IsNaN(temp))
        {
            // Wien's constant in nm·K divided by T gives the peak wavelength in nm. Examples: 5
            // 800 K gives ≈ 500 nm (visible), 3 500 K gives ≈ 828 nm (infrared) and 10 000 K gives
            // ≈ 290 nm (ultraviolet).
            double lambda = 2897771.955 / temp; // nm, Wiens lag med b = 2,8977719e-3 m·K
            // The bands split at 380 and 750 nm, and anything between counts as visible light.
            string region = lambda < 380 ? "i ultraviolett (osynligt), så stjärnan ser blåvit ut"
                : lambda > 750 ? "i infrarött (osynligt), så stjärnan ser orange-röd ut"
                : "i synligt ljus";
            info.Deep.Add(("Färg och temperatur",
                $"Färgindexet B−V = {N(s.BV, 2)} jämför ljusstyrkan i blått och gult filter. Ju blåare, desto lägre B−V och desto hetare yta. "
                + $"Ur färgindexet blir yttemperaturen ≈ {N(Math.Round(temp / 50) * 50, 0)} K (solen: 5 772 K).\n\n"
                + "En stjärna strålar ungefär som en svart kropp. Wiens förskjutningslag ger våglängden där strålningen är som starkast:\n\n"
                + "    λmax = b / T   (b = 2,898 mm·K)\n\n"
                + $"λmax = 2 898 000 nm·K / {N(temp, 0)} K ≈ {N(lambda, 0)} nm – {region}."));
        }

        if (!double.IsNaN(rsun) && s.DistPc > 0)
        {
            // Converts solar radii to km at 696 340 km each, then to AU. Example: 900 R☉ gives ≈
            // 6,27·10⁸ km, which is ≈ 4,19 AU and past the 1,52 AU threshold.
            double rkm = rsun * 696340;
            double au = rkm / AuKm;
            // The comparison is chosen from the largest threshold down: beyond 1,52 AU, beyond 1
            // AU, beyond 0,39 AU, or under half a solar radius. A star between 0,5 R☉ and 0,39 AU
            // gets no comparison.
            string comp = au > 1.52 ? " Om den låg där solen är skulle den sträcka sig förbi Mars bana!"
                : au > 1 ? " Om den låg där solen är skulle jorden befinna sig inne i stjärnan!"
                : au > 0.39 ? " Om den låg där solen är skulle Merkurius bana ligga inne i stjärnan."
                : rsun < 0.5 ? " Den är mindre än solen." : "";
            // The printed M_V is s.AbsMag, or, when that is NaN, m − 5·log₁₀(d/10) from the
            // distance: m = 1 at 100 pc gives −4,00. BC is fetched from StarPhysics again for the
            // printout.
            info.Deep.Add(("Hur stor är stjärnan?",
                "Stefan–Boltzmanns lag säger att utstrålningen växer med ytan och temperaturen upphöjt till fyra:\n\n"
                + "    L = 4πR² · σT⁴\n\n"
                + "Jämför man med solen försvinner konstanterna:\n\n"
                + "    R / R☉ = √(L / L☉) · (T☉ / T)²\n\n"
                + "L måste vara den totala utstrålningen, inte bara det synliga ljuset. Röda stjärnor strålar mest i infrarött, "
                + "så den synliga ljusstyrkan rättas med en bolometrisk korrektion BC som beror på temperaturen:\n\n"
                + $"    M_bol = M_V + BC = {N(double.IsNaN(s.AbsMag) ? s.Mag - 5 * Math.Log10(s.DistPc / 10) : s.AbsMag, 2)} + ({N(StarPhysics.BolometricCorrection(temp), 2)}),   L / L☉ = 10^(−0,4 · (M_bol − 4,74))\n\n"
                + $"Med L = {FormatFactor(lsun)} L☉ och T = {N(temp, 0)} K blir R ≈ {FormatFactor(rsun)} solradier, "
                + $"alltså ≈ {Big(rkm)} km." + comp));
        }

        // Framtid för huvudseriestjärnor: L ∝ M³·⁵ och bränslet ∝ M ger livstiden ∝ M⁻²·⁵.
        if (lum == "V" && !double.IsNaN(lsun) && lsun > 0 && s.DistPc > 0)
        {
            // Inverts L ∝ M^3,5 to M = L^(1/3,5). Example: L = 10 gives M ≈ 1,93, and the next
            // line gives a lifetime of 10·1,93^−2,5 ≈ 1,93 billion years.
            double mass = Math.Pow(lsun, 1 / 3.5);
            // The lifetime is in billions of years. Values under 1 are printed in millions, e.g.
            // 0,05 prints as "50 miljoner år".
            double life = 10.0 * Math.Pow(mass, -2.5); // miljarder år
            // Masses above 8 get the supernova ending and masses above 0,5 the white-dwarf ending.
            // Lighter stars get no comparison.
            string comp = mass > 8 ? " Så tunga stjärnor slutar som supernovor och lämnar efter sig en neutronstjärna eller ett svart hål."
                : mass > 0.5 ? " När vätet tar slut sväller den till en röd jätte och slutar som en vit dvärg." : "";
            info.Deep.Add(("Hur länge lever den?",
                "För stjärnor på huvudserien gäller ungefär att utstrålningen växer kraftigt med massan, L ∝ M³·⁵. "
                + "Bränslet (vätet) växer bara i proportion till massan, så tunga stjärnor gör av med det mycket snabbare:\n\n"
                + "    livstid ≈ 10 miljarder år · (M / M☉)^(−2,5)\n\n"
                + $"Med L = {FormatFactor(lsun)} L☉ blir massan ≈ {N(mass, 1)} solmassor och livstiden på huvudserien ≈ "
                + (life >= 1 ? N(life, 1) + " miljarder år." : N(life * 1000, 0) + " miljoner år.") + comp));
        }

        return info;
    }

    // ---------------------------------------------------------------
    //  Solsystemet
    // ---------------------------------------------------------------
    public static ObjectInfo ForBody(BodyState b, SkyFrame f, City city, IReadOnlyList<BodyState> all)
    {
        // Title, subtitle and accent come from the static BodyInfo. Everything else comes from the
        // BodyState at the frame's time.
        BodyInfo def = b.Info;
        var info = new ObjectInfo { Title = def.Name, Subtitle = def.Type, Accent = def.Color };

        // Altitude and position use the topocentric horizon vector, which includes the observer's
        // offset from Earth's centre. alt is also reused for the Sun's twilight row.
        var horizon = Topocentric.Horizon(b, f);
        double alt = SkyFrame.AltAz(horizon).Item1;

        // The Sun gets no magnitude row, since only other bodies show one.
        if (def.Kind != BodyKind.Sun) info.Rows.Add(("Skenbar magnitud", N(b.Magnitude)));
        // b.Geo.Normalized() serves as the J2000 direction for RA and Dec, while the topocentric
        // vector gives altitude and azimuth.
        AddPosition(info, b.Geo.Normalized(), horizon, f);

        // Sets the horizon threshold handed to RiseSet.Compute. The Sun and the Moon each have
        // their own value, and all other bodies use the same one that small bodies and stars use.
        double standard = def.Kind == BodyKind.Sun ? -0.833
                          : def.Kind == BodyKind.Moon ? 0.125
                          : -0.567;
        // Unlike stars, the body is recomputed with SolarSystem.ComputeBody at every frame RiseSet
        // samples, so its motion during the day is followed. Rise and set use the geocentric Geo
        // vector, not the topocentric one.
        var rs = RiseSet.Compute(f.Local, city.Lat, city.Lon,
            fr => { var st = SolarSystem.ComputeBody(def, fr.T); return SkyFrame.AltAz(fr.ToHorizon(st.Geo.Normalized())).Item1; },
            standard);
        AddRiseSet(info, rs, "i dag");

        // Under a minute the light time gets seconds with two decimals. Under an hour it gets
        // whole minutes and seconds, e.g. 499 s gives "8 min 19 s". Otherwise it gets hours and
        // minutes, e.g. 4 000 s gives "1 h 6 min". The int casts truncate rather than round.
        double lightSec = b.LightTimeSeconds;
        string lightText = lightSec < 60 ? N(lightSec, 2) + " sekunder"
            : lightSec < 3600 ? $"{(int)(lightSec / 60)} min {(int)(lightSec % 60)} s"
            : $"{(int)(lightSec / 3600)} h {(int)((lightSec % 3600) / 60)} min";

        switch (def.Kind)
        {
            case BodyKind.Sun:
                info.Rows.Add(("Avstånd", N(b.DistanceAu, 4) + " AU (" + Big(b.DistanceKm) + " km)"));
                info.Rows.Add(("Ljusets restid", lightText));
                // The twilight band is taken from the topocentric Sun altitude, without
                // refraction.
                info.Rows.Add(("Ljusläge", TwilightName(alt)));
                break;
            case BodyKind.Moon:
                // The phase rows are inserted at positions 0 and 1, so they appear above the
                // magnitude and position rows already added.
                double phaseAngle = SolarSystem.MoonPhaseAngle(f.T);
                info.Rows.Insert(0, ("Fas", SolarSystem.MoonPhaseName(phaseAngle)));
                info.Rows.Insert(1, ("Belyst del", N(b.Illuminated * 100.0, 0) + " %"));
                // The age reads the phase angle as growing from 0 at new moon to 360 over a
                // synodic month of 29,530589 days. Example: 180° gives ≈ 14,8 days.
                info.Rows.Add(("Ålder", N(phaseAngle / 360.0 * 29.530589, 1) + " dygn sedan nymåne"));
                info.Rows.Add(("Avstånd", N(b.DistanceKm, 0) + " km"));
                info.Rows.Add(("Ljusets restid", lightText));
                // NextMoonPhase takes the target angle on the same scale, 180 for full moon and 0
                // for new moon. The result is converted from UTC to local time for display.
                info.Rows.Add(("Nästa fullmåne", SolarSystem.NextMoonPhase(f.Utc, 180).ToLocalTime().ToString("d MMMM HH:mm", Sv)));
                info.Rows.Add(("Nästa nymåne", SolarSystem.NextMoonPhase(f.Utc, 0).ToLocalTime().ToString("d MMMM HH:mm", Sv)));
                break;
            default:
                // all must contain the Sun, because First throws InvalidOperationException
                // otherwise. The Sun's ecliptic longitude is used only to decide east or west.
                var sun = all.First(x => x.Info.Kind == BodyKind.Sun);
                // The sign of the wrapped longitude difference picks the side: positive is east of
                // the Sun (evening sky), negative is west (morning sky). The number shown comes
                // from b.ElongationDeg instead.
                double elong = AstroMath.Norm180(b.EclipticLongitude - sun.EclipticLongitude);
                info.Rows.Add(("Avstånd från jorden", N(b.DistanceAu, 3) + " AU (" + Big(b.DistanceKm) + " km)"));
                info.Rows.Add(("Ljusets restid", lightText));
                info.Rows.Add(("Avstånd från solen", N(b.SunDistanceAu, 3) + " AU"));
                info.Rows.Add(("Vinkel från solen", N(b.ElongationDeg, 0) + "° " + (elong >= 0 ? "öster (kvällshimlen)" : "väster (morgonhimlen)")));
                // The illuminated fraction is shown only for these three ids. Other planets get no
                // such row.
                if (def.Id is "mercury" or "venus" or "mars")
                    info.Rows.Add(("Belyst del", N(b.Illuminated * 100.0, 0) + " %"));
                break;
        }

        // Facts are preformatted strings from BodyInfo. Only the label of the orbital-period fact
        // changes with the kind.
        info.Facts.Add(("Diameter", def.Diameter));
        info.Facts.Add(("Massa", def.Mass));
        info.Facts.Add(("Rotation", def.Day));
        info.Facts.Add((def.Kind == BodyKind.Planet ? "Ett varv runt solen" : def.Kind == BodyKind.Moon ? "Månad" : "Galaktiskt år", def.Year));
        info.Facts.Add(("Temperatur", def.Temperature));
        // For the Sun, the Moons field fills a "Planeter" fact. Planets get a moon count, plus a
        // moon section only when Moons.Describe returns non-empty text.
        if (def.Kind == BodyKind.Sun) info.Facts.Add(("Planeter", def.Moons));
        else if (def.Kind == BodyKind.Planet)
        {
            info.Facts.Add(("Månar", Moons.CountText(def.Id)));
            string moonText = Moons.Describe(def.Id, def.Name);
            if (!string.IsNullOrEmpty(moonText)) info.Sections.Add(("MÅNARNA", moonText));
        }

        // Kind-specific explanations come last. The Sun receives rs so its day length matches the
        // rise and set rows, and planets receive lightText so the same travel time appears twice.
        switch (def.Kind)
        {
            case BodyKind.Sun: AddSunDeep(info, b, f, city, rs); break;
            case BodyKind.Moon: AddMoonDeep(info, b, f); break;
            default: AddPlanetDeep(info, b, f, lightText); break;
        }
        return info;
    }

    /// <summary>
    /// The patterns are tested in order, so each band includes its upper bound. Exactly −6° is
    /// civil twilight, −8° is nautical, −18° is still astronomical, and anything below −18° is
    /// night.
    /// </summary>
    private static string TwilightName(double sunAlt) => sunAlt switch
    {
        >= 0 => "Dag – solen är uppe",
        >= -6 => "Borgerlig skymning (solen 0–6° under horisonten)",
        >= -12 => "Nautisk skymning (6–12° under)",
        >= -18 => "Astronomisk skymning (12–18° under)",
        _ => "Natt – helt mörkt (solen mer än 18° under)",
    };

    private static void AddSunDeep(ObjectInfo info, BodyState b, SkyFrame f, City city, RiseSetResult rs)
    {
        // Item2 of the equatorial tuple is the declination of date, taken from the geocentric Sun
        // direction.
        double sunDec = f.EquatorialOfDate(b.Geo.Normalized()).Item2;
        info.Description = "Solen är en helt vanlig stjärna – den enda vi ser på nära håll. Den är ungefär 4,6 miljarder år gammal "
            + "och halvvägs genom sitt liv på huvudserien.";

        info.Deep.Add(("Varför lyser solen?",
            "I kärnan är det ≈ 15 miljoner grader och trycket enormt. Där smälter vätekärnor samman till helium (fusion). "
            + "Fyra vätekärnor väger lite mer än en heliumkärna, och skillnaden blir energi enligt Einsteins E = mc².\n\n"
            + "Solen strålar ut L = 3,83 · 10²⁶ W. Massan som omvandlas varje sekund blir\n\n"
            + "    m = L / c² = 3,83 · 10²⁶ / (3,00 · 10⁸)² ≈ 4,3 miljoner ton per sekund.\n\n"
            + "Ändå räcker vätet i ungefär 5 miljarder år till."));

        // The minutes come from LightTimeSeconds / 60, the same source as the light-time row.
        info.Deep.Add(("Ljuset är gammalt",
            $"Solen ligger {N(b.DistanceAu, 4)} AU bort. Med ljusets hastighet c = 299 792 km/s tar ljuset "
            + $"{N(b.LightTimeSeconds / 60.0, 1)} minuter på sig. Du ser alltså solen som den var för drygt 8 minuter sedan. "
            + "Energin som når ytan har däremot varit på väg i tiotusentals år inifrån kärnan, där fotonerna studsar runt i den täta plasman."));

        // Noon altitude is 90 − latitude + declination: at 59,3° N with declination +23,4° this
        // gives 54,1°. Day length is added only when both rise and set exist. TotalHours is
        // truncated to whole hours, and Minutes supplies the remainder.
        info.Deep.Add(("Årstider",
            $"Jordaxeln lutar 23,44° mot banplanet. Därför ändras solens deklination under året: i dag är den {AstroMath.FormatDms(sunDec)}. "
            + $"Solens högsta höjd över horisonten blir ungefär 90° − latitud + deklination = 90° − {N(city.Lat, 1)}° + ({N(sunDec, 1)}°) "
            + $"= {N(90 - city.Lat + sunDec, 1)}°. "
            + (rs.Rise is DateTime r && rs.Set is DateTime s
                ? $"Dagen i {city.Name} är {(int)(s - r).TotalHours} h {(s - r).Minutes} min lång. " : "")
            + "Högt stående sol värmer mer: ljuset faller brantare och sprids över en mindre yta. Det är lutningen – inte avståndet "
            + "– som ger årstiderna. Jorden är faktiskt närmast solen i början av januari."));
    }

    private static void AddMoonDeep(ObjectInfo info, BodyState b, SkyFrame f)
    {
        info.Description = "Månen bildades troligen när en himlakropp stor som Mars kolliderade med den unga jorden "
            + "för ≈ 4,5 miljarder år sedan.";

        // The printed percentage is b.Illuminated, the same value the row uses, shown next to
        // b.PhaseAngleDeg.
        info.Deep.Add(("Varför har månen faser?",
            "Månen lyser inte själv – den reflekterar solljus. Halva månen är alltid belyst, men hur mycket av den belysta "
            + "halvan vi ser beror på vinkeln Sol–Måne–Jord (fasvinkeln).\n\n"
            + "    belyst andel = (1 + cos i) / 2\n\n"
            + $"Just nu är fasvinkeln i = {N(b.PhaseAngleDeg, 0)}°, så (1 + cos {N(b.PhaseAngleDeg, 0)}°) / 2 = {N(b.Illuminated * 100, 0)} % av skivan är belyst. "
            + "En synodisk månad – från nymåne till nymåne – är 29,53 dygn, längre än ett varv runt jorden (27,32 dygn), eftersom jorden samtidigt "
            + "har flyttat sig i sin bana runt solen."));

        // The maximum parallax is asin(Earth radius / distance). A ratio of 1/60 gives ≈ 0,95°.
        double parallaxDeg = Math.Asin(AstroMath.EarthRadiusKm / b.DistanceKm) * Rad2Deg;
        info.Deep.Add(("Parallax – månen är nära",
            $"Månen är bara {N(b.DistanceKm, 0)} km bort (mellan ≈ 356 500 och 406 700 km under en månad, eftersom banan är elliptisk). "
            + $"Det är så nära att din plats på jorden spelar roll: sett från dig hamnar månen upp till {N(parallaxDeg, 2)}° lägre än sett från "
            + "jordens mitt – nästan två måndiametrar. Programmet räknar med det."));

        info.Deep.Add(("Bunden rotation och tidvatten",
            "Månen roterar ett varv på samma tid som den går ett varv runt jorden, så vi ser alltid samma sida. Det beror på "
            + "tidvattenkrafter: jordens dragning har bromsat månens rotation. Månen drar på samma sätt i jordens hav – det ger ebb och flod – "
            + "och bromsar jordens rotation, så att dygnet blir ≈ 2 millisekunder längre per sekel. Samtidigt glider månen bort från oss "
            + "med 3,8 cm per år (uppmätt med laser mot speglar som Apollo-astronauterna ställde dit)."));
    }

    private static void AddPlanetDeep(ObjectInfo info, BodyState b, SkyFrame f, string lightText)
    {
        // The elements are evaluated at f.T: a from SemiMajorAxis, e as the linear term E + DE·T,
        // and the period from PeriodYears.
        var el = b.Info.Orbit;
        double a = el.SemiMajorAxis(f.T);
        double e = el.E + el.DE * f.T;
        double period = el.PeriodYears(f.T);
        // a < 1 AU counts as inside Earth's orbit. This flag chooses the description, the
        // retrograde explanation and whether the phases section is added.
        bool inner = a < 1.0;

        info.Description = inner
            ? b.Info.Name + " går innanför jordens bana och syns därför aldrig långt från solen – som morgon- eller kvällsstjärna."
            : b.Info.Name + " går utanför jordens bana och kan stå var som helst längs ekliptikan, även mitt i natten.";

        // A period under 2 years also gets its length in days, e.g. 0,615 years gives 225 days.
        info.Deep.Add(("Keplers tredje lag",
            "Johannes Kepler upptäckte 1619 att omloppstiden P och banans storlek a hänger ihop. Med P i år och a i AU gäller:\n\n"
            + $"    P² = a³\n\n"
            + $"För {b.Info.Name} är a = {N(a, 3)} AU, så P = {N(a, 3)}^1,5 = {N(period, 2)} år"
            + (period < 2 ? " (" + N(period * 365.25, 0) + " dygn)." : ".") + " Newton visade senare att lagen följer av gravitationen: P² = 4π²a³ / (G·M☉)."));

        // Perihelion and aphelion are a(1 − e) and a(1 + e). Example: a = 1,524 and e = 0,0934
        // give 1,382 and 1,666 AU.
        info.Deep.Add(("En elliptisk bana",
            $"Banans excentricitet är e = {N(e, 4)}. Avståndet till solen varierar därför mellan "
            + $"a(1 − e) = {N(a * (1 - e), 3)} AU (perihelium) och a(1 + e) = {N(a * (1 + e), 3)} AU (aphelium). "
            + "Enligt Keplers andra lag går planeten snabbast när den är närmast solen."));

        // f.T is in Julian centuries, so 1/36525 steps one day ahead. Recomputing the body there
        // gives the daily change in ecliptic longitude.
        var after = SolarSystem.ComputeBody(b.Info, f.T + 1.0 / 36525.0).EclipticLongitude;
        // Norm180 wraps the difference so a step across 0°/360° stays small: 359,9° to 0,1° counts
        // as +0,2°. A positive value is direct motion and a negative one retrograde, with the sign
        // flipped for display.
        double motion = AstroMath.Norm180(after - b.EclipticLongitude);
        string retro = motion >= 0
            ? $"Just nu rör sig {b.Info.Name} österut (direkt rörelse) bland stjärnorna med {N(motion, 2)}° per dygn."
            : $"Just nu rör sig {b.Info.Name} BAKLÄNGES (retrograd rörelse) västerut bland stjärnorna med {N(-motion, 2)}° per dygn!";
        info.Deep.Add(("Retrograd rörelse", retro + "\n\n" +
            (inner
                ? "En inre planet ser ut att vända och gå baklänges när den passerar mellan jorden och solen och kör om oss på innerbanan."
                : "En yttre planet ser ut att gå baklänges när jorden kör om den på innerbanan, ungefär som en långsammare bil ser ut att "
                + "glida bakåt när du kör om den. Det händer runt oppositionen, när planeten står mitt emot solen och syns hela natten.")
            + " Retrograd rörelse var ett av de stora pusslen för den gamla jordcentrerade världsbilden, och Copernicus heliocentriska modell förklarade den enkelt."));

        info.Deep.Add(("Du ser det förflutna",
            $"Ljuset från {b.Info.Name} har varit {lightText} på väg. "
            + "Programmet tar hänsyn till det (ljustidskorrektion): planeten ritas där den var när ljuset lämnade den, inte där den är just nu."));

        // The phases section is added only for planets inside Earth's orbit.
        if (inner)
            info.Deep.Add(("Faser som månen",
                $"Inre planeter visar faser i en kikare. Just nu är fasvinkeln {N(b.PhaseAngleDeg, 0)}° och {N(b.Illuminated * 100, 0)} % av skivan är belyst. "
                + "Galileo såg 1610 att Venus har alla faser från smal skära till nästan full – ett starkt bevis för att Venus går runt solen och inte runt jorden."));
    }

    // ---------------------------------------------------------------
    //  Fönstret Banor
    // ---------------------------------------------------------------
    public static ObjectInfo ForOrbitView(BodyInfo b, double t, Vec3 helio, Vec3 earth)
    {
        // Works from the orbit window's vectors instead of a SkyFrame. As the code uses them,
        // helio is the body's position relative to the Sun and earth is Earth's, both in AU, at
        // time t.
        var info = new ObjectInfo { Title = b.Name, Subtitle = b.Type, Accent = b.Color };

        double rAu = helio.Length;
        if (b.Kind == BodyKind.Sun)
        {
            // For the Sun, the distance to Earth is simply the length of Earth's vector.
            info.Rows.Add(("Avstånd till jorden", N(earth.Length, 4) + " AU"));
            info.Rows.Add(("Ljusets restid till jorden", N(earth.Length * AuKm / CKmPerS / 60.0, 1) + " minuter"));
        }
        else if (b.Kind == BodyKind.Moon)
        {
            // The Moon's distance is the length of the difference of the two vectors, converted to
            // km.
            double km = (helio - earth).Length * AuKm;
            info.Rows.Add(("Avstånd till jorden", N(km, 0) + " km"));
            info.Rows.Add(("Fart runt jorden", "≈ 1,02 km/s (3 680 km/h)"));
            info.Deep.Add(("Månen i rätt skala",
                "Månen är " + N(km, 0) + " km bort – ungefär 30 jorddiametrar. Får jorden plats på en fotboll (22 cm) är månen en "
                + "tennisboll 7 meter bort. I läsbar skala har avståndet förstorats kraftigt, annars skulle månen ligga inne i jordens prick."));
        }
        else
        {
            var el = b.Orbit;
            // Same element evaluation as AddPlanetDeep: a from SemiMajorAxis and e as E + DE·t.
            double a = el.SemiMajorAxis(t), e = el.E + el.DE * t;

            double rKm = rAu * AuKm;
            double aKm = a * AuKm;
            const double muSun = 1.32712440018e11; // km³/s²
            // Vis-viva with μ☉ in km³/s² and r, a in km gives km/s. At r = a = 1 AU, √(1,327·10¹¹
            // / 1,496·10⁸) ≈ 29,8 km/s.
            double vel = Math.Sqrt(muSun * (2.0 / rKm - 1.0 / aKm));
            // Perihelion and aphelion speeds put r = a(1 − e) and r = a(1 + e) into the same
            // equation. With e = 0 both equal the speed at r = a.
            double vPeri = Math.Sqrt(muSun * (2.0 / (aKm * (1 - e)) - 1.0 / aKm));
            double vAph = Math.Sqrt(muSun * (2.0 / (aKm * (1 + e)) - 1.0 / aKm));

            info.Rows.Add(("Avstånd till solen", N(rAu, 3) + " AU (" + Big(rKm) + " km)"));
            info.Rows.Add(("Fart i banan just nu", N(vel, 1) + " km/s (" + N(vel * 3600, 0) + " km/h)"));
            // Earth is skipped here because its distance and light time to itself would be zero.
            if (b.Id != "earth")
            {
                double dAu = (helio - earth).Length;
                info.Rows.Add(("Avstånd till jorden", N(dAu, 3) + " AU"));
                info.Rows.Add(("Ljusets restid till jorden", N(dAu * AuKm / CKmPerS / 60.0, 1) + " minuter"));
            }
            info.Rows.Add(("Banans storlek (a)", N(a, 3) + " AU"));
            info.Rows.Add(("Excentricitet (e)", N(e, 4)));
            info.Rows.Add(("Banans lutning", N(el.I + el.DI * t, 2) + "° mot ekliptikan"));

            info.Deep.Add(("Hur fort går planeten?",
                "Farten i en ellipsbana ges av vis-viva-ekvationen, som följer av att rörelseenergi plus lägesenergi är konstant:\n\n"
                + $"    v² = G·M☉ · (2/r − 1/a)\n\n"
                + $"Med G·M☉ = 1,327 · 10¹¹ km³/s², r = {Big(rKm)} km och a = {Big(aKm)} km blir v ≈ {N(vel, 2)} km/s.\n\n"
                + $"Närmast solen (perihelium) går {b.Name} {N(vPeri, 2)} km/s och längst bort (aphelium) {N(vAph, 2)} km/s. "
                + "Det är Keplers andra lag: en linje från solen till planeten sveper över lika stora ytor på lika lång tid."));

            info.Deep.Add(("Omloppstiden",
                "Keplers tredje lag, P² = a³ (år och AU), ger\n\n"
                + $"    P = {N(a, 3)}^1,5 = {N(el.PeriodYears(t), 3)} år\n\n"
                + "Ju längre ut, desto långsammare och desto längre väg. Neptunus har gått runt solen bara en gång sedan den upptäcktes "
                + "1846 (varvet fullbordades 2011)."));

            // Earth alone gets this section, which prints the current vis-viva speed.
            if (b.Id == "earth")
                info.Deep.Add(("Vi rusar fram", "Jorden går " + N(vel, 1) + " km/s runt solen – från Stockholm till Göteborg på mindre än 15 sekunder. I januari är vi närmast solen och går som fortast; i juli längst bort och långsammast. Därför är vinterhalvåret på norra halvklotet några dygn kortare än sommarhalvåret."));
        }

        // Same preformatted facts and moon handling as ForBody, taken from the BodyInfo passed in.
        info.Facts.Add(("Diameter", b.Diameter));
        info.Facts.Add(("Massa", b.Mass));
        info.Facts.Add(("Rotation", b.Day));
        info.Facts.Add((b.Kind == BodyKind.Planet ? "Ett varv runt solen" : b.Kind == BodyKind.Moon ? "Månad" : "Galaktiskt år", b.Year));
        info.Facts.Add(("Temperatur", b.Temperature));
        if (b.Kind == BodyKind.Sun) info.Facts.Add(("Planeter", b.Moons));
        else if (b.Kind == BodyKind.Planet)
        {
            info.Facts.Add(("Månar", Moons.CountText(b.Id)));
            string moonText = Moons.Describe(b.Id, b.Name);
            if (!string.IsNullOrEmpty(moonText)) info.Sections.Add(("MÅNARNA", moonText));
        }

        info.Deep.Add(("Solsystemet är tomt",
            "Krymp solen till en apelsin (10 cm). Då är jorden ett sandkorn 11 meter bort, Jupiter en körsbärskärna 56 meter "
            + "bort och Neptunus ett pepparkorn 320 meter bort. Närmaste stjärna, Proxima Centauri, skulle ligga 2 900 km bort – "
            + "ungefär som från Stockholm till Lissabon. Slå på Verklig skala för att se hur små planeterna egentligen är."));

        return info;
    }

    // ---------------------------------------------------------------
    //  Fönstret Exoplaneter
    // ---------------------------------------------------------------
    public static ObjectInfo ForExoplanet(Exoplanet p)
    {
        var info = new ObjectInfo
        {
            Title = p.Name,
            Subtitle = p.Kind + " runt " + p.Star + (p.Circumbinary ? " (kretsar runt två stjärnor)" : ""),
            Accent = PlanetColor(p),
        };

        // Unknown exoplanet fields are NaN, so most rows check their inputs and are skipped when
        // they are missing. The distance uses one decimal under 100 ly.
        if (!double.IsNaN(p.DistPc)) info.Rows.Add(("Avstånd", N(p.DistLy, p.DistLy < 100 ? 1 : 0) + " ljusår"));
        info.Rows.Add(("Upptäckt", p.MethodSwedish + (p.Year > 0 ? $", {p.Year}" : "")));
        // Radial-velocity detections get a "minimum" label. Below 300 Earth masses the value is
        // shown in Earth masses, with two decimals under 10, e.g. "5,20 jordmassor". From 300 up
        // it is shown in Jupiter masses.
        if (!double.IsNaN(p.MassJ))
            info.Rows.Add((p.Method == "RV" ? "Massa (minst)" : "Massa", p.MassEarth < 300 ? N(p.MassEarth, p.MassEarth < 10 ? 2 : 0) + " jordmassor" : N(p.MassJ, 2) + " Jupitermassor"));
        // Radii under 6 Earth radii are shown in Earth radii, larger ones in Jupiter radii.
        if (!double.IsNaN(p.RadiusJ))
            info.Rows.Add(("Radie", p.RadiusEarth < 6 ? N(p.RadiusEarth, 2) + " jordradier" : N(p.RadiusJ, 2) + " Jupiterradier"));
        // The period unit follows the length: 0,5 days gives "12,0 timmar", 300 days gives "300,0
        // dygn" and 1 500 days gives "4,1 år".
        if (!double.IsNaN(p.PeriodDays))
            info.Rows.Add(("Ett varv runt stjärnan", p.PeriodDays < 2 ? N(p.PeriodDays * 24, 1) + " timmar" : p.PeriodDays < 1000 ? N(p.PeriodDays, 1) + " dygn" : N(p.PeriodDays / 365.25, 1) + " år"));
        // Orbits closer than 0,1 AU get four decimals so that small distances keep meaningful
        // digits.
        if (!double.IsNaN(p.A)) info.Rows.Add(("Avstånd till stjärnan", N(p.A, p.A < 0.1 ? 4 : 3) + " AU"));
        if (!double.IsNaN(p.Ecc)) info.Rows.Add(("Excentricitet", N(p.Ecc, 3)));

        double teff = p.Teq;
        // Shown in both kelvin and Celsius: 288 K gives 15 °C.
        if (!double.IsNaN(teff)) info.Rows.Add(("Jämviktstemperatur", $"≈ {N(teff, 0)} K ({N(teff - 273.15, 0)} °C)"));

        var (hzIn, hzOut) = p.HabitableZone;
        // When InHabitableZone is false, A compared with the inner edge decides too hot or too
        // cold. With unknown A the position is "okänd".
        if (!double.IsNaN(hzIn)) info.Rows.Add(("Beboelig zon", $"{N(hzIn, 2)}–{N(hzOut, 2)} AU – planeten är "
                                                                + (p.InHabitableZone ? "INNANFÖR zonen" :
                                                                   (!double.IsNaN(p.A) ? (p.A < hzIn ? "för nära (för varm)" : "för långt ut (för kall)") : "okänd"))));
        info.Facts.Add(("Stjärna", p.Star));
        if (p.StarSpect.Length > 0) info.Facts.Add(("Spektraltyp", p.StarSpect));
        if (!double.IsNaN(p.StarTeff)) info.Facts.Add(("Yttemperatur", N(p.StarTeff, 0) + " K"));
        if (!double.IsNaN(p.StarMass)) info.Facts.Add(("Massa", N(p.StarMass, 2) + " solmassor"));
        if (!double.IsNaN(p.StarRadius)) info.Facts.Add(("Radie", N(p.StarRadius, 2) + " solradier"));
        if (!double.IsNaN(p.StarLum)) info.Facts.Add(("Utstrålning", FormatFactor(p.StarLum) + " × solens"));

        // The description is chosen by the Kind string. A gas giant under 0,1 AU gets the
        // hot-Jupiter text. A NaN distance fails that comparison and falls to the plain gas-giant
        // text, and unknown kinds get no description.
        info.Description = p.Kind switch
        {
            "Jordlik stenplanet" => "En planet ungefär lika stor som jorden – troligen av sten och metall.",
            "Superjord" => "Större än jorden men mindre än Neptunus. Sådana planeter saknas i vårt solsystem men är vanliga runt andra stjärnor.",
            "Mini-Neptunus" => "Troligen en fast kärna med tjock atmosfär av väte och helium – en vanlig planettyp som inte finns i solsystemet.",
            "Neptunuslik" => "En isjätte som Uranus och Neptunus.",
            "Gasjätte" => p.A < 0.1 ? "En het Jupiter – en gasjätte så nära sin stjärna att ett år bara är några dygn. Upptäckten av 51 Pegasi b 1995 visade att planetsystem kan se helt annorlunda ut än vårt." : "En gasjätte som Jupiter och Saturnus.",
            _ => "",
        };

        // Hur varm är planeten? Formeln ska bli exakt de uppgifter som redovisas.
        if (!double.IsNaN(teff) && double.IsNaN(p.TeqCatalog) && !double.IsNaN(p.StarRadius) && !double.IsNaN(p.A))
        {
            // T★, R★ and a are printed straight from p, with the albedo stated as 0,3 in the text.
            info.Deep.Add(("Hur varm är planeten?",
                "Jämviktstemperaturen är den temperatur där planeten strålar ut lika mycket värme som den tar emot från stjärnan:\n\n"
                + "    T = T★ · √(R★ / 2a) · (1 − A)^¼\n\n"
                + $"Med T★ = {N(p.StarTeff, 0)} K, R★ = {N(p.StarRadius, 2)} R☉, a = {N(p.A, 3)} AU och albedo A = 0,3 (som jorden) blir T ≈ {N(teff, 0)} K. "
                + "För jorden ger formeln 255 K (−18 °C) – växthuseffekten lyfter medeltemperaturen till +15 °C."));
        }
        else if (!double.IsNaN(teff))
        {
            // This is the fallback whenever a temperature exists but the formula case above does
            // not apply.
            info.Deep.Add(("Hur varm är planeten?",
                $"Katalogen anger jämviktstemperaturen ≈ {N(teff, 0)} K ({N(teff - 273.15, 0)} °C) – utan hänsyn till växthuseffekt. För jorden är motsvarande värde 255 K."));
        }

        if (!double.IsNaN(hzIn))
        {
            // The zone edges and luminosity are printed from p.HabitableZone and p.StarLum.
            info.Deep.Add(("Den beboeliga zonen",
                "Den beboeliga zonen är avstånden där en jordlik planet kan ha flytande vatten på ytan. Strålningen avtar med "
                + "kvadraten på avståndet, så zonen skalar med roten ur stjärnans utstrålning:\n\n    d = √(L / S)   (S ≈ 1,1 innerkant, 0,53 ytterkant)\n\n"
                + $"Stjärnan strålar L = R²·(T/5772)⁴ = {FormatFactor(p.StarLum)} L☉, så zonen ligger mellan {N(hzIn, 2)} och {N(hzOut, 2)} AU. "
                + "Att ligga i zonen betyder inte att det finns liv – atmosfär, magnetfält och mycket annat spelar in."));
        }

        if (!double.IsNaN(p.PeriodDays) && !double.IsNaN(p.StarMass) && !double.IsNaN(p.A))
        {
            // Recomputes the period from a and M to compare with the measured one. Example: a =
            // 0,05 AU and M = 1 give √(1,25·10⁻⁴) ≈ 0,0112 years ≈ 4,1 days.
            info.Deep.Add(("Keplers tredje lag runt en annan stjärna",
                "Med stjärnans massa M (i solmassor) blir Keplers lag\n\n    P² = a³ / M\n\n"
                + $"Här: a = {N(p.A, 3)} AU och M = {N(p.StarMass, 2)} M☉ ger P = √({N(p.A, 3)}³ / {N(p.StarMass, 2)}) = {N(Math.Sqrt(Math.Pow(p.A, 3) / p.StarMass) * 365.25, 1)} dygn. "
                + $"Uppmätt: {N(p.PeriodDays, 1)} dygn. Omvänt kan man väga stjärnan om man känner banan."));
        }

        if (!double.IsNaN(p.MassJ) && !double.IsNaN(p.RadiusJ))
        {
            double mE = p.MassEarth, rEarth = p.RadiusEarth;
            // Density relative to Earth is M/R³ in Earth units, scaled by Earth's 5,51 g/cm³.
            // Example: 317,8 Earth masses and 11,2 Earth radii give ≈ 1,25 g/cm³.
            double rho = 5.51 * mE / (rEarth * rEarth * rEarth);
            // The density bands are above 4,5, above 2,5, above 1, and 1 or less. Jupiter's ≈ 1,25
            // falls in the ice-or-thick-atmosphere band.
            string material = rho > 4.5 ? "sten och järn, som jorden" : rho > 2.5 ? "sten blandat med is eller vatten" : rho > 1 ? "mycket is eller en tjock atmosfär" : "mest gas – lättare än vatten, som Saturnus (0,69 g/cm³)";
            info.Deep.Add(("Vad är den gjord av?",
                "Känner man både massa och radie kan man räkna ut medeltätheten:\n\n    ρ = M / (4/3 · π · R³)\n\n"
                + $"Med {N(mE, 1)} jordmassor och {N(rEarth, 2)} jordradier blir ρ ≈ {N(rho, 2)} g/cm³ (jorden: 5,51). Det tyder på {material}."));
        }

        // The explanation follows the detection method string. Methods not listed add no section.
        switch (p.Method)
        {
            case "transit":
                if (!double.IsNaN(p.RadiusJ) && !double.IsNaN(p.StarRadius))
                {
                    // Depth is the squared ratio of planet radius (69 911 km per Jupiter radius)
                    // to star radius (696 340 km per solar radius). Example: 1 RJ around 1 R☉
                    // gives ≈ 0,1004² ≈ 1,01 %. Four decimals are used when the depth is below 0,1
                    // %.
                    double frac = Math.Pow(p.RadiusJ * 69911 / (p.StarRadius * 696340), 2);
                    info.Deep.Add(("Så hittades den: transitmetoden",
                        "När planeten passerar framför stjärnan skymmer den en liten del av ljuset. Hur mycket ljuset minskar "
                        + "avslöjar planetens storlek:\n\n    djup = (R_planet / R★)²\n\n"
                        + $"Här: ({N(p.RadiusJ * 69911, 0)} km / {N(p.StarRadius * 696340, 0)} km)² = {N(frac * 100, Math.Abs(frac) < 0.001 ? 4 : 3)} %. "
                        + "Jorden framför solen ger bara 0,0084 %. Rymdteleskopen Kepler och TESS har hittat tusentals planeter så. Pröva i fliken Transitmetoden."));
                }
                break;
            case "RV":
                if (!double.IsNaN(p.MassJ) && !double.IsNaN(p.PeriodDays) && !double.IsNaN(p.StarMass))
                {
                    // The reflex speed K scales with planet mass, star mass to −2/3 and period in
                    // years to −1/3. Example: 1 MJ, 1 M☉ and 365,25 days give 28,43 m/s, printed
                    // with one decimal because it is 10 or more.
                    double k = 28.43 * p.MassJ * Math.Pow(p.StarMass, -2.0 / 3.0) * Math.Pow(p.PeriodDays / 365.25, -1.0 / 3.0);
                    info.Deep.Add(("Så hittades den: radialhastighet",
                        "Planeten och stjärnan kretsar kring en gemensam tyngdpunkt, så stjärnan gungar fram och tillbaka. Gungningen "
                        + "syns som en dopplerförskjutning i stjärnans spektrum:\n\n    K = 28,4 m/s · (M_p / M_J) · (M★ / M☉)^(−2/3) · (P / år)^(−1/3)\n\n"
                        + $"Här blir K ≈ {N(k, k < 10 ? 2 : 1)} m/s. Jupiter får solen att röra sig 12,5 m/s, jorden bara 0,09 m/s. "
                        + "Metoden ger minimimassan M·sin i, eftersom vi inte vet hur banan lutar. Pröva i fliken Radialhastighet."));
                }
                break;
            case "imaging":
                info.Deep.Add(("Så hittades den: direkt avbildning",
                    "Planeten har fotograferats direkt – mycket svårt, eftersom stjärnan är miljoner till miljarder gånger ljusare. "
                    + "Ljuset från stjärnan blockeras med en koronagraf, och man fotograferar oftast i infrarött där unga, varma jätteplaneter lyser starkast."));
                break;
            case "microlensing":
                info.Deep.Add(("Så hittades den: gravitationell mikrolinsning",
                    "När stjärnan passerade framför en avlägsen bakgrundsstjärna böjde dess gravitation ljuset som en lins (allmän "
                    + "relativitetsteori), så bakgrundsstjärnan blev tillfälligt ljusare. En planet runt linsstjärnan ger en extra kort topp i ljuskurvan. Händelsen inträffar bara en gång."));
                break;
            case "timing":
                info.Deep.Add(("Så hittades den: tidsmätning",
                    "Planeten avslöjades av små förskjutningar i när regelbundna signaler kommer fram – till exempel pulsar-pulser "
                    + "eller förmörkelser i en dubbelstjärna. De allra första exoplaneterna (1992) hittades så, runt pulsaren PSR B1257+12."));
                break;
        }

        if (!double.IsNaN(p.DistPc))
        {
            // Parsecs to km, divided by 17 km/s and by seconds per year. Example: 10 pc gives ≈
            // 575 000 years after rounding to thousands.
            double yearsToGo = p.DistPc * 3.0857e13 / 17.0 / 3.156e7;
            info.Deep.Add(("Hur långt bort är det?",
                $"Ljuset från {p.Star} har varit {N(p.DistLy, p.DistLy < 100 ? 1 : 0)} år på väg. Rymdsonden Voyager 1, som rör sig "
                + $"17 km/s, skulle behöva ≈ {Big(Math.Round(yearsToGo / 1000) * 1000)} år för att komma dit."));
        }

        return info;
    }

    /// <summary>
    /// Maps the same Kind strings as the description switch to accent colours. Any other kind gets
    /// the fallback colour.
    /// </summary>
    public static Color PlanetColor(Exoplanet p) => p.Kind switch
    {
        "Jordlik stenplanet" => Color.FromRgb(120, 200, 140),
        "Superjord" => Color.FromRgb(150, 210, 110),
        "Mini-Neptunus" => Color.FromRgb(110, 190, 230),
        "Neptunuslik" => Color.FromRgb(100, 140, 255),
        "Gasjätte" => Color.FromRgb(240, 200, 140),
        _ => Color.FromRgb(200, 180, 220),
    };

    // ---------------------------------------------------------------
    //  Djuprymden: galaxer, stjärnhopar och nebulosor
    // ---------------------------------------------------------------
    public static ObjectInfo ForDso(DeepSkyObject d, SkyFrame f, City city)
    {
        // Other catalogue names join the subtitle only when the object also has a Swedish name.
        var info = new ObjectInfo { Title = d.DisplayName, Subtitle = d.KindName + " i " + Constellations.SwedishName(d.Con) + (d.Other.Length > 0 && d.Swedish.Length > 0 ? " · " + d.Other : "") };
        // Galaxies, planetary nebulae and the gas-type objects get their own colours. Clusters,
        // star clouds and every other kind share the last colour.
        info.Accent = d.Kind switch
        {
            DsoKind.Galaxy => Color.FromRgb(255, 170, 120),
            DsoKind.PlanetaryNebula => Color.FromRgb(110, 220, 230),
            DsoKind.Nebula or DsoKind.ClusterNebula or DsoKind.SupernovaRemnant => Color.FromRgb(130, 220, 150),
            _ => Color.FromRgb(250, 215, 110),
        };

        // Magnitudes up to 5,5 count as naked-eye and up to 9 as binocular. Anything fainter needs
        // a telescope.
        if (!double.IsNaN(d.Mag)) info.Rows.Add(("Ljusstyrka", "magnitud " + N(d.Mag) + (d.Mag <= 5.5 ? " – syns med blotta ögat i mörker" : d.Mag <= 9 ? " – kikare räcker" : " – kräver teleskop")));
        // Sizes under 10′ get one decimal. From 15′ the size is also given in full-moon widths of
        // 31′, e.g. 180′ gives "5,8 × fullmånen".
        if (!double.IsNaN(d.SizeArcmin)) info.Rows.Add(("Skenbar storlek", N(d.SizeArcmin, d.SizeArcmin < 10 ? 1 : 0) + "′" + (d.SizeArcmin >= 15 ? " (" + N(d.SizeArcmin / 31.0, 1) + " × fullmånen)" : "")));
        AddPosition(info, d.Dir, f.ToHorizon(d.Dir), f);
        // Deep-sky objects and constellations pass 0 as the threshold, unlike the solar-system and
        // star panels.
        AddRiseSet(info, RiseSet.Compute(f.Local, city.Lat, city.Lon, fr => SkyFrame.AltAz(fr.ToHorizon(d.Dir)).Item1, 0), "i dag");

        if (d.DistLy > 0)
        {
            // From one million light-years the distance switches to millions with one decimal: 2
            // 537 000 ly gives "2,5 miljoner ljusår".
            info.Facts.Add(("Avstånd", d.DistLy >= 1e6 ? N(d.DistLy / 1e6, 1) + " miljoner ljusår" : N(d.DistLy, 0) + " ljusår"));
            if (!double.IsNaN(d.SizeArcmin))
            {
                // Small-angle size: distance × angle in radians. Because DistLy is in light-years,
                // so is the size. Example: 2,5 million ly and 180′ give ≈ 131 000 ly.
                double sizeLy = d.DistLy * d.SizeArcmin / 60.0 * AstroMath.Deg;
                info.Facts.Add(("Verklig storlek", "≈ " + N(sizeLy, sizeLy < 10 ? 1 : 0) + " ljusår tvärs över"));
            }
            info.Facts.Add(("Ljuset lämnade det", d.DistLy >= 1e6 ? "för " + N(d.DistLy / 1e6, 1) + " miljoner år sedan" : "för " + N(d.DistLy, 0) + " år sedan"));
        }
        if (d.Other.Length > 0) info.Facts.Add(("Andra kataloger", d.Other));

        // Joins the catalogue note and the kind text, dropping empty strings so either one can be
        // missing.
        info.Description = string.Join(" ", new[]
        {
            d.Note,
            d.Kind switch
            {
                DsoKind.Galaxy => "En galax är ett eget stjärnsystem med hundratals miljarder stjärnor, gas, stoft och mörk materia – precis som vår Vintergata.",
                DsoKind.GlobularCluster => "En klotformig stjärnhop är ett tätt klot av hundratusentals mycket gamla stjärnor som kretsar runt Vintergatans centrum.",
                DsoKind.OpenCluster => "En öppen stjärnhop är en grupp unga stjärnor som föddes ur samma gasmoln och ännu inte hunnit spridas ut.",
                DsoKind.PlanetaryNebula => "En planetarisk nebulosa är det utblåsta gasskalet från en döende stjärna som solen. I mitten lyser en het vit dvärg.",
                DsoKind.Nebula or DsoKind.ClusterNebula => "En emissionsnebulosa är ett moln av väte som lyses upp av unga, heta stjärnor – en stjärnfabrik.",
                DsoKind.SupernovaRemnant => "En supernovarest är det expanderande molnet efter en exploderad stjärna.",
                DsoKind.StarCloud => "Ett tätt område av Vintergatans skiva där vi ser långt in mot galaxens centrum mellan stoftmolnen.",
                _ => "",
            },
        }.Where(x => x.Length > 0));

        // --- Fördjupningar ---
        switch (d.Kind)
        {
            case DsoKind.Galaxy:
                // The galaxy text adds the light's age only when a distance is known, and names
                // the object by its Code.
                info.Deep.Add(("Hur vet vi att det är en galax?",
                    "Länge trodde man att \"spiralnebulosorna\" låg inne i Vintergatan. 1923 hittade Edwin Hubble pulserande stjärnor, "
                    + "cepheider, i Andromedagalaxen. Deras pulsperiod avslöjar den verkliga ljusstyrkan (Henrietta Leavitts period–luminositetssamband), "
                    + "och då kunde avståndet räknas ut med avståndsmodulen:\n\n"
                    + "    m − M = 5 · log₁₀(d / 10 pc)\n\n"
                    + "Svaret var miljoner ljusår – långt utanför Vintergatan. Universum var plötsligt enormt mycket större."
                    + (d.DistLy > 0 ? $"\n\nLjuset du ser från {d.Code} lämnade galaxen för {N(d.DistLy / 1e6, 1)} miljoner år sedan." : "")));
                break;
            case DsoKind.GlobularCluster:
                info.Deep.Add(("Bland de äldsta stjärnorna",
                    "Klotformiga hopar är 10–13 miljarder år gamla. Alla stjärnor i hopen föddes samtidigt, så i ett HR-diagram syns "
                    + "exakt var stjärnorna börjar lämna huvudserien (\"avvikelsepunkten\"). Bara stjärnor lättare än ≈ 0,8 solmassor finns kvar där "
                    + "– tyngre stjärnor har redan dött. Det ger hopens ålder.\n\n"
                    + "Harlow Shapley använde 1918 de klotformiga hoparnas fördelning för att visa att solen inte ligger i Vintergatans mitt."));
                break;
            case DsoKind.OpenCluster:
            // ClusterNebula shares the cluster explanation here but uses the nebula wording in its
            // description.
            case DsoKind.ClusterNebula:
                info.Deep.Add(("Syskonstjärnor",
                    "Stjärnorna i en öppen hop föddes samtidigt ur samma moln och har samma sammansättning. Skillnaden mellan dem är "
                    + "nästan bara massan – därför är hopar perfekta laboratorier för att testa teorierna om stjärnors liv. Med tiden drar Vintergatans tidvattenkrafter isär hopen; solen föddes troligen själv i en sådan hop för 4,6 miljarder år sedan."));
                break;
            case DsoKind.PlanetaryNebula:
                info.Deep.Add(("Solens framtid",
                    "När en stjärna som solen har blivit en röd jätte blåser den bort sina yttre lager. Den blottade kärnan är över "
                    + "100 000 K och dess UV-ljus får gasen att lysa i spektrallinjer: grönt från joniserat syre (O III, 501 nm) och rött från väte "
                    + "(Hα, 656 nm). Skalet expanderar med 20–30 km/s och är borta efter några tiotusentals år. Se Stjärnors liv för hela förloppet."));
                break;
            case DsoKind.Nebula:
                info.Deep.Add(("Varför lyser gasen?",
                    "Unga O- och B-stjärnor sänder ut så mycket ultraviolett ljus att vätet runt dem joniseras. När elektronerna fångas "
                    + "in igen sänds ljus ut vid bestämda våglängder – mest Hα vid 656 nm, därför ser nebulosorna röda ut på foton. "
                    + "Med Bohrs modell: elektronen hoppar från nivå 3 till 2. Se Fysiklabb → Spektrum."));
                break;
            case DsoKind.SupernovaRemnant:
                info.Deep.Add(("En exploderad stjärna",
                    "Krabbnebulosan expanderar med ≈ 1 500 km/s. Mäter man hur fort den växer på bilder och räknar baklänges hamnar man "
                    + "runt år 1054 – just när den \"nya stjärnan\" sågs. Pulsaren i mitten är en neutronstjärna som snurrar 30 varv per "
                    + "sekund och förser hela nebulosan med energi."));
                break;
        }
        // The Messier section is appended for every deep-sky object after the kind-specific
        // section.
        info.Deep.Add(("Messiers katalog",
            "Charles Messier var en fransk kometjägare. 1774–1781 listade han suddiga objekt som kunde förväxlas med kometer, för "
            + "att slippa bli lurad. Listan på 110 objekt blev i stället en samling av himlens vackraste mål för kikare och små "
            + "teleskop. Alla syns från Sverige."));

        return info;
    }

    // ---------------------------------------------------------------
    //  Fönstret Satelliter
    // ---------------------------------------------------------------
    public static ObjectInfo ForSatellite(Astronomy.Services.SatLook l, City city)
    {
        // The NORAD number alone decides whether the ISS or Tiangong title and texts are used. Any
        // other number uses the TLE name.
        Tle tle = l.Sat.Tle;
        bool iss = tle.Norad == 25544, tiangong = tle.Norad == 48274;
        var info = new ObjectInfo
        {
            Title = iss ? "ISS – Internationella rymdstationen" : tiangong ? "Tiangong – Kinas rymdstation" : tle.Name,
            Subtitle = $"Satellit · NORAD {tle.Norad}",
            Accent = Color.FromRgb(200, 220, 255),
        };

        // Refraction is applied as in AddPosition. The magnitude row appears only when the
        // satellite is sunlit and its apparent altitude is above 0.
        double app = l.AltDeg + SkyFrame.RefractionDeg(l.AltDeg);
        info.Rows.Add(("Höjd · riktning", AltAzText(app, l.AzDeg)));
        info.Rows.Add(("Avstånd till dig", N(l.RangeKm, 0) + " km"));
        info.Rows.Add(("Höjd över jorden", N(l.HeightKm, 0) + " km"));
        info.Rows.Add(("Fart", $"{N(l.SpeedKmS, 2)} km/s ({N(l.SpeedKmS * 3600, 0)} km/h)"));
        info.Rows.Add(("Belyst av solen", l.Sunlit ? "ja" : "nej – i jordens skugga, syns inte"));
        if (l.Sunlit && app > 0) info.Rows.Add(("Ljusstyrka (ungefär)", "magnitud " + N(l.Magnitude)));
        // The sub-satellite point uses absolute values with hemisphere letters. Latitude −33,9
        // gives "33,9° S", and non-negative longitudes get O while negative ones get V.
        info.Rows.Add(("Rakt under satelliten", $"{N(Math.Abs(l.SubLatDeg))}° {(l.SubLatDeg >= 0 ? "N" : "S")}, {N(Math.Abs(l.SubLonDeg))}° {(l.SubLonDeg >= 0 ? "O" : "V")}"));

        info.Facts.Add(("Varv runt jorden", N(tle.PeriodMinutes, 1) + " minuter (" + N(tle.RevsPerDay, 2) + " varv per dygn)"));
        // The TLE inclination is stored in radians and converted to degrees for display.
        info.Facts.Add(("Banans lutning", N(tle.Incl * Rad2Deg, 1) + "°"));
        // The element age is the time from the TLE epoch to now in UTC, in days with one decimal.
        info.Facts.Add(("Banelementens ålder", N((DateTime.UtcNow - tle.EpochUtc).TotalDays, 1) + " dygn"));
        if (iss)
        {
            info.Facts.Add(("Storlek", "109 × 73 meter – lika stor som en fotbollsplan"));
            info.Facts.Add(("Massa", "≈ 420 ton"));
            info.Facts.Add(("Bemannad sedan", "2 november 2000"));
        }

        info.Description = iss
            ? "Ett samarbete mellan USA, Ryssland, Europa, Japan och Kanada. Ombord bor oftast 6–7 astronauter som forskar i "
              + "tyngdlöshet. Den syns som en klar, stadig ljuspunkt som rör sig över himlen på några minuter – utan att blinka."
            : tiangong ? "Kinas rymdstation, permanent bemannad sedan 2022."
            : "En konstgjord satellit. Den syns när solen lyser på den medan det är mörkt där du står.";

        // Fördjupning: varför faller den inte ned?
        double r = l.HeightKm + Sgp4.EarthRadiusKm;
        // Circular-orbit speed is √(μ/r) with Earth's μ in km³/s². Example: r = 6 800 km gives ≈
        // 7,66 km/s.
        double v = Math.Sqrt(398600.4418 / r);
        // The semi-major axis comes from Kepler's law with the period in seconds: 92,9 minutes is
        // 5 574 s, which gives a ≈ 6 795 km.
        double semi = Math.Cbrt(398600.4418 * Math.Pow(tle.PeriodMinutes * 60 / (2 * Math.PI), 2));
        info.Deep.Add(("Varför faller den inte ned?",
            "Den faller hela tiden – men den rör sig så fort i sidled att jordytan kröker sig bort lika fort som den faller. För en cirkelbana gäller\n\n    v = √(G·M_jorden / r)\n\n"
            + $"Med r = {N(Sgp4.EarthRadiusKm, 0)} + {N(l.HeightKm, 0)} = {N(r, 0)} km blir v = √(398 600 / {N(r, 0)}) ≈ {N(v, 2)} km/s – nästan exakt den uppmätta farten.\n\n"
            + "Keplers tredje lag gäller också satelliter: ur omloppstiden P fås banans storlek\n\n    a = ∛(G·M · (P / 2π)²)\n\n"
            + $"P = {N(tle.PeriodMinutes, 1)} min ger a ≈ {N(semi, 0)} km."));

        // Fördjupning: varför syns den bara i skymningen
        info.Deep.Add(("Varför syns den bara i skymningen?",
            "En satellit lyser inte själv – vi ser solljus som den reflekterar. Den syns bäst när det är mörkt där du står, "
            + "men solen fortfarande lyser på satelliten högre upp. Det händer några timmar efter solnedgången och före soluppgången. "
            + "Mitt i natten (på vintern) är den oftast inne i jordens skugga och försvinner plötsligt mitt på himlen.\n\n"
            + "På sommaren i Sverige, när solen aldrig går långt under horisonten, kan ISS synas flera gånger samma natt."));

        // The drag text quotes the satellite's current height above the ground.
        info.Deep.Add(("Luftmotstånd och banelement",
            "På " + N(l.HeightKm, 0) + " km höjd finns fortfarande lite luft. Den bromsar satelliten så att banan sjunker – ISS förlorar ≈ 2 km per månad och måste lyftas med "
            + "raketmotorer. Därför uppdateras banelementen (TLE) flera gånger i veckan, och beräkningen blir sämre ju äldre de är. "
            + "Programmet använder SGP4, samma modell som NORAD tar fram elementen för – den tar hänsyn till jordens avplattning och luftmotståndet."));

        // The ISS section prints the inclination from the TLE and the city's latitude.
        if (iss)
            info.Deep.Add(("Bara i södra himlen från Sverige",
                $"ISS bana lutar {N(tle.Incl * Rad2Deg, 1)}° mot ekvatorn, så den flyger aldrig över platser norr om ≈ 52° latitud. "
                + $"Från {city.Name} ({N(city.Lat, 1)}° N) syns den därför alltid i söder, och ju längre norrut, desto lägre."));

        return info;
    }

    // ---------------------------------------------------------------
    //  Stjärnbilder
    // ---------------------------------------------------------------
    public static ObjectInfo ForConstellation(Constellation c, SkyFrame f, City city)
    {
        var info = new ObjectInfo
        {
            Title = c.Swedish,
            Subtitle = c.Latin + " (" + c.Abbr + ")" + (c.Zodiac ? " · i djurkretsen" : ""),
            Accent = Color.FromRgb(120, 150, 205),
        };
        // Only the centre point is shown, with no refraction and no RA/Dec rows. Its rise and set
        // use threshold 0.
        var (alt, az) = SkyFrame.AltAz(f.ToHorizon(c.Center));
        info.Rows.Add(("Mitten står", AltAzText(alt, az)));
        AddRiseSet(info, RiseSet.Compute(f.Local, city.Lat, city.Lon, fr => SkyFrame.AltAz(fr.ToHorizon(c.Center)).Item1, 0), "i dag");

        // Sorted by ascending magnitude, so stars[0] is the brightest. The count uses the
        // naked-eye limit m ≤ 6, and an empty list skips the brightest-star fact.
        var stars = StarCatalog.Instance.Stars.Where(s => s.Con == c.Abbr).OrderBy(s => s.Mag).ToList();
        info.Facts.Add(("Stjärnor (blotta ögat)", stars.Count(s => s.Mag <= 6).ToString(Sv)));
        if (stars.Count > 0) info.Facts.Add(("Ljusaste stjärna", stars[0].DisplayName + " (mag " + N(stars[0].Mag, 1) + ")"));
        info.Description = c.Zodiac
            ? "Stjärnbilden ligger längs ekliptikan. Solen, månen och planeterna passerar därför genom den."
            : "En av de 88 stjärnbilder som Internationella astronomiska unionen fastställde 1922. De täcker tillsammans hela himlen.";

        // Avstånden till de ljusaste stjärnorna visar att stjärnbildens stjärnor ligger på helt olika avstånd.
        var far = stars.Where(s => s.DistPc > 0).Take(6).ToList();
        // far keeps the six brightest stars with a known distance. At least two are needed for a
        // comparison.
        if (far.Count >= 2)
        {
            string list = string.Join("\n", far.Select(s => $"    {s.DisplayName}: {N(s.DistLy, 0)} ljusår"));
            // Math.Max(near, 0.1) keeps the ratio finite when the nearest distance is tiny.
            // Example: 50 ly and 1 500 ly give 30.
            double near = far.Min(s => s.DistLy), farthest = far.Max(s => s.DistLy);
            info.Deep.Add(("Stjärnorna hör inte ihop",
                "En stjärnbild är bara ett mönster sett från jorden. Stjärnorna ligger oftast på helt olika avstånd och har "
                + "inget med varandra att göra:\n\n" + list + "\n\nDen avlägsnaste är " + N(farthest / Math.Max(near, 0.1), 0) + " gånger längre bort än den närmaste. "
                + "Från en annan stjärna skulle mönstren se helt annorlunda ut, och om några hundratusen år har stjärnornas egna rörelser ändrat formen även härifrån."));
        }

        // Only zodiac constellations get the precession and astrology section.
        if (c.Zodiac)
            info.Deep.Add(("Djurkretsen är astronomi, inte astrologi",
                "Ekliptikan är solens skenbara väg över himlen under ett år – egentligen jordens banplan. "
                + "Stjärnbilderna längs den kallas djurkretsen. På grund av precessionen (jordaxeln vrider sig ett varv på ≈ 25 800 år) "
                + "har solens läge vid vårdagjämningen flyttat från Väduren till Fiskarna sedan antiken. Solen passerar dessutom "
                + "även Ormbäraren, som inte räknas in i astrologins tolv tecken. Stjärnornas lägen säger ingenting om människors öden."));

        return info;
    }

    /// <summary>
    /// Picks precision by size. 1 000 and above is rounded to hundreds (12 345 gives "12 300"),
    /// 10–999 gives whole numbers, 1–10 gives one decimal and 0,01–1 gives two decimals.
    /// </summary>
    private static string FormatFactor(double x)
    {
        if (x >= 1000) return N(Math.Round(x / 100) * 100, 0);
        if (x >= 100) return N(x, 0);
        if (x >= 10) return N(x, 0);
        if (x >= 1) return N(x);
        if (x >= 0.01) return N(x, 2);
        // Values below 0,01 use scientific notation: 0,00123 gives "1,23E-3". Negative values and
        // NaN fail every comparison above and end up here too.
        return x.ToString("0.###E+0", Sv);
    }
}
