/*
 * Builds, for one instant and observer, the Julian dates (TT from a fixed ΔT), sidereal times, the
 * precession matrix and one combined rotation from J2000 equatorial vectors to the local horizon
 * frame. The inverse is the transpose, because every factor is a rotation. Static helpers convert
 * horizon vectors to altitude and azimuth and apply refraction.
 */
namespace Astronomy.Astro;

/// <summary>
/// Koordinat- och tidsram för en observatör och en tidpunkt:
/// precession (J2000 → datum), JD, GMST/LST, matriser in/ut horisonramen.
/// </summary>
public sealed class SkyFrame
{
    private readonly Mat3 _fromHorizon;

    public DateTime Utc { get; }
    public double LatitudeDeg { get; }
    public double LongitudeDeg { get; }
    public double JdUt { get; }
    public double JdTt { get; }
    /// <summary>Seklar sedan J2000.0 (TT).</summary>
    public double T { get; }
    public double GmstDeg { get; }
    public double LstDeg { get; }
    public Mat3 Precession { get; }
    public Mat3 ToHorizonMatrix { get; }

    public SkyFrame(DateTime utc, double latitudeDeg, double longitudeDeg)
    {
        // Unspecified kinds are treated as local time by ToUniversalTime.
        Utc = utc.Kind == DateTimeKind.Utc ? utc : utc.ToUniversalTime();
        LatitudeDeg = latitudeDeg;
        LongitudeDeg = longitudeDeg;
        JdUt = JulianDay(Utc);
        // TT is UT plus the constant 69.2 s, so T is measured in Julian centuries of TT.
        JdTt = JdUt + DeltaTSeconds / 86400.0;
        T = (JdTt - 2451545.0) / 36525.0;

        // GMST (grader)
        double d = JdUt - 2451545.0;
        double tt = d / 36525.0;
        GmstDeg = AstroMath.Norm360(280.46061837 + 360.98564736629 * d + 0.000387933 * tt * tt - tt * tt * tt / 38710000.0);
        LstDeg = AstroMath.Norm360(GmstDeg + longitudeDeg);

        Precession = PrecessionMatrix(T);
        double phi = latitudeDeg * AstroMath.Deg;
        double sp = Math.Sin(phi), cp = Math.Cos(phi);
        var fixedTo = new Mat3(-sp, 0, cp, 0, 1, 0, cp, 0, sp);   // jordfix ekvatoriell → horisonten
        // Precesses to the equator of date, rotates by the local sidereal time about the pole,
        // then tilts by latitude; the tilt's first and third rows are the north and zenith
        // directions.
        ToHorizonMatrix = fixedTo * Mat3.RotZ(-LstDeg * AstroMath.Deg) * Precession;
        _fromHorizon = ToHorizonMatrix.Transposed;   // ortonormal: transponat = invers
    }

    /// <summary>
    /// The Unix epoch is JD 2440587.5, and a day has 86,400,000 ms.
    /// </summary>
    public static double JulianDay(DateTime utc)
        => 2440587.5 + (utc - DateTime.UnixEpoch).TotalMilliseconds / 86400000.0;

    /// <summary>J2000.0 → datums ekvatoriell (Meeus 21.3–21.7, principal termer).</summary>
    public static Mat3 PrecessionMatrix(double t)
    {
        double as2r = 4.84813681109536e-06;   // bågsekund i radianer
        double zeta = (2306.2181 * t + 0.30188 * t * t + 0.017998 * t * t * t) * as2r;
        double z = (2306.2181 * t + 1.09468 * t * t + 0.018203 * t * t * t) * as2r;
        double theta = (2004.3109 * t - 0.42665 * t * t - 0.041833 * t * t * t) * as2r;
        double ct = Math.Cos(theta), st = Math.Sin(theta);
        var mid = new Mat3(ct, 0, -st, 0, 1, 0, st, 0, ct);
        return Mat3.RotZ(z) * mid * Mat3.RotZ(zeta);
    }

    public Vec3 ToHorizon(Vec3 j2000) => ToHorizonMatrix.Apply(j2000);
    public Vec3 FromHorizon(Vec3 h) => _fromHorizon.Apply(h);

    public (double raDeg, double decDeg) EquatorialOfDate(Vec3 j2000)
        => Precession.Apply(j2000).ToSpherical();

    /// <summary>Höjd och azimut (från norr mot öst) i horisonramen.</summary>
    public static (double altDeg, double azDeg) AltAz(Vec3 h)
    {
        var u = h.Normalized();
        double alt = Math.Asin(Math.Clamp(u.Z, -1, 1)) / AstroMath.Deg;
        double az = AstroMath.Norm360(Math.Atan2(u.Y, u.X) / AstroMath.Deg);
        return (alt, az);
    }

    public static Vec3 FromAltAz(double altDeg, double azDeg)
    {
        double h = altDeg * AstroMath.Deg, a = azDeg * AstroMath.Deg;
        return new(Math.Cos(h) * Math.Cos(a), Math.Cos(h) * Math.Sin(a), Math.Sin(h));
    }

    /// <summary>Refraktion (grader) för sann höjd, formel av Hohenkerk/Bennett.</summary>
    public static double RefractionDeg(double trueAltDeg)
    {
        // Returns zero below −2°; the clamp to −1.9° keeps h + 5.11 away from zero. At 0° the
        // result is 1.02 / tan(2.016°) ≈ 29.0′ ≈ 0.483°.
        if (trueAltDeg < -2) return 0;
        double h = Math.Max(trueAltDeg, -1.9);
        return (1.02 / Math.Tan((h + 10.3 / (h + 5.11)) * AstroMath.Deg)) / 60.0;
    }

    /// <summary>Förskjut en ren riktning (horisonram) mot zenit med refraktionen.</summary>
    public static Vec3 Refract(Vec3 h)
    {
        // Above 30° altitude the vector is returned as given, without normalizing.
        if (h.Z > 0.5) return h;                       // högt uppe: ingen anledning
        var (alt, az) = AltAz(h);
        double r = RefractionDeg(alt);
        return r == 0 ? h.Normalized() : FromAltAz(alt + r, az);
    }

    public DateTime Local => TimeZoneInfo.ConvertTimeFromUtc(Utc, TimeZoneInfo.Local);
    public string LstText
    {
        get { var t = TimeSpan.FromHours(LstDeg / 15.0); return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}"; }
    }

    public const double DeltaTSeconds = 69.2;   // ΔT i sekunder
}
