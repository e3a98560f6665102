/*
 * Holds fixed data for the Sun, the Moon and eight planets, and computes how each appears from
 * Earth at a time t measured in centuries of 36525 days. It also gives the Moon's phase and finds
 * the next time the Moon reaches a given phase. Compute gets Earth's heliocentric vector once,
 * negates it to get the Sun's geocentric vector, and passes both to ComputeBody for each body in
 * All. The Moon comes from a truncated series; planets come from their orbital elements with a
 * light-time correction. Star and StarNames build display names, and StarCatalog parses the
 * embedded star table once, on first access.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Media;

namespace Astronomy.Astro;

public static class SolarSystem
{
    /// <summary>Solens gravitationsparameter i km³/s².</summary>
    public const double GmSunKm3S2 = 1.327_124_400_18e11;

    /// <summary>
    /// Days that light needs to cross one astronomical unit; ComputeBody multiplies a distance in
    /// AU by this to get the light travel time in days.
    /// </summary>
    const double LightDaysPerAu = 0.005_775_518_3;

    static Color C(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

    // ----------------------------------------------------------------- data
    public static readonly BodyInfo Sun = new(
        "sun", "Solen", BodyKind.Sun, null,
        696_340,
        "Stjärna av spektraltyp G2V (gul dvärg) på huvudserien",
        "1 392 700 km (109 jorddiametrar)",
        "333 000 jordmassor (99,86 % av solsystemets massa)",
        "≈ 25 dygn vid ekvatorn, 35 vid polerna",
        "≈ 230 miljoner år ett varv runt Vintergatan",
        "5 772 K på ytan, ≈ 15 miljoner K i kärnan",
        "8 planeter",
        C(255, 228, 120));

    /// <summary>
    /// Sun and Moon carry no orbital elements (null); ComputeBody handles them through their Kind,
    /// so the Moon's position comes from MoonGeocentric.
    /// </summary>
    public static readonly BodyInfo Moon = new(
        "moon", "Månen", BodyKind.Moon, null,
        1737.4,
        "Jordens enda naturliga måne",
        "3 474 km (27 % av jordens)",
        "0,0123 jordmassor",
        "27,32 dygn – samma som omloppstiden (bunden rotation)",
        "Synodisk månad (nymåne till nymåne): 29,53 dygn",
        "−173 °C till +127 °C",
        "–",
        C(225, 225, 215));

    public static readonly BodyInfo Mercury = new(
        "mercury", "Merkurius", BodyKind.Planet, Orbits.Mercury,
        2439.7,
        "Stenplanet, den innersta och minsta",
        "4 879 km", "0,055 jordmassor",
        "58,6 dygn (ett soldygn är 176 dygn)", "88 dygn",
        "−180 °C till +430 °C", "0",
        C(190, 180, 170));
    public static readonly BodyInfo Venus = new(
        "venus", "Venus", BodyKind.Planet, Orbits.Venus,
        6051.8,
        "Stenplanet med tät koldioxidatmosfär",
        "12 104 km", "0,815 jordmassor",
        "243 dygn, baklänges (retrograd)", "224,7 dygn",
        "≈ 464 °C – varmast av alla planeter (växthuseffekt)", "0",
        C(255, 245, 210));
    public static readonly BodyInfo Mars = new(
        "mars", "Mars", BodyKind.Planet, Orbits.Mars,
        3389.5,
        "Stenplanet, röd av järnoxid",
        "6 779 km", "0,107 jordmassor",
        "24 h 37 min", "687 dygn",
        "−63 °C i medel", "2 (Phobos och Deimos)",
        C(255, 140, 90));
    public static readonly BodyInfo Jupiter = new(
        "jupiter", "Jupiter", BodyKind.Planet, Orbits.Jupiter,
        69_911,
        "Gasjätte, den största planeten",
        "139 820 km (11 jorddiametrar)", "317,8 jordmassor",
        "9 h 56 min", "11,86 år",
        "≈ −110 °C vid molntopparna", "över 90 kända",
        C(240, 215, 175));
    public static readonly BodyInfo Saturn = new(
        "saturn", "Saturnus", BodyKind.Planet, Orbits.Saturn,
        58_232,
        "Gasjätte med det tydligaste ringsystemet",
        "116 460 km", "95,2 jordmassor",
        "10 h 33 min", "29,4 år",
        "≈ −140 °C vid molntopparna", "över 270 kända",
        C(235, 210, 150));
    public static readonly BodyInfo Uranus = new(
        "uranus", "Uranus", BodyKind.Planet, Orbits.Uranus,
        25_362,
        "Isjätte som ligger på sidan (axellutning 98°)",
        "50 724 km", "14,5 jordmassor",
        "17 h 14 min, baklänges", "84 år",
        "≈ −195 °C", "28–29 kända",
        C(170, 225, 230));
    public static readonly BodyInfo Neptune = new(
        "neptune", "Neptunus", BodyKind.Planet, Orbits.Neptune,
        24_622,
        "Isjätte, den yttersta planeten",
        "49 244 km", "17,1 jordmassor",
        "16 h 6 min", "164,8 år",
        "≈ −200 °C", "16 kända",
        C(110, 150, 255));
    /// <summary>
    /// Earth uses the Earth–Moon orbit, so its position is that system's barycenter. It is listed
    /// in Planets but not in All, so Compute never returns a state for it.
    /// </summary>
    public static readonly BodyInfo Earth = new(
        "earth", "Jorden", BodyKind.Planet, Orbits.EarthMoon,
        6371.0,
        "Stenplanet – den enda platsen vi vet har liv",
        "12 742 km", "1 jordmassa (5,97 · 10²⁴ kg)",
        "23 h 56 min (stjärndygn)", "365,26 dygn",
        "15 °C i medel", "1 (Månen)",
        C(90, 150, 255));

    /// <summary>
    /// Nine entries: the Sun, the Moon and the seven planets other than Earth; Compute returns one
    /// state per entry, in this order.
    /// </summary>
    public static IReadOnlyList<BodyInfo> All { get; } = [Sun, Moon, Mercury, Venus, Mars, Jupiter, Saturn, Uranus, Neptune];
    public static IReadOnlyList<BodyInfo> Planets { get; } = [Mercury, Venus, Earth, Mars, Jupiter, Saturn, Uranus, Neptune];

    // --------------------------------------------------------- planetariet
    /// <summary>Heliocentrisk ekvatorialvektor till jord–månsystemets tyngdpunkt i AU.</summary>
    public static Vec3 EarthHelio(double t) =>
        AstroMath.EclipticToEquatorial(Orbits.EarthMoon.HeliocentricEcliptic(t));

    /// <summary>
    /// Earth's and the Sun's vectors are computed once here and shared by every body, rather than
    /// recomputed per body as the public overload does.
    /// </summary>
    public static List<BodyState> Compute(double t)
    {
        var earth = EarthHelio(t);
        var sunGeo = -earth;
        var result = new List<BodyState>(All.Count);
        foreach (var b in All)
            result.Add(ComputeBody(b, t, earth, sunGeo));
        return result;
    }

    public static BodyState ComputeBody(BodyInfo info, double t) =>
        ComputeBody(info, t, EarthHelio(t), -EarthHelio(t));

    /// <summary>
    /// Geo is the vector from Earth to the body and Helio the vector from the Sun to the body, both
    /// equatorial and in AU. For the Moon, the km result is scaled to AU before Earth's vector is
    /// added.
    /// </summary>
    static BodyState ComputeBody(BodyInfo info, double t, Vec3 earth, Vec3 sunGeo)
    {
        Vec3 geo, helio;
        switch (info.Kind)
        {
            case BodyKind.Sun:
                geo = sunGeo;
                helio = new Vec3(0, 0, 0);
                break;

            case BodyKind.Moon:
                geo = MoonGeocentric(t) * 6.6845871222684464e-9; // km → AU
                helio = geo + earth;
                break;

            default:
                var el = info.Orbit!;
                helio = AstroMath.EclipticToEquatorial(el.HeliocentricEcliptic(t));
                geo = helio - earth;
                // Ljusets utbredningstid ger planetens läge vid ljuset som SYNS,
                // dvs där den var när ljuset sändes ut.
                double delayCenturies = geo.Length * LightDaysPerAu / 36525.0;
                helio = AstroMath.EclipticToEquatorial(el.HeliocentricEcliptic(t - delayCenturies));
                // Earth is kept at time t and only the planet is moved back, so geo is the
                // planet's seen position relative to Earth now.
                geo = helio - earth;
                break;
        }

        // The Sun keeps these defaults: phase 0, fully lit, elongation 0.
        double phase = 0, illum = 1, elongation = 0;
        if (info.Kind is not BodyKind.Sun)
        {
            var toEarth = -geo;
            var toSun = sunGeo - geo;
            // The phase angle is the angle at the body between the directions to Earth and to the
            // Sun. 0° means the lit face points at us, 180° means it points away.
            phase = Angle(toEarth, toSun);
            // Lit fraction of the disc: phase 0° gives 1, 90° gives 0.5, 180° gives 0.
            illum = (1 + Math.Cos(phase * AstroMath.Deg)) / 2;
            // Elongation is the angle, seen from Earth, between the body and the Sun.
            elongation = Angle(geo, sunGeo);
        }

        double dGeo = geo.Length, hDist = helio.Length;
        // The Sun's value at 1 AU is −26.74, growing fainter with the log of distance. The Moon's
        // depends only on phase angle. Planets use distance from both Sun and Earth plus phase,
        // via PlanetMagnitude.
        double mag = info.Kind switch
        {
            BodyKind.Sun => -26.74 + 5 * Math.Log10(dGeo),
            BodyKind.Moon => -12.73 + 0.026 * phase + 4.0e-9 * Math.Pow(phase, 4),
            _ => PlanetMagnitude(info.Id, hDist, dGeo, phase),
        };

        // The body's radius over its distance in km gives the sine of its angular radius, in
        // degrees. Min(1, …) keeps Asin defined if the distance is smaller than the radius.
        // Example: the Moon's 1737.4 km at 384 400 km gives ratio 0.00452, which is about 0.259°.
        double ang = Math.Asin(Math.Min(1, info.RadiusKm / (dGeo * AstroMath.AuKm))) * AstroMath.Rad;
        // Ecliptic longitude and latitude come from the same geocentric vector, rotated back from
        // equatorial.
        var ecl = AstroMath.EquatorialToEcliptic(geo).ToSpherical();

        return new BodyState
        {
            Info = info,
            Geo = geo, Helio = helio,
            PhaseAngleDeg = phase, Illuminated = illum, ElongationDeg = elongation,
            Magnitude = mag, AngularRadiusDeg = ang,
            EclipticLongitude = ecl.lon, EclipticLatitude = ecl.lat,
        };
    }

    /// <summary>Vinkeln mellan två vektorer i grader.</summary>
    static double Angle(Vec3 a, Vec3 b) =>
        Math.Acos(Math.Clamp(a.Dot(b) / (a.Length * b.Length), -1, 1)) * AstroMath.Rad;

    /// <summary>Magnitud enligt Mallama &amp; Hilton 2018 för de yttre planeterna.</summary>
    static double PlanetMagnitude(string id, double r, double d, double i) => id switch
    {
        "mercury" => -0.42 + 5 * Math.Log10(r * d) + 0.038 * i - 0.000273 * i * i + 0.000002 * i * i * i,
        "venus" => -4.40 + 5 * Math.Log10(r * d) + 0.0009 * i + 0.000239 * i * i - 0.00000065 * i * i * i,
        "mars" => -1.52 + 5 * Math.Log10(r * d) + 0.016 * i,
        "jupiter" => -9.40 + 5 * Math.Log10(r * d) + 0.005 * i,
        "saturn" => -8.88 + 5 * Math.Log10(r * d) + 0.044 * i,
        "uranus" => -7.19 + 5 * Math.Log10(r * d),
        "neptune" => -6.87 + 5 * Math.Log10(r * d),
        _ => 99,
    };

    // ------------------------------------------------------------ Månen
    // Meeus kapitel 47 – förenklad tabell 47.A och 47.B.
    static readonly (int D, int M, int Mp, int F, double L, double R)[] MoonLR =
    {
        (0, 0, 1, 0, 6288774, -20905355), (2, 0, -1, 0, 1274027, -3699111),
        (2, 0, 0, 0, 658314, -2955968), (0, 0, 2, 0, 213618, -569925),
        (0, 1, 0, 0, -185116, 48888), (0, 0, 0, 2, -114332, -3149),
        (2, 0, -2, 0, 58793, 246158), (2, -1, -1, 0, 57066, -152138),
        (2, 0, 1, 0, 53322, -170733), (2, -1, 0, 0, 45758, -204586),
        (0, 1, -1, 0, -40923, -129620), (1, 0, 0, 0, -34720, 108743),
        (0, 1, 1, 0, -30383, 104755), (2, 0, 0, -2, 15327, 10321),
        (0, 0, 1, 2, -12528, 0), (0, 0, 1, -2, 10980, 79661),
        (4, 0, -1, 0, 10675, -34782), (0, 0, 3, 0, 10034, -23210),
        (4, 0, -2, 0, 8548, -21636), (2, 1, -1, 0, -7888, 24208),
        (2, 1, 0, 0, -6766, 30824), (1, 0, -1, 0, -5163, -8379),
        (1, 1, 0, 0, 4987, -16675), (2, -1, 1, 0, 4036, -12831),
        (2, 0, 2, 0, 3994, -10445), (4, 0, 0, 0, 3861, -11650),
        (2, 0, -3, 0, 3665, 14403), (0, 1, -2, 0, -2689, -7003),
        (2, 0, -1, 2, -2602, 0), (2, -1, -2, 0, 2390, 10056),
        (1, 0, 1, 0, -2348, 6322), (2, -2, 0, 0, 2236, -9884),
        (0, 1, 2, 0, -2120, 5751), (0, 2, 0, 0, -2069, 0),
    };
    /// <summary>
    /// Latitude terms, same argument layout as MoonLR, coefficients in millionths of a degree.
    /// </summary>
    static readonly (int D, int M, int Mp, int F, double B)[] MoonB =
    {
        (0, 0, 0, 1, 5128122), (0, 0, 1, 1, 280602), (0, 0, 1, -1, 277693),
        (2, 0, 0, -1, 173237), (2, 0, -1, 1, 55413), (2, 0, -1, -1, 46271),
        (2, 0, 0, 1, 32573), (0, 0, 2, 1, 17198), (2, 0, 1, -1, 9266),
        (0, 0, 2, -1, 8822), (2, -1, 0, -1, 8216), (2, 0, -2, -1, 4324),
        (2, 0, 1, 1, 4200), (2, 1, 0, -1, -3359), (2, -1, -1, 1, 2463),
        (2, -1, 0, 1, 2211), (2, -1, -1, -1, 2065), (0, 1, -1, -1, -1870),
        (4, 0, -1, -1, 1828), (0, 1, 0, 1, -1794),
    };

    /// <summary>Månens geocentriska position i km i ekvatorialkoordinater.</summary>
    public static Vec3 MoonGeocentric(double t)
    {
        // This series gives longitude referred to the date's own equinox. The next line shifts it
        // to J2000 so it matches the planets' frame.
        var (lon, lat, dist) = MoonEclipticOfDate(t);
        lon -= 1.3969713 * t; // precession från datumets ekvinoktium till J2000
        // The unit direction from longitude and latitude is rotated to equatorial and then scaled
        // by the distance in km.
        return AstroMath.EclipticToEquatorial(Vec3.FromSpherical(lon, lat)) * dist;
    }

    public static (double lon, double lat, double km) MoonEclipticOfDate(double t)
    {
        // Each angle is a quadratic in t, in degrees and not reduced to 0–360. The sine and cosine
        // helpers accept large values.
        double t2 = t * t;
        double lp = 218.3164477 + 481267.88123421 * t - 0.0015786 * t2;
        double d = 297.8501921 + 445267.1114034 * t - 0.0018819 * t2;
        double m = 357.5291092 + 35999.0502909 * t - 0.0001536 * t2;
        double mp = 134.9633964 + 477198.8675055 * t + 0.0087414 * t2;
        double f = 93.2720950 + 483202.0175233 * t - 0.0036539 * t2;

        double a1 = 119.75 + 131.849 * t;
        double a2 = 53.09 + 479264.29 * t;
        double a3 = 313.45 + 481266.484 * t;
        // This factor decreases slowly with t. It is applied once per unit of |M|, so terms with M
        // = ±2 get it squared, and terms with M = 0 are unscaled.
        double e = 1 - 0.002516 * t - 0.0000074 * t2;

        double sumL = 0, sumR = 0, sumB = 0;
        foreach (var (D, M, Mp, F, l, r) in MoonLR)
        {
            double w = Math.Pow(e, Math.Abs(M));
            double arg = D * d + M * m + Mp * mp + F * f;
            sumL += l * w * AstroMath.SinD(arg);
            sumR += r * w * AstroMath.CosD(arg);
        }
        foreach (var (D, M, Mp, F, b) in MoonB)
        {
            double w = Math.Pow(e, Math.Abs(M));
            sumB += b * w * AstroMath.SinD(D * d + M * m + Mp * mp + F * f);
        }

        // Extra additive terms that are not in the tables, added on top of the table sums.
        sumL += 3958 * AstroMath.SinD(a1)
              + 1962 * AstroMath.SinD(lp - f)
              + 318 * AstroMath.SinD(a2);
        sumB += -2235 * AstroMath.SinD(lp) + 382 * AstroMath.SinD(a3)
              + 175 * AstroMath.SinD(a1 - f) + 175 * AstroMath.SinD(a1 + f)
              + 127 * AstroMath.SinD(lp - mp) - 115 * AstroMath.SinD(lp + mp);

        // The sums are divided by 1e6 to convert millionths of a degree to degrees. The distance
        // adds metres/1000 to a mean distance in km.
        double lon = AstroMath.Norm360(lp + sumL / 1e6);
        double lat = sumB / 1e6;
        double dist = 385000.56 + sumR / 1000.0;
        return (lon, lat, dist);
    }

    /// <summary>Månens elongation öster om Solen i ekliptisk longitud, i grader.</summary>
    public static double MoonPhaseAngle(double t)
    {
        // Both longitudes are taken in the same J2000 ecliptic frame. The Sun's geocentric vector
        // is the negated heliocentric Earth vector.
        double mMoon = AstroMath.EquatorialToEcliptic(MoonGeocentric(t)).ToSpherical().lon;
        double mSun = AstroMath.EquatorialToEcliptic(-EarthHelio(t)).ToSpherical().lon;
        // Result in [0, 360): 0 is new moon, 90 first quarter, 180 full moon. Example: Moon at
        // 100°, Sun at 10° gives 90.
        return AstroMath.Norm360(mMoon - mSun);
    }

    /// <summary>
    /// The input is normalized first, so −5 is read as 355 and counts as new moon. New and full
    /// moon each get a 20° window around 0° and 180°. Quarters get windows of 80–100° and 260–280°.
    /// </summary>
    public static string MoonPhaseName(double e) => AstroMath.Norm360(e) switch
    {
        < 10 or >= 350 => "Nymåne",
        < 80 => "Tilltagande skära",
        < 100 => "Första kvarteret",
        < 170 => "Tilltagande måne (mer än halv)",
        < 190 => "Fullmåne",
        < 260 => "Avtagande måne (mer än halv)",
        < 280 => "Sista kvarteret",
        _ => "Avtagande skära",
    };

    /// <summary>Sökning efter nästa tidpunkt då Månens vinkel uppfyller target.</summary>
    public static DateTime NextMoonPhase(DateTime utc, double target)
    {
        // Diff is the signed gap between the Moon's angle and the target, folded to ±180. It rises
        // through zero when the target is passed. The time value comes from the T of a SkyFrame
        // built for u.
        double Diff(DateTime u) => AstroMath.Norm180(MoonPhaseAngle(new SkyFrame(u, 0, 0).T) - target);
        var lo = utc;
        double dLo = Diff(lo);
        // Samples at 1 h, 7 h, 13 h and so on after utc, up to 32 days, which is longer than one
        // lunation, so each target angle should be crossed.
        for (int h = 1; h <= 32 * 24; h += 6)
        {
            var hi = utc.AddHours(h);
            double dHi = Diff(hi);
            // A root is accepted only when Diff goes from negative to non-negative and the step
            // between samples is under 90°, so a smooth crossing of zero is taken, not a jump.
            if (dLo < 0 && dHi >= 0 && dHi - dLo < 90)
            {
                // 20 halvings shrink a 6-hour bracket to about 0.02 s. Hi stays on the side where
                // Diff ≥ 0, so the returned time is at or just after the crossing.
                for (int i = 0; i < 20; i++)
                {
                    var mid = lo + (hi - lo) / 2;
                    if (Diff(mid) < 0) lo = mid; else hi = mid;
                }
                return hi;
            }
            lo = hi; dLo = dHi;
        }
        // If no crossing is found within the window, the start time is returned unchanged.
        return utc;
    }
}

public sealed class Star
{
    public int Hip { get; init; }
    public double RaDeg { get; init; }
    public double DecDeg { get; init; }
    public double Mag { get; init; }
    /// <summary>
    /// B−V, luminosity and absolute magnitude default to NaN and stay NaN when the catalog field is
    /// empty or fails to parse. DistPc and Hip use 0 for missing values instead.
    /// </summary>
    public double BV { get; init; } = double.NaN;
    public string Spect { get; init; } = "";
    public double DistPc { get; init; }
    public string Proper { get; init; } = "";
    public string Bayer { get; init; } = "";
    public string Flam { get; init; } = "";
    public string Con { get; init; } = "";
    /// <summary>
    /// Unit direction built from RaDeg and DecDeg while the catalog is loaded.
    /// </summary>
    public Vec3 Dir { get; init; }
    public double Lum { get; init; } = double.NaN;
    public double AbsMag { get; init; } = double.NaN;

    public double DistLy => DistPc * AstroMath.LyPerPc;

    /// <summary>Bayer-beteckning med grekisk bokstav, t.ex. "α² Cen".</summary>
    public string BayerName
    {
        get
        {
            if (Bayer.Length == 0 || Con.Length == 0) return "";
            // The Bayer field is a Greek abbreviation optionally followed by "-" and a component
            // number. For example, "Alp-2" with Con "Cen" becomes α, then ², then " Cen".
            var parts = Bayer.Split('-');
            var g = StarNames.Greek(parts[0]);
            // An abbreviation missing from the Greek table gives no Bayer name, so DisplayName
            // moves on to the next choice.
            if (g is null) return "";
            return g + (parts.Length > 1 ? StarNames.Superscript(parts[1]) : "") + " " + Con;
        }
    }

    /// <summary>
    /// Choices in order: proper name, then Bayer name, then Flamsteed number plus constellation,
    /// then "HIP n", and finally the generic "Stjärna".
    /// </summary>
    public string DisplayName => Proper.Length > 0 ? Proper
        : BayerName is { Length: > 0 } b ? b
        : Flam.Length > 0 && Con.Length > 0 ? Flam + " " + Con
        : Hip > 0 ? $"HIP {Hip}" : "Stjärna";
}

/// <summary>Grekisk namntabell för Bayer-beteckningarna i HYG.</summary>
public static class StarNames
{
    /// <summary>
    /// Both lookups ignore case, so "alp" and "ALP" match. An unknown key returns null.
    /// </summary>
    public static string? Greek(string abbr) => GreekMap.TryGetValue(abbr, out var g) ? g : null;
    public static string? GreekWord(string abbr) => GreekNames.TryGetValue(abbr, out var g) ? g : null;

    /// <summary>
    /// Non-digit characters are dropped and each digit maps to its superscript form by index. For
    /// example, "12a" becomes "¹²".
    /// </summary>
    public static string Superscript(string digits) =>
        new(digits.Where(char.IsDigit).Select(c => "⁰¹²³⁴⁵⁶⁷⁸⁹"[c - '0']).ToArray());

    static readonly Dictionary<string, string> GreekMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Alp"] = "α", ["Bet"] = "β", ["Gam"] = "γ", ["Del"] = "δ", ["Eps"] = "ε",
        ["Zet"] = "ζ", ["Eta"] = "η", ["The"] = "θ", ["Iot"] = "ι", ["Kap"] = "κ",
        ["Lam"] = "λ", ["Mu"] = "μ", ["Nu"] = "ν", ["Xi"] = "ξ", ["Omi"] = "ο",
        ["Pi"] = "π", ["Rho"] = "ρ", ["Sig"] = "σ", ["Tau"] = "τ", ["Ups"] = "υ",
        ["Phi"] = "φ", ["Chi"] = "χ", ["Psi"] = "ψ", ["Ome"] = "ω",
    };

    static readonly Dictionary<string, string> GreekNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Alp"] = "alfa", ["Bet"] = "beta", ["Gam"] = "gamma", ["Del"] = "delta",
        ["Eps"] = "epsilon", ["Zet"] = "zeta", ["Eta"] = "eta", ["The"] = "theta",
        ["Iot"] = "iota", ["Kap"] = "kappa", ["Lam"] = "lambda", ["Mu"] = "my",
        ["Nu"] = "ny", ["Xi"] = "xi", ["Omi"] = "omikron", ["Pi"] = "pi",
        ["Rho"] = "rho", ["Sig"] = "sigma", ["Tau"] = "tau", ["Ups"] = "ypsilon",
        ["Phi"] = "fi", ["Chi"] = "chi", ["Psi"] = "psi", ["Ome"] = "omega",
    };
}

/// <summary>HYG-katalogen, inbäddad i binären.</summary>
public sealed class StarCatalog
{
    public IReadOnlyList<Star> Stars { get; }
    /// <summary>
    /// Maps a Hipparcos number to the star's index in Stars. Stars with Hip 0 are left out, and
    /// when a number repeats, TryAdd keeps the first index.
    /// </summary>
    readonly Dictionary<int, int> _byHip = new();

    StarCatalog(List<Star> stars)
    {
        Stars = stars;
        for (int i = 0; i < stars.Count; i++)
            if (stars[i].Hip > 0) _byHip.TryAdd(stars[i].Hip, i);
    }

    /// <summary>
    /// Returns −1 when the number is not in the catalog.
    /// </summary>
    public int IndexOfHip(int hip) => _byHip.TryGetValue(hip, out var i) ? i : -1;

    static StarCatalog? _instance;
    /// <summary>
    /// Loaded on first access and kept for all later calls. A failed load still stores a catalog,
    /// possibly empty, so the load is not retried.
    /// </summary>
    public static StarCatalog Instance => _instance ??= Load();

    /// <summary>
    /// Empty or unparseable text becomes NaN rather than throwing. This is used for the optional
    /// numeric columns.
    /// </summary>
    static double Num(string s) =>
        s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;

    static StarCatalog Load()
    {
        // The capacity only pre-sizes the list; the file may hold more or fewer stars.
        var stars = new List<Star>(42000);
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Astronomy.Data.stars.tsv")
                ?? throw new InvalidOperationException("Stjärndata saknas i programmet.");
            using var reader = new StreamReader(stream);
            var inv = CultureInfo.InvariantCulture;
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Blank lines and lines starting with '#' are skipped, as are rows with fewer than
                // 13 tab-separated fields.
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('\t');
                if (f.Length < 13) continue;
                // Column 1 is right ascension in hours; × 15 turns it into degrees (24 h = 360°).
                // The Hip, RA, Dec, magnitude and distance columns use strict parsing, so a
                // malformed value throws.
                double ra = double.Parse(f[1], inv) * 15.0, dec = double.Parse(f[2], inv);
                stars.Add(new Star
                {
                    Hip = f[0].Length > 0 ? int.Parse(f[0], inv) : 0,
                    RaDeg = ra, DecDeg = dec,
                    Mag = double.Parse(f[3], inv),
                    BV = Num(f[4]),
                    DistPc = f[5].Length > 0 ? double.Parse(f[5], inv) : 0,
                    Spect = f[6],
                    Proper = f[7], Bayer = f[8], Flam = f[9], Con = f[10],
                    Lum = Num(f[11]), AbsMag = Num(f[12]),
                    Dir = Vec3.FromSpherical(ra, dec),
                });
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a missing resource or a parse error, ends reading. The stars
            // parsed before it are kept and the error is logged instead of being rethrown.
            Infrastructure.Log.Error("Stjärnkatalogen kunde inte läsas", ex);
        }
        return new StarCatalog(stars);
    }
}
