/*
 * Parses two-line element sets into Tle records and propagates them with the near-Earth SGP4
 * model. Parse reads fixed columns, turning angles into radians and mean motion into radians per
 * minute. The Sgp4 constructor derives every epoch-dependent coefficient once into readonly
 * fields, so Propagate only evaluates drag, periodic and Kepler terms for a UTC instant.
 * ObserverPosition gives a site vector in the same equatorial frame, so the two vectors can be
 * subtracted.
 */
namespace Astronomy.Astro;

/// <summary>Förenklad rekord med elementen i ett TLE.</summary>
public sealed class Tle
{
    public required string Name { get; init; }
    public required string Line1 { get; init; }
    public required string Line2 { get; init; }

    public int Norad { get; init; }
    public DateTime EpochUtc { get; init; }
    public double BStar { get; init; }
    public double Incl { get; init; }
    public double Raan { get; init; }
    public double Ecc { get; init; }
    public double ArgP { get; init; }
    public double MeanAnomaly { get; init; }
    public double MeanMotion { get; init; }

    /// <summary>Omloppstid i minuter.</summary>
    public double PeriodMinutes => 1440.0 / RevsPerDay;
    /// <summary>
    /// MeanMotion is stored in rad/min, so this undoes the conversion in Parse; for example, 15.5
    /// rev/day gives PeriodMinutes 1440 / 15.5 ≈ 92.9.
    /// </summary>
    public double RevsPerDay => MeanMotion * 1440.0 / (2 * Math.PI);

    /// <summary>
    /// Invariant culture keeps the decimal point in TLE columns valid under any system locale;
    /// malformed text throws, and Parse catches that.
    /// </summary>
    private static double Field(string s) => double.Parse(s.Trim(), System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads the packed exponent form with an implied leading decimal point and a trailing signed
    /// exponent: " 12345-3" becomes 0.12345 × 10^-3 = 1.2345e-4, and a blank field yields 0.
    /// </summary>
    private static double Exp(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return 0;
        double sign = 1; if (s[0] == '-') { sign = -1; s = s[1..]; } else if (s[0] == '+') s = s[1..];
        int i = s.LastIndexOfAny(['-', '+']);
        if (i <= 0) return sign * Field("0." + s);
        return sign * Field("0." + s[..i]) * Math.Pow(10, Field(s[i..]));
    }

    public static Tle? Parse(string name, string l1, string l2)
    {
        try
        {
            // Rejects lines too short for the columns read below or not starting with their line
            // numbers; any exception while parsing also yields null.
            if (l1.Length < 63 || l2.Length < 63 || l1[0] != '1' || l2[0] != '2') return null;
            int yy = int.Parse(l1.Substring(18, 2), System.Globalization.CultureInfo.InvariantCulture);
            double doy = Field(l1.Substring(20, 12));
            // Two-digit years below 57 map to the 2000s and the rest to the 1900s; the day of year
            // is fractional and 1-based, so 1.5 is noon on January 1.
            DateTime epoch = new DateTime(yy < 57 ? 2000 + yy : 1900 + yy, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(doy - 1);
            int norad = int.Parse(l1.Substring(2, 5).Trim(), System.Globalization.CultureInfo.InvariantCulture);
            // Eccentricity has an implied leading decimal point, so "0001234" becomes 0.0001234.
            return new Tle
            {
                Name = name.Trim(), Line1 = l1, Line2 = l2,
                Norad = norad, EpochUtc = epoch,
                BStar = Exp(l1.Substring(53, 8)),
                Incl = Field(l2.Substring(8, 8)) * AstroMath.Deg,
                Raan = Field(l2.Substring(17, 8)) * AstroMath.Deg,
                Ecc = Field("0." + l2.Substring(26, 7).Trim()),
                ArgP = Field(l2.Substring(34, 8)) * AstroMath.Deg,
                MeanAnomaly = Field(l2.Substring(43, 8)) * AstroMath.Deg,
                MeanMotion = Field(l2.Substring(52, 11)) * 2 * Math.PI / 1440.0   // rev/dag → rad/min
            };
        }
        catch { return null; }
    }

    /// <summary>Tolkar flera i tre‑rads format (Celestrak).</summary>
    public static List<Tle> ParseMany(string text)
    {
        var list = new List<Tle>();
        var lines = text.Replace("\r", "").Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0).ToList();
        for (int i = 0; i + 2 < lines.Count; i++)
        {
            // The window slides one line at a time; a valid triple skips past its data lines,
            // while a failed parse lets the next line be tried as a name.
            if (lines[i + 1].StartsWith("1 ") && lines[i + 2].StartsWith("2 "))
            {
                var t = Parse(lines[i], lines[i + 1], lines[i + 2]);
                if (t != null) { list.Add(t); i += 2; }
            }
        }
        return list;
    }
}

/// <summary>
/// SGP4‑propagering: geocentrisk position (km) och hastighet (km/s) i en
/// ekvatoriell ram för datumets ögonblick (TEME‑liknande).
/// Perioden måste vara under 225 min — djuprymdsfallet saknar modellen.
/// </summary>
public sealed class Sgp4
{
    public Tle Tle { get; }
    public bool Supported { get; }
    const double Xke = 0.0743669161;                       // √(GM), jordradier^(3/2)/min
    const double Ck2 = 5.41308e-4, Ck4 = 6.2098875e-7, Xj3 = -2.53881e-6;
    const double Qoms2t = 1.88027916e-9, S0 = 1.01222928;
    const double Ae = 1.0;
    public const double EarthRadiusKm = 6378.135;
    const double A3ovk2 = -Xj3 / Ck2;

    readonly double _n, _a, _s4, _eta, _c1, _c4, _c5, _d2, _d3, _d4, _t3cof, _t4cof, _t5cof;
    readonly double _xmdot, _omgdot, _xnodot, _omgcof, _xmcof, _xnodcf, _t2cof, _xlcof, _aycof, _delmo, _sinmo;
    readonly double _x3thm1, _x1mth2, _x7thm1, _cosio, _sinio;
    /// <summary>
    /// True when perigee is below 220 km; the d and t coefficients are then neither computed nor
    /// applied, and they stay zero.
    /// </summary>
    readonly bool _simple;

    public Sgp4(Tle tle)
    {
        Tle = tle;
        Supported = tle.PeriodMinutes < 225;

        double no = tle.MeanMotion, ecco = tle.Ecc, inclo = tle.Incl, argpo = tle.ArgP,
               mo = tle.MeanAnomaly, bstar = tle.BStar;

        _cosio = Math.Cos(inclo); _sinio = Math.Sin(inclo);
        double cosio2 = _cosio * _cosio;
        _x3thm1 = 3 * cosio2 - 1; _x1mth2 = 1 - cosio2; _x7thm1 = 7 * cosio2 - 1;

        double eosq = ecco * ecco, betao2 = 1 - eosq, betao = Math.Sqrt(betao2);
        // Kepler's third law with Xke gives a first semi-major axis in Earth radii: 0.06763
        // rad/min (15.5 rev/day) gives (0.07437 / 0.06763)^(2/3) ≈ 1.065.
        double a1 = Math.Pow(Xke / no, 2.0 / 3.0);
        double del1 = 1.5 * Ck2 * _x3thm1 / (a1 * a1 * betao * betao2);
        double ao = a1 * (1 - del1 / 3 - del1 * del1 - 134.0 / 81.0 * del1 * del1 * del1);
        double delo = 1.5 * Ck2 * _x3thm1 / (ao * ao * betao * betao2);
        // Removes the J2 contribution from the element mean motion and semi-major axis; all later
        // terms use these recovered values.
        _n = no / (1 + delo);
        _a = ao / (1 - delo);

        // Perigee height in km above the equatorial radius; a circular orbit with a ≈ 1.065 lies
        // about 415 km up.
        double perigee = (_a * (1 - ecco) - 1) * EarthRadiusKm;

        _s4 = S0;
        double qoms24 = Qoms2t;
        // Below 156 km the density parameter follows perigee (perigee minus 78 km, or 20 km under
        // 98 km) and qoms24 is recomputed from it; otherwise S0 and Qoms2t apply.
        if (perigee < 156)
        {
            double s4 = perigee > 98 ? perigee - 78 : 20;
            qoms24 = Math.Pow((120 - s4) * (1 / EarthRadiusKm), 4);
            _s4 = s4 / EarthRadiusKm + 1;
        }
        _simple = perigee < 220;

        double tsi = 1 / (_a - _s4);
        _eta = _a * ecco * tsi;
        double etasq = _eta * _eta, eeta = ecco * _eta;
        double psisq = Math.Abs(1 - etasq);
        double coef = qoms24 * Math.Pow(tsi, 4);
        double coef1 = coef / Math.Pow(psisq, 3.5);
        double c2 = coef1 * _n * (_a * (1 + 1.5 * etasq + eeta * (4 + etasq))
                + 0.75 * Ck2 * tsi / psisq * _x3thm1 * (8 + 3 * etasq * (8 + etasq)));
        _c1 = bstar * c2;
        // Zero for near-circular orbits because the term divides by eccentricity; _xmcof uses the
        // same cutoff for its division by ecco·eta.
        double c3 = ecco > 1e-4 ? coef * tsi * A3ovk2 * _n * Ae * _sinio / ecco : 0;
        _x1mth2 = 1 - cosio2;
        _c4 = 2 * _n * coef1 * _a * betao2 * (_eta * (2 + 0.5 * etasq) + ecco * (0.5 + 2 * etasq)
                - (2 * Ck2 * tsi / (_a * psisq)) * (-3 * _x3thm1 * (1 - 2 * eeta + etasq * (1.5 - 0.5 * eeta))
                + 0.75 * _x1mth2 * (2 * etasq - eeta * (1 + etasq)) * Math.Cos(2 * argpo)));
        _c5 = 2 * coef1 * _a * betao2 * (1 + 2.75 * (etasq + eeta) + eeta * etasq);

        double theta4 = cosio2 * cosio2;
        double pinvsq = 1 / (_a * _a * betao2 * betao2);
        double temp1 = Ck2 * 3 * pinvsq * _n;
        double temp2 = temp1 * Ck2 * pinvsq;
        double temp3 = 1.25 * Ck4 * pinvsq * pinvsq * _n;

        _xmdot = _n + 0.5 * temp1 * betao * _x3thm1 + 0.0625 * temp2 * betao * (13 - 78 * cosio2 + 137 * theta4);
        _omgdot = -0.5 * temp1 * (1 - 5 * cosio2) + 0.0625 * temp2 * (7 - 114 * cosio2 + 395 * theta4)
                  + temp3 * (3 - 36 * cosio2 + 49 * theta4);
        double xhdot1 = -temp1 * _cosio;
        _xnodot = xhdot1 + (0.5 * temp2 * (4 - 19 * cosio2) + 2 * temp3 * (3 - 7 * cosio2)) * _cosio;

        _omgcof = bstar * c3 * Math.Cos(argpo);
        _xmcof = ecco > 1e-4 ? -(2.0 / 3.0) * coef * bstar / eeta : 0;
        _xnodcf = 3.5 * betao2 * xhdot1 * _c1;
        _t2cof = 1.5 * _c1;
        _xlcof = 0.125 * A3ovk2 * _sinio * (3 + 5 * _cosio) / (1 + _cosio);
        _aycof = 0.25 * A3ovk2 * _sinio;

        // Epoch values of (1 + eta·cos M)^3 and sin M, so the drag terms in Propagate measure
        // change since epoch and vanish when tsince is zero.
        _delmo = Math.Pow(1 + _eta * Math.Cos(mo), 3);
        _sinmo = Math.Sin(mo);

        if (!_simple)
        {
            double cc1sq = _c1 * _c1;
            _d2 = 4 * _a * tsi * cc1sq;
            double temp = _d2 * tsi * _c1 / 3;
            _d3 = (17 * _a + _s4) * temp;
            _d4 = 0.5 * temp * _a * tsi * (221 * _a + 31 * _s4) * _c1;
            _t3cof = _d2 + 2 * cc1sq;
            _t4cof = 0.25 * (3 * _d3 + _c1 * (12 * _d2 + 10 * cc1sq));
            _t5cof = 0.2 * (3 * _d4 + 12 * _c1 * _d3 + 6 * _d2 * _d2 + 15 * cc1sq * (2 * _d2 + cc1sq));
        }
    }

    /// <summary>Geocentrisk position (km) och hastighet (km/s). Null om banan inte stöds eller inte går att propagera.</summary>
    public (Vec3 pos, Vec3 vel)? Propagate(DateTime utc)
    {
        if (!Supported) return null;

        // Minutes since the element epoch; instants before it give negative values, which the
        // polynomials accept.
        double tsince = (utc - Tle.EpochUtc).TotalMinutes;

        // Sekulära termer
        double xmt = Tle.MeanAnomaly + _xmdot * tsince;
        double omegat = Tle.ArgP + _omgdot * tsince;
        double xnodt = Tle.Raan + _xnodot * tsince;
        double omega = omegat, xmp = xmt;
        double t2 = tsince * tsince;
        double xnode = xnodt + _xnodcf * t2;

        // Drag enters as polynomials in tsince: tempa scales the semi-major axis as a square,
        // tempe lowers eccentricity, and templ advances mean longitude.
        double tempa = 1 - _c1 * tsince;
        double tempe = Tle.BStar * _c4 * tsince;
        double templ = _t2cof * t2;

        if (!_simple)
        {
            double delomg = _omgcof * tsince;
            double delm = _xmcof * (Math.Pow(1 + _eta * Math.Cos(xmp), 3) - _delmo);
            double temp = delomg + delm;
            xmp += temp;
            omega -= temp;
            double t3 = t2 * tsince, t4 = t3 * tsince;
            tempa -= _d2 * t2 + _d3 * t3 + _d4 * t4;
            tempe += Tle.BStar * _c5 * (Math.Sin(xmp) - _sinmo);
            templ += _t3cof * t3 + t4 * (_t4cof + tsince * _t5cof);
        }

        double a = _a * tempa * tempa;
        double em = Tle.Ecc - tempe;
        // Returns null once the orbit has decayed below 0.95 Earth radii or eccentricity has left
        // [−0.001, 1); small negative values are then raised to 1e-6.
        if (a < 0.95 || em >= 1 || em < -0.001) return null;
        em = Math.Max(em, 1e-6);

        double xl0 = xmp + omega + xnode + _n * templ;

        double beta = Math.Sqrt(1 - em * em);
        double xn0 = Xke / Math.Pow(a, 1.5);
        // periodiska korrektioner
        double ep = em;
        double axn = ep * Math.Cos(omega);
        double temp0 = 1 / (a * beta * beta);
        double xll = temp0 * _xlcof * axn;
        double aynl = temp0 * _aycof;
        double xlt = xl0 + xll;
        double ayn = ep * Math.Sin(omega) + aynl;

        // Kepler i komponenterna
        double capu = (xlt - xnode) % (2 * Math.PI);
        double epw = capu;
        // Newton iteration of Kepler's equation in the eccentricity components axn and ayn,
        // stopping after 12 steps or once a step is below 1e-12 rad.
        for (int k = 0; k < 12; k++)
        {
            double sinE = Math.Sin(epw), cosE = Math.Cos(epw);
            double dEpw = (capu - ayn * cosE + axn * sinE - epw) / (1 - ayn * sinE - axn * cosE);
            epw += dEpw;
            if (Math.Abs(dEpw) < 1e-12) break;
        }
        double sinEpw = Math.Sin(epw), cosEpw = Math.Cos(epw);

        double ecosE = axn * cosEpw + ayn * sinEpw;
        double esinE = axn * sinEpw - ayn * cosEpw;
        double elsq = axn * axn + ayn * ayn;
        double temp1 = 1 - elsq;
        double pl = a * temp1;

        double r = a * (1 - ecosE);
        double rdot = Xke * Math.Sqrt(a) * esinE / r;
        double rfdot = Xke * Math.Sqrt(pl) / r;

        double temp2 = Math.Sqrt(1 - elsq);
        double temp3 = 1 / (1 + temp2);
        double cosu = a / r * (cosEpw - axn + ayn * esinE * temp3);
        double sinu = a / r * (sinEpw - ayn - axn * esinE * temp3);
        double u = Math.Atan2(sinu, cosu);
        double sin2u = 2 * sinu * cosu, cos2u = 2 * cosu * cosu - 1;

        double temp4 = Ck2 / pl;
        double temp5 = temp4 / pl;
        double rk = r * (1 - 1.5 * temp5 * temp2 * _x3thm1) + 0.5 * temp4 * _x1mth2 * cos2u;
        double uk = u - 0.25 * temp5 * _x7thm1 * sin2u;
        double nodek = xnode + 1.5 * temp5 * _cosio * sin2u;
        double inclk = Tle.Incl + 1.5 * temp5 * _cosio * _sinio * cos2u;

        double rdotk = rdot - xn0 * temp4 * _x1mth2 * sin2u;
        double rfdotk = rfdot + xn0 * temp4 * (_x1mth2 * cos2u + 1.5 * _x3thm1);

        double sinuk = Math.Sin(uk), cosuk = Math.Cos(uk);
        double sinik = Math.Sin(inclk), cosik = Math.Cos(inclk);
        double sinnok = Math.Sin(nodek), cosnok = Math.Cos(nodek);
        double xmx = -sinnok * cosik, xmy = cosnok * cosik;

        // u1 is the unit vector toward the satellite and u2 the in-plane direction of motion;
        // velocity combines the radial and transverse rates along them.
        Vec3 u1 = new(xmx * sinuk + cosnok * cosuk, xmy * sinuk + sinnok * cosuk, sinik * sinuk);
        Vec3 u2 = new(xmx * cosuk - cosnok * sinuk, xmy * cosuk - sinnok * sinuk, sinik * cosuk);

        // One Earth radius per minute is 6378.135 / 60 = 106.30225 km/s.
        const double velKm = 106.30225;   // jordradier/min → km/s
        Vec3 pos = u1 * (rk * EarthRadiusKm);
        Vec3 vel = u1 * rdotk + u2 * rfdotk; vel = vel * velKm;
        return (pos, vel);
    }

    /// <summary>
    /// Geocentriska observatörspositionen (km) i ekvatoriell ram, med
    /// jordens avplattning. <paramref name="lstDeg"/> är lokal
    /// stjärntid (GMST + longitud). Satellitens och observatörens
    /// positioner ska anges i samma ram.
    /// </summary>
    public static Vec3 ObserverPosition(double latDeg, double lstDeg)
    {
        // Flattening of the reference ellipsoid; c and s scale the radius to the site's equatorial
        // distance and polar height for a geodetic latitude.
        const double f = 1 / 298.26;
        double phi = latDeg * AstroMath.Deg, theta = lstDeg * AstroMath.Deg;
        double c = 1 / Math.Sqrt(1 + f * (f - 2) * Math.Sin(phi) * Math.Sin(phi));
        double s = (1 - f) * (1 - f) * c;
        double rho = EarthRadiusKm * c * Math.Cos(phi);
        // At the equator the vector length is 6378.135 km; at a pole z is 6378.135·(1 − f) ≈
        // 6356.75 km. Height above the ellipsoid is not included.
        return new Vec3(rho * Math.Cos(theta), rho * Math.Sin(theta), EarthRadiusKm * s * Math.Sin(phi));
    }
}
