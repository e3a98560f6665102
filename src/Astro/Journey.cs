/*
 * Turns a sky selection or an exoplanet host into a JourneyTarget whose direction, distance and
 * radius are in light years, then builds Swedish display text about that target. Create tries the
 * selection kinds in a fixed order and fills in fallbacks where catalogue values are NaN.
 * ForExoSystem builds a star target that carries its planets. The text helpers read a target's
 * distance or stellar fields and format through the shared Swedish culture, with Duration handing
 * long spans to Years and Round giving three significant figures.
 */
using System.Windows.Media;

namespace Astronomy.Astro;

/// <summary>Resmålet för resan: riktning, avstånd och kroppens storlek i ljusår under resans gång.</summary>
public static class Journey
{
    /// <summary>
    /// JourneyTarget stores distances and radii in light years, so kilometre and AU values are
    /// divided by these constants on the way in.
    /// </summary>
    public const double KmPerLy = 9.4607304725808e12;
    public const double SecondsPerYear = 3.15576e7;      // Julianskt år i sekunder
    public const double KmPerAu = 1.495978707e8;
    /// <summary>
    /// All numbers are formatted with Swedish conventions, so decimals print with a comma, e.g. 4,2
    /// år.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Sv = new("sv-SE");

    /// <summary>
    /// Checks Star, Dso, Small and Body in that order. If a kind is set but unusable (bad
    /// distance), it returns null at once without trying the later kinds.
    /// </summary>
    public static JourneyTarget? Create(SkySelection sel, IReadOnlyList<BodyState> bodies, ObjectInfo? info = null)
    {
        var desc = info?.Description ?? "";
        var facts = info?.Facts ?? [];

        if (sel.Star is { } star)
        {
            if (star.DistPc is <= 0 or >= 90_000) return null;   // 0 = parallax, 999999 = katalogens platshållare
            // A NaN temperature from B−V falls back to 6000 K so the colour, luminosity and radius
            // below stay defined.
            double t = StarPhysics.TemperatureFromBV(star.BV);
            if (double.IsNaN(t)) t = 6000;
            // Distance modulus M = m − 5·log10(d/10), used when the catalogue has no absolute
            // magnitude: m = 1 at 100 pc gives M = 1 − 5 = −4.
            double abs = !double.IsNaN(star.AbsMag) ? star.AbsMag : star.Mag - 5 * Math.Log10(star.DistPc / 10);
            double lum = StarPhysics.BolometricLuminosity(star, t);
            // The fallback luminosity is taken relative to the Sun's absolute magnitude 4.83. M =
            // −4 gives 10^(8.83/2.5) ≈ 3 400 solar luminosities.
            if (double.IsNaN(lum) || lum <= 0) lum = Math.Pow(10, (4.83 - abs) / 2.5);
            double rSun = StarPhysics.RadiusSolar(lum, t);
            // If no radius can be derived, the star is drawn at one solar radius. That is 695 700
            // km, about 7.35e-8 ly.
            if (double.IsNaN(rSun) || rSun <= 0) rSun = 1;
            return new JourneyTarget
            {
                Name = star.DisplayName, Dir = star.Dir, DistanceLy = star.DistLy, RadiusLy = rSun * 695_700 / KmPerLy,
                Color = StarPhysics.ColorFromTemperature(t), Star = star, AbsMag = abs, Temperature = t,
                RadiusSolar = rSun, Description = desc, Facts = facts,
            };
        }
        if (sel.Dso is { } dso)
        {
            if (dso.DistLy <= 0) return null;
            // The angular size is treated as a diameter in arcminutes, with 5′ assumed when
            // unknown. The radius is half the subtended width: 1000 ly and 60′ give 1000·tan(1°)/2
            // ≈ 8.7 ly.
            double ang = double.IsNaN(dso.SizeArcmin) ? 5 : dso.SizeArcmin;
            double rLy = dso.DistLy * Math.Tan(ang / 60 * Math.PI / 180) / 2;
            // The radius is floored at 0.05 ly so a tiny or distant object still has a visible
            // size.
            return new JourneyTarget
            {
                Name = dso.DisplayName, Dir = dso.Dir, DistanceLy = dso.DistLy, RadiusLy = Math.Max(rLy, 0.05),
                Dso = dso, Description = desc, Facts = facts,
            };
        }
        if (sel.Small is { } s)
        {
            // The position is evaluated at the current UTC time in a fixed SkyFrame, so direction
            // and distance change with each call.
            var st = s.State(new SkyFrame(DateTime.UtcNow, 59.33, 18.07));
            // Comets get a fixed 40 000 km radius. Otherwise a known diameter is halved, a missing
            // H gives 1 km, and H is converted with albedo 0.1: H = 15 gives 1329/√0.1·10^−3 ≈ 4.2
            // km diameter, 2.1 km radius.
            double r = s.Kind == SmallKind.Comet ? 40_000.0
                     : !double.IsNaN(s.DiameterKm) ? s.DiameterKm / 2
                     : double.IsNaN(s.H) ? 1
                     : 1329 / Math.Sqrt(0.1) * Math.Pow(10, -s.H / 5) / 2;
            return new JourneyTarget
            {
                Name = s.Name, Dir = st.Dir, DistanceLy = st.EarthDistance * KmPerAu / KmPerLy, RadiusLy = r / KmPerLy,
                Color = s.Kind == SmallKind.Comet ? Color.FromRgb(160, 240, 200) : Color.FromRgb(160, 150, 140),
                Small = s, Description = desc, Facts = facts,
            };
        }
        // The body is matched by its Info in the supplied state list. A state with a zero-length
        // geocentric vector is skipped because it has no direction to normalise.
        if (sel.Body is { } b && bodies.FirstOrDefault(x => x.Info == b) is { } bs
                              && bs.Geo.Length > 0)
        {
            // Only the Sun gets stellar fields. Other bodies keep NaN, so SizeComparison returns
            // an empty string for them.
            bool isSun = b.Kind == BodyKind.Sun;
            return new JourneyTarget
            {
                Name = b.Name, Dir = bs.Geo.Normalized(), DistanceLy = bs.DistanceKm / KmPerLy, RadiusLy = b.RadiusKm / KmPerLy,
                Color = b.Color, Body = bs,
                AbsMag = isSun ? 4.83 : double.NaN, Temperature = isSun ? StarPhysics.SunTemperature : double.NaN, RadiusSolar = isSun ? 1 : double.NaN,
                Description = desc, Facts = facts,
            };
        }
        return null;
    }

    /// <summary>Resa till en stjärna som har en känd planet: målet blir stjärnan, med planeterna i omloppsbana.</summary>
    public static JourneyTarget? ForExoSystem(Exoplanet p)
    {
        // Needs both coordinates and a positive distance, since direction and travel length depend
        // on them.
        if (double.IsNaN(p.RaDeg) || double.IsNaN(p.DecDeg) || double.IsNaN(p.DistPc) || p.DistPc <= 0) return null;
        // Keeps only planets with a positive semi-major axis, sorted innermost first.
        var planets = ExoplanetCatalog.SystemOf(p).Where(x => !double.IsNaN(x.A) && x.A > 0).OrderBy(x => x.A).ToList();
        double teff = double.IsNaN(p.StarTeff) ? 5500 : p.StarTeff;
        double rad = double.IsNaN(p.StarRadius) ? 1 : p.StarRadius;
        double lum = double.IsNaN(p.StarLum) ? 1 : p.StarLum;
        // AbsMag comes from luminosity with a solar bolometric magnitude of 4.74. The clamp to
        // 1e-6 keeps the logarithm finite, and luminosity 100 gives 4.74 − 5 = −0.26.
        return new JourneyTarget
        {
            Name = p.Star, Dir = Vec3.FromSpherical(p.RaDeg, p.DecDeg), DistanceLy = p.DistLy, RadiusLy = rad * 695_700 / KmPerLy,
            Color = StarPhysics.ColorFromTemperature(teff), AbsMag = 4.74 - 2.5 * Math.Log10(Math.Max(1e-6, lum)),
            Temperature = teff, RadiusSolar = rad, ExoPlanets = planets,
            Description = planets.Count == 1 ? $"{p.Star} har en känd planet, {p.Name}."
                                             : $"{p.Star} har {planets.Count} kända planeter.",
        };
    }

    // Hur lång tid olika farkoster skulle behöva för sträckan.
    public static readonly (string Name, string Note, double KmPerSec)[] Crafts =
    [
        ("Ljuset", "300 000 km/s – det snabbaste som finns", 299_792.458),
        ("Ljussegel (Breakthrough Starshot)", "planerat: 20 % av ljusets hastighet", 59_958.4916),
        ("Parker Solar Probe", "192 km/s – snabbaste farkosten hittills, nära solen", 191.7),
        ("Voyager 1", "17 km/s – den farkost som kommit längst bort", 16.9),
        ("Apollo-raket", "11 km/s – som resan till månen", 11),
        ("Jetplan", "900 km/h", 0.25),
        ("Bil", "110 km/h", 0.030555555555555555),
        ("Till fots", "5 km/h", 0.001388888888888889),
    ];

    /// <summary>
    /// Produces one row per craft, with the name and note on two lines and the time as distance ÷
    /// speed in seconds. At light speed, 4.24 ly takes ≈ 1.34e8 s, shown as "4,2 år".
    /// </summary>
    public static List<(string Label, string Value)> TravelTimes(JourneyTarget t)
    {
        var rows = new List<(string, string)>();
        foreach (var (name, note, kms) in Crafts)
        {
            // Interstellar trips drop the Apollo row, and trips inside the solar system drop the
            // light-sail row.
            if (t.Interstellar && name.StartsWith("Apollo", StringComparison.Ordinal)) continue;
            if (!t.Interstellar && name.StartsWith("Ljussegel", StringComparison.Ordinal)) continue;
            rows.Add((name + "\n" + note, Duration(t.DistanceKm / kms)));
        }
        return rows;
    }

    /// <summary>
    /// Picks the unit by size of the span, e.g. 1e6 s is under 90 days and prints "12 dygn". NaN or
    /// infinite input, such as zero speed or unknown distance, prints a dash.
    /// </summary>
    public static string Duration(double seconds)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return "–";
        double y = seconds / SecondsPerYear;
        if (seconds < 1) return seconds.ToString("0.00", Sv) + " sekunder";
        if (seconds < 120) return seconds.ToString("0", Sv) + " sekunder";
        if (seconds < 2 * 3600) return (seconds / 60).ToString("0", Sv) + " minuter";
        if (seconds < 3 * 86400) return (seconds / 3600).ToString("0.#", Sv) + " timmar";
        if (seconds < 90 * 86400) return (seconds / 86400).ToString("0", Sv) + " dygn";
        // Spans from 90 days up to two years are shown in months: 1e7 s is 0.317 years, which
        // prints "4 månader".
        if (y < 2) return (y * 12).ToString("0", Sv) + " månader";
        return Years(y);
    }

    public static string Years(double years)
    {
        if (years < 100) return years.ToString("0.#", Sv) + " år";
        // From 100 up to a million years the value is rounded to three significant figures, so 1
        // 732 841 would print as millions and 250 400 as "250 000 år".
        if (years < 1e6) return Round(years).ToString("N0", Sv) + " år";
        if (years < 1e9) return (years / 1e6).ToString("0.#", Sv) + " miljoner år";
        if (years < 1e12) return (years / 1e9).ToString("0.#", Sv) + " miljarder år";
        return (years / 1e12).ToString("0.#", Sv) + " biljoner år";
    }

    /// <summary>Runda av ett tal till tre värdesiffror, t.ex. 1 732 841 → 1 730 000.</summary>
    private static double Round(double v)
    {
        // The exponent keeps three digits: 48 215 has floor(log10) = 4, pow = 100, and 482.15
        // rounds to 482, giving 48 200. The input must be positive for the logarithm.
        double pow = Math.Pow(10, Math.Floor(Math.Log10(v)) - 2);
        return Math.Round(v / pow) * pow;
    }

    public static string Distance(double ly)
    {
        double km = ly * KmPerLy;
        // Math.Max keeps the value at least 1 km so Round's logarithm stays finite. The Moon's 384
        // 400 km prints "384 000 km".
        if (km < 2e6) return Round(Math.Max(km, 1)).ToString("N0", Sv) + " km";
        double au = km / KmPerAu;
        // One AU prints "1,00 AE (150 miljoner km)". Two decimals are used below 10 AU and one
        // above.
        if (au < 2000) return au.ToString(au < 10 ? "0.00" : "0.0", Sv) + " AE (" + (km / 1e6).ToString("N0", Sv) + " miljoner km)";
        if (ly < 1e6) return ly.ToString(ly < 100 ? "0.0" : "N0", Sv) + " ljusår";
        return (ly / 1e6).ToString("0.##", Sv) + " miljoner ljusår";
    }

    /// <summary>Tidsdilatation vid 99 % av ljusets hastighet (speciella relativitetsteorin): klockan ombord går saktare.</summary>
    public static string Relativity(JourneyTarget t)
    {
        const double beta = 0.99;
        // For β = 0.99, γ ≈ 7.09. Earth time is distance ÷ 0.99 with no acceleration phase, so 10
        // ly takes 10.1 years on Earth and 10.1/7.09 ≈ 1.4 years aboard.
        double gamma = 1 / Math.Sqrt(1 - beta * beta);
        double earth = t.DistanceLy / beta;     // tid för observatören kvar på jorden
        double ship = earth / gamma;            // tid ombord
        return $"Om ett rymdskepp kunde färdas i 99 % av ljusets hastighet skulle resan ta {Years(earth)} räknat på jorden – " +
               $"men bara {Years(ship)} för besättningen ombord. Det är Einsteins tidsdilatation: klockor som rör sig snabbt går långsammare.\n" +
               $"    γ = 1 / √(1 − v²/c²) = 1 / √(1 − 0,99²) ≈ {gamma.ToString("0.0", Sv)}\n" +
               $"    tid ombord = tid på jorden / γ = {Years(earth)} / {gamma.ToString("0.0", Sv)} ≈ {Years(ship)}";
    }

    /// <summary>Stjärntyp på svenska utifrån yttemperatur och radie.</summary>
    public static string StarType(double tempK, double rSolar)
    {
        // Radius classes are tested before temperature, and order matters. 3500 K at 150 R☉ is
        // "röd superjätte", but at 50 R☉ it falls through to plain "superjätte".
        if (double.IsNaN(rSolar) || double.IsNaN(tempK)) return "stjärna";
        if (rSolar < 0.05) return "vit dvärg";
        if (rSolar > 100 && tempK < 4500) return "röd superjätte";
        if (rSolar > 30 && tempK > 9000) return "blå superjätte";
        if (rSolar > 30) return "superjätte";
        if (rSolar > 8 && tempK < 5500) return tempK < 4000 ? "röd jätte" : "orange jätte";
        if (rSolar > 4) return tempK > 9000 ? "blåvit jättestjärna" : "jättestjärna";
        return tempK switch
        {
            > 10000 => "het blåvit stjärna",
            > 7500 => "vit stjärna",
            > 6000 => "gulvit stjärna",
            > 5200 => "gul dvärg – som solen",
            > 3900 => "orange dvärg",
            _ => "röd dvärg",
        };
    }

    /// <summary>Berättande jämförelse av stjärnans storlek med solen.</summary>
    public static string SizeComparison(JourneyTarget t)
    {
        double rs = t.RadiusSolar;
        if (double.IsNaN(rs)) return "";
        string name = t.Name;
        string type = StarType(t.Temperature, rs);
        // Temperature is rounded to the nearest 100 K.
        string head = $"{name} är en {type} med yttemperaturen {(Math.Round(t.Temperature / 100) * 100).ToString("N0", Sv)} K (solen: 5 800 K). ";
        // Radii within 5 % of the Sun's are reported as equal to it.
        if (Math.Abs(rs - 1) < 0.05) return head + "Radien är densamma som solens, 696 000 km.";
        double rAu = rs * 695_700 / KmPerAu;
        // The number of suns that fit inside is the volume ratio r³, e.g. 2 R☉ gives 8.
        string sz = rs >= 1.5
            ? $"Radien är ungefär {Fmt(rs)} gånger solens – {Fmt(rs * rs * rs)} solar skulle få plats inuti."
            : "Radien är " + Fmt(rs) + " gånger solens.";
        (string Name, double Orbit)[] objects =
        [
            ("Merkurius", 0.39), ("Venus", 0.72), ("jordens", 1), ("Mars", 1.52),
            ("asteroidbältet", 2.7), ("Jupiters", 5.2), ("Saturnus", 9.5),
        ];
        // Orbits are listed in increasing order, so the last one smaller than the radius is the
        // outermost one the surface would pass. At 764 R☉, about 3.55 AU, that is the asteroid
        // belt.
        var reach = objects.Where(o => rAu > o.Orbit).LastOrDefault();
        // No orbit passed gives an empty string. Otherwise "s" is appended unless the name already
        // ends in s.
        string cmp = reach.Name == null ? "" : reach.Name == "asteroidbältet"
            ? " Om den låg där solen är skulle ytan nå ut i asteroidbältet."
            : " Om den låg där solen är skulle ytan nå ut förbi " + reach.Name + (reach.Name.EndsWith('s') ? "" : "s") + " bana.";
        return head + sz + cmp;
    }

    /// <summary>
    /// Uses one decimal below 10 and three significant figures below a million, then switches to
    /// millions and billions with one decimal.
    /// </summary>
    private static string Fmt(double v) => v switch
    {
        < 10 => v.ToString("0.#", Sv),
        < 1e6 => Round(v).ToString("N0", Sv),
        < 1e9 => (v / 1e6).ToString("0.#", Sv) + " miljoner",
        _ => (v / 1e9).ToString("0.#", Sv) + " miljarder",
    };

    /// <summary>Ljusets resa: det du ser då är ljus som farit i rymden i X år.</summary>
    public static string LightFact(JourneyTarget t)
    {
        // Light travel time in seconds is distance divided by the speed of light in km/s.
        double s = t.DistanceKm / AstroMath.LightKmS;
        if (!t.Interstellar)
            return $"Ljuset från {t.Name} behöver {Duration(s)} för att nå oss – så ser vi {t.Name} som den var för {Duration(s)} sedan.";
        double ly = t.DistanceLy;
        // The light's departure year is this year minus the distance in light years, rounded.
        // There is no year zero: 0 is 1 f.Kr., −1 is 2 f.Kr. and so on.
        int year = DateTime.Now.Year - (int)Math.Round(ly);
        // Within 3000 ly a calendar year is printed, with non-positive years turned into f.Kr. (−5
        // becomes 6 f.Kr.). Farther light is described as an age through Years.
        return ly < 3000
            ? $"Ljuset du ser från {t.Name} i kväll lämnade den år {(year <= 0 ? 1 - year : year).ToString(System.Globalization.CultureInfo.InvariantCulture)}{(year <= 0 ? " f.Kr." : "")}."
            : $"Ljuset du ser från {t.Name} i kväll lämnade den för {Years(ly)} sedan.";
    }
}
