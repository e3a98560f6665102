namespace Astronomy.Astro;

/// <summary>
/// Astronomisk grundmatematik: vinkelfunktioner i grader, normalisering och
/// byte av koordinatsystem (ekliptikalt ↔ ekvatoriellt J2000).
/// </summary>
public static class AstroMath
{
    public const double Deg = Math.PI / 180.0;              // radianer per grad
    public const double Rad = 180.0 / Math.PI;              // grader per radian
    public const double AuKm = 149_597_870.7;               // km per astronomisk enhet
    public const double LightKmS = 299_792.458;             // ljusets fart
    public const double LyPerPc = 3.26156;                  // ljusår per parsek
    public const double EarthRadiusKm = 6378.137;
    public const double ObliquityJ2000 = 23.4392911;        // ekliptikans lutning (grader)

    public static double Norm360(double d)
    {
        // C# % keeps the sign of the dividend, so -30 % 360 is -30; adding 360 gives 330. Result
        // is in [0, 360).
        d %= 360.0;
        return d < 0 ? d + 360.0 : d;
    }

    /// <summary>
    /// Maps to (-180, 180]: exactly 180 stays 180, while 190 becomes -170.
    /// </summary>
    public static double Norm180(double d)
    {
        d = Norm360(d);
        return d > 180.0 ? d - 360.0 : d;
    }

    public static double SinD(double d) => Math.Sin(d * Deg);
    public static double CosD(double d) => Math.Cos(d * Deg);

    /// <summary>Roterar riktning från ekliptikalt till ekvatoriellt system.</summary>
    public static Vec3 EclipticToEquatorial(Vec3 e)
    {
        // Rotation about the X axis (the equinox direction) by the fixed J2000 obliquity; X passes
        // through unchanged.
        double c = CosD(ObliquityJ2000), s = SinD(ObliquityJ2000);
        return new Vec3(e.X, c * e.Y - s * e.Z, s * e.Y + c * e.Z);
    }

    /// <summary>Roterar riktning från ekvatoriellt till ekliptikalt system.</summary>
    public static Vec3 EquatorialToEcliptic(Vec3 q)
    {
        // Inverse of EclipticToEquatorial: the same rotation with the sign of s flipped, so a
        // round trip returns the input.
        double c = CosD(ObliquityJ2000), s = SinD(ObliquityJ2000);
        return new Vec3(q.X, c * q.Y + s * q.Z, -s * q.Y + c * q.Z);
    }

    /// <summary>Formatera RA (grader) som "HHh MMm SSs".</summary>
    public static string FormatRa(double raDeg)
    {
        // 15 degrees per hour of right ascension, e.g. 83.82° gives 5.588 h, shown as 05h 35m 17s.
        double h = Norm360(raDeg) / 15.0;
        int hh = (int)h;
        double m = (h - hh) * 60.0;
        int mm = (int)m;
        int ss = (int)Math.Round((m - mm) * 60.0);
        // Rounding seconds can reach 60; carry into minutes, then into hours, wrapping 24h to 0h.
        if (ss == 60) { ss = 0; mm++; }
        if (mm == 60) { mm = 0; hh = (hh + 1) % 24; }
        return $"{hh:00}h {mm:00}m {ss:00}s";
    }

    public static string FormatDms(double deg, bool sign = true)
    {
        // Uses the Unicode minus sign, not an ASCII hyphen, for display.
        char s = deg < 0 ? '−' : '+';
        double a = Math.Abs(deg);
        int d = (int)a;
        double m = (a - d) * 60.0;
        int mm = (int)m;
        // Only seconds are rounded; d and mm are truncated, so the carries below keep 59.9999″
        // from printing as 60″.
        int ss = (int)Math.Round((m - mm) * 60.0);
        if (ss == 60) { ss = 0; mm++; }
        if (mm == 60) { mm = 0; d++; }
        // With sign false, positive values get no sign but negative ones still show the minus.
        return (sign ? s.ToString() : deg < 0 ? "−" : "") + $"{d}° {mm:00}′ {ss:00}″";
    }

    /// <summary>Kompasstreck (16-delad rosa) för ett azimutvärde.</summary>
    public static string CompassName(double azDeg)
    {
        string[] compass =
        {
            "N", "NNO", "NO", "ONO", "O", "OSO", "SO", "SSO",
            "S", "SSV", "SV", "VSV", "V", "VNV", "NV", "NNV"
        };
        // Each sector is 22.5° wide and centred on its point; rounding at 360 gives 16, which % 16
        // folds back to N.
        int idx = (int)Math.Round(Norm360(azDeg) / 22.5) % 16;
        return compass[idx];
    }
}
