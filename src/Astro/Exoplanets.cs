/*
 * Models one catalogued exoplanet and loads the full catalogue. Exoplanet keeps the raw row
 * values, with NaN for any number the catalogue lacks, and derives from them the star's
 * luminosity, the habitable zone, an equilibrium temperature, a size class, a Swedish method name,
 * a colour brush and a summary line; the derived values check for NaN and give NaN, false or a
 * fallback text. ExoplanetCatalog parses an embedded tab-separated resource once, on the first
 * read of All, estimates missing semi-major axes from the orbital period, and SystemOf groups
 * planets by equal star name.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Media;

namespace Astronomy.Astro;

/// <summary>En exoplanet, med allt som behövs för renderaren: stjärnans spektralklass och temperatur
/// (stjärnans färg), massan (planetens storlek) och jämviktstemperaturen (planetens färg).</summary>
public sealed class Exoplanet
{
    /// <summary>
    /// Conversion factors from Jupiter units, used by MassEarth and RadiusEarth; a NaN input stays
    /// NaN.
    /// </summary>
    public const double EarthMassesPerJupiter = 317.83;
    public const double EarthRadiiPerJupiter = 11.209;

    public required string Name { get; init; }
    public required string Star { get; init; }
    /// <summary>
    /// Optional numbers default to NaN, which the loader also stores for empty or unparsable
    /// fields, so the checks below can tell missing from zero.
    /// </summary>
    public double RaDeg { get; init; } = double.NaN;
    public double DecDeg { get; init; } = double.NaN;
    public double DistPc { get; init; } = double.NaN;
    public double StarMass { get; init; } = double.NaN;
    public double StarRadius { get; init; } = double.NaN;
    public double StarTeff { get; init; } = double.NaN;
    public string StarSpect { get; init; } = "";
    public double MassJ { get; init; } = double.NaN;
    public double RadiusJ { get; init; } = double.NaN;
    public double PeriodDays { get; init; } = double.NaN;
    /// <summary>
    /// 0 when the year field does not parse; Summary then leaves the year out.
    /// </summary>
    public int Year { get; init; }
    public bool Circumbinary { get; init; }

    /// <summary>Katalogens semi-major axis (AU). Saknas ibland — då skattas den ur banperioden.</summary>
    public double A { get; set; } = double.NaN;
    public double Ecc { get; init; } = double.NaN;
    public double Incl { get; init; } = double.NaN;
    /// <summary>Katalogens jämviktstemperatur (K), om den finns.</summary>
    public double TeqCatalog { get; init; } = double.NaN;
    public string Method { get; init; } = "";

    public double MassEarth => MassJ * EarthMassesPerJupiter;
    public double RadiusEarth => RadiusJ * EarthRadiiPerJupiter;
    public double DistLy => DistPc * AstroMath.LyPerPc;

    /// <summary>Stjärnans strålning relativt solen, från radie och temperatur.</summary>
    public double StarLum => !double.IsNaN(StarRadius) && !double.IsNaN(StarTeff)
        ? StarRadius * StarRadius * Math.Pow(StarTeff / StarPhysics.SunTemperature, 4) : double.NaN;

    /// <summary>Inre och yttre gränsen för det beboeliga avståndet.</summary>
    public (double Inre, double Yttre) HabitableZone
    {
        // Both edges in AU come from the luminosity in solar units, inner sqrt(L/1.1) and outer
        // sqrt(L/0.53); for L = 1 that gives about 0.95 to 1.37 AU.
        get { var l = StarLum; return double.IsNaN(l) ? (double.NaN, double.NaN) : (Math.Sqrt(l / 1.1), Math.Sqrt(l / 0.53)); }
    }

    /// <summary>Jämviktstemperatur – katalogens, eller beräknad ur stjärnan och banan.</summary>
    public double Teq
    {
        get
        {
            // A catalogue value always wins; the estimate needs star temperature, star radius and
            // A, including an A filled in by the loader.
            if (!double.IsNaN(TeqCatalog)) return TeqCatalog;
            if (double.IsNaN(StarTeff) || double.IsNaN(StarRadius) || double.IsNaN(A)) return double.NaN;
            // Solar radii to AU via 696,340 km per solar radius and 149,597,870.707 km per AU; 1
            // solar radius is about 0.00465 AU.
            var rStar = StarRadius * 696_340 / 149_597_870.707;   // AU
            // T = Teff·sqrt(R/(2a))·(1−0.3)^¼; a 5772 K star of 1 solar radius with a = 1 AU gives
            // 5772 × 0.0482 × 0.915 ≈ 255 K.
            return StarTeff * Math.Sqrt(rStar / (2 * A)) * Math.Pow(0.7, 0.25);   // albedo 0,3
        }
    }

    /// <summary>
    /// Both edges count as inside; missing luminosity or A makes this false rather than NaN.
    /// </summary>
    public bool InHabitableZone => HabitableZone is var hz && !double.IsNaN(hz.Inre) && !double.IsNaN(A) && A >= hz.Inre && A <= hz.Yttre;

    /// <summary>Storleks-/sammansättningsklass, efter radien eller annars massan.</summary>
    public string Kind
    {
        get
        {
            // Radius wins over mass when both exist; thresholds are in Earth radii, so RadiusJ 0.3
            // gives 3.36 and lands in Mini-Neptunus.
            if (!double.IsNaN(RadiusEarth))
            {
                double r = RadiusEarth;
                return r < 1.25 ? "Jordlik stenplanet" : r < 2 ? "Superjord" : r < 4 ? "Mini-Neptunus" : r < 8 ? "Neptunuslik" : "Gasjätte";
            }
            // The mass fallback, in Earth masses, has no mini-Neptune class; MassJ 0.1 gives 31.8
            // and lands in Neptunuslik.
            if (!double.IsNaN(MassEarth))
            {
                double m = MassEarth;
                return m < 2 ? "Jordlik stenplanet" : m < 10 ? "Superjord" : m < 50 ? "Neptunuslik" : m < 4000 ? "Gasjätte" : "Mycket tung gasjätte / brun dvärg";
            }
            return "Okänd typ";
        }
    }

    public string MethodSwedish => MethodName(Method);
    /// <summary>
    /// Matches the catalogue's method codes exactly and case-sensitively; any other text, including
    /// empty, gives Okänd metod.
    /// </summary>
    public static string MethodName(string m) => m switch
    {
        "transit" => "Transitmetoden",
        "RV" => "Radialhastighet",
        "imaging" => "Direkt avbildning",
        "microlensing" => "Gravitationell mikrolinsning",
        "timing" => "Tidsmätning (pulsar/förmörkelser)",
        "astrometry" => "Astrometri",
        "disk kinematics" => "Rörelser i stoftskiva",
        _ => "Okänd metod"
    };

    public Brush KindBrush
    {
        get
        {
            // A new brush is made on every read, coloured by ObjectInfoBuilder.PlanetColor.
            var brush = new SolidColorBrush(ObjectInfoBuilder.PlanetColor(this));
            // Freezing makes the brush immutable, so WPF can share it across threads and skip
            // change tracking.
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>Kort sammanfattning: avstånd, typ och upptäckt.</summary>
    public string Summary
    {
        get
        {
            var sv = CultureInfo.GetCultureInfo("sv-SE");
            var bits = new List<string>();
            // Swedish formatting gives a decimal comma and grouped thousands: 4.24 ly shows as 4,2
            // and 1234.6 as 1 235; the distance is left out when DistPc is missing, while type and
            // method are always present.
            if (!double.IsNaN(DistPc)) bits.Add(DistLy.ToString(DistLy < 100 ? "0.0" : "N0", sv) + " ljusår");
            bits.Add(Kind);
            bits.Add(Year > 0 ? $"{MethodSwedish} {Year}" : MethodSwedish);
            return string.Join(" · ", bits);
        }
    }
}

public static class ExoplanetCatalog
{
    /// <summary>
    /// Cached on the first read of All; an empty list from a failed load stays cached too.
    /// </summary>
    private static List<Exoplanet>? _all;
    public static IReadOnlyList<Exoplanet> All => _all ??= Load();

    private static List<Exoplanet> Load()
    {
        // 5400 is only the initial capacity, not a limit.
        var list = new List<Exoplanet>(5400);
        try
        {
            // A missing resource throws, is logged below and leaves an empty list.
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Astronomy.Data.exoplanets.tsv")
                ?? throw new InvalidOperationException("Exoplanetdata saknas i programmet.");
            using var r = new StreamReader(s);
            string? line;
            while ((line = r.ReadLine()) != null)
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('\t');
                // Rows with fewer than 20 fields are skipped; extra fields are ignored.
                if (f.Length < 20) continue;
                // Numbers go through Num, so a bad value becomes NaN instead of aborting the read;
                // Year falls back to 0 and Circumbinary is true only for the text 1. With StarMass
                // 1 and a 730.5-day period, the estimate below sets A to the cube root of 4, about
                // 1.59 AU.
                var p = new Exoplanet
                {
                    Name = f[0],
                    Star = f[1],
                    RaDeg = Num(f[2]), DecDeg = Num(f[3]), DistPc = Num(f[4]),
                    StarMass = Num(f[5]), StarRadius = Num(f[6]), StarTeff = Num(f[7]), StarSpect = f[9],
                    MassJ = Num(f[10]), RadiusJ = Num(f[11]), PeriodDays = Num(f[12]),
                    A = Num(f[13]), Ecc = Num(f[14]), Incl = Num(f[15]), TeqCatalog = Num(f[16]),
                    Method = f[17],
                    Year = int.TryParse(f[18], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y) ? y : 0,
                    Circumbinary = f[19] == "1"
                };
                // Halvstora axeln ur Keplers tredje lag när katalogen inte anger den.
                if (double.IsNaN(p.A) && !double.IsNaN(p.PeriodDays) && !double.IsNaN(p.StarMass))
                    p.A = Math.Cbrt(p.StarMass * Math.Pow(p.PeriodDays / 365.25, 2));
                list.Add(p);
            }
        }
        catch (Exception e)
        {
            // An error ends the read but keeps the planets added so far.
            Infrastructure.Log.Error("Exoplanetkatalogen kunde inte läsas", e);
        }
        return list;
    }

    /// <summary>
    /// Empty or unparsable text becomes NaN; the invariant culture expects a dot as decimal
    /// separator.
    /// </summary>
    private static double Num(string s) => s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;

    /// <summary>Alla planeter i samma system (samma stjärna), inklusive planeten själv.</summary>
    public static IEnumerable<Exoplanet> SystemOf(Exoplanet p) => All.Where(x => x.Star == p.Star);
}
