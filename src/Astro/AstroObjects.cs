namespace Astronomy.Astro;

/// <summary>Projects J2000 angular coordinates into the current sky. Negative altitude means below the horizon.</summary>
public static class Topocentric
{
    /// <summary>A body's horizontal unit vector — paralax and all — so the Moon stays on it.</summary>
    public static Vec3 Horizon(BodyState b, SkyFrame f)
    {
        var z = f.ToHorizon(b.Geo.Normalized());
        if (b.Info.Kind == BodyKind.Moon)
        {
            // Distance in Earth equatorial radii; scaling the geocentric direction by it and
            // subtracting the unit up-vector moves the origin to the observer's spot on the
            // surface.
            double d = b.DistanceKm / AstroMath.EarthRadiusKm;
            // Example: at 60 radii the Moon's direction shifts by up to about 1/60 rad (≈ 1°) near
            // the horizon.
            z = (z * d - new Vec3(0, 0, 1)).Normalized();
        }
        return z;
    }

    public static (double AltDeg, double AzDeg) AltAz(SkySelection sel, SkyFrame f, IReadOnlyList<BodyState> bodies)
        => HorizonOf(sel, f, bodies) is { } h ? SkyFrame.AltAz(h) : (double.NaN, double.NaN);

    /// <summary>
    /// First set field wins in the order star, constellation, DSO, small body, satellite, body;
    /// null when nothing is selected or the body is not in the list.
    /// </summary>
    public static Vec3? HorizonOf(SkySelection sel, SkyFrame f, IReadOnlyList<BodyState> bodies)
    {
        if (sel.Star is { } s) return f.ToHorizon(s.Dir);
        if (sel.Constellation is { } cn) return f.ToHorizon(cn.Center);
        if (sel.Dso is { } d) return f.ToHorizon(d.Dir);
        if (sel.Small is { } sb) return f.ToHorizon(sb.State(f).Dir);
        if (sel.Sat is { } sat) return Services.SatelliteService.Look(sat, f.Utc, f.LatitudeDeg, f.LongitudeDeg)?.Horizon;
        if (sel.Body is { } bi) return bodies.FirstOrDefault(x => x.Info == bi) is { } bs ? Horizon(bs, f) : null;
        return null;
    }

    /// <summary>
    /// Only fixed-sky targets have a J2000 direction; others give null.
    /// </summary>
    public static Vec3? J2000Of(SkySelection sel) => sel.Star is { } s ? s.Dir : sel.Dso is { } d ? d.Dir : sel.Constellation?.Center;
}

/// <summary>
/// A tiny body's orbit — keplerian elements only.
/// </summary>
public sealed class SmallBody
{
    public required string Name { get; init; }
    public required SmallKind Kind { get; init; }
    public double H { get; init; } = double.NaN;     // absolute magnitude
    public double G { get; init; } = 0.15;           // slope (G for comets is k1, ~10)
    public double Q { get; init; }                   // perihelion distance, AU
    public double E { get; init; }                   // eccentricity
    public double I { get; init; }                   // inclination, deg
    public double Node { get; init; }                // longitude of ascending node, deg
    public double Peri { get; init; }                // argument of perihelion, deg
    public double Tp { get; init; }                  // time of perihelion, julian day TT
    public double DiameterKm { get; init; } = double.NaN;
    public string About { get; init; } = "";

    const double K = 0.01720209895;

    /// <summary>
    /// Semi-major axis from perihelion distance; e.g. q = 1, e = 0.5 gives a = 2 AU. Undefined for
    /// open orbits.
    /// </summary>
    public double A => E < 1 ? Q / (1 - E) : double.NaN;

    /// <summary>Orbital period in years (elliptic orbits only; NaN otherwise).</summary>
    public double PeriodYears => E < 1 ? Math.Pow(A, 1.5) : double.NaN;

    /// <summary>Aphelion distance, AU (the far end of an elliptic orbit).</summary>
    public double Aphelion => E < 1 ? A * (1 + E) : double.PositiveInfinity;

    /// <summary>Heliocentric ecliptic position (AU) at julian day TT <paramref name="jd"/>.</summary>
    public Vec3 HelioEcliptic(double jd)
    {
        double dt = jd - Tp, xp, yp;
        if (E < 0.999)  // Newton on Kepler's equation
        {
            double a = Q / (1 - E), n = K / Math.Pow(a, 1.5) * dt;
            // Wrapping the mean anomaly into [−π, π] keeps Newton's start near the root for long
            // time spans.
            n = Math.IEEERemainder(n, Math.PI * 2);
            // For high eccentricity, starting at ±π keeps Newton from overshooting near
            // perihelion; sign follows n so the root is bracketed.
            double ea = E < 0.8 ? n : Math.PI * Math.Sign(n == 0 ? 1 : n);
            for (int i = 0; i < 50; i++)
            {
                double d = (ea - E * Math.Sin(ea) - n) / (1 - E * Math.Cos(ea));
                ea -= d;
                if (Math.Abs(d) < 1e-12) break;
            }
            xp = a * (Math.Cos(ea) - E);
            yp = a * Math.Sqrt(1 - E * E) * Math.Sin(ea);
        }
        else if (E <= 1.001)  // parabolic: Barker's equation
        {
            // Barker's equation solved in closed form: with W = 3k·dt/√(2q³), s = cbrt(W/2 +
            // √(W²/4+1)) and tan(ν/2) = s − 1/s.
            double m = 3 * K / Math.Sqrt(2 * Q * Q * Q) * dt;
            double s = Math.Cbrt(m / 2 + Math.Sqrt(m * m / 4 + 1));
            // nu holds tan(ν/2), not ν; the position below uses the parabola's r = q(1 +
            // tan²(ν/2)) form.
            double nu = s - 1 / s;
            xp = Q * (1 - nu * nu);
            yp = 2 * Q * nu;
        }
        else  // hyperbolic
        {
            // Start guess asinh(n/e) is close for large n, where e·sinh F dominates; Newton
            // converges from it within the 60-step cap.
            double a = Q / (E - 1), n = K / Math.Pow(a, 1.5) * dt, f = Math.Asinh(n / E);
            for (int i = 0; i < 60; i++)
            {
                double d = (E * Math.Sinh(f) - f - n) / (E * Math.Cosh(f) - 1);
                f -= d;
                if (Math.Abs(d) < 1e-12) break;
            }
            xp = a * (E - Math.Cosh(f));
            yp = a * Math.Sqrt(E * E - 1) * Math.Sinh(f);
        }

        // Degrees to radians.
        double op = Peri * AstroMath.Deg, o = Node * AstroMath.Deg, i2 = I * AstroMath.Deg;
        double cp = Math.Cos(op), sp = Math.Sin(op), co = Math.Cos(o), so = Math.Sin(o), ci = Math.Cos(i2), si = Math.Sin(i2);
        // 3-1-3 rotation: argument of perihelion, inclination, node
        double x = xp * cp - yp * sp, y = xp * sp + yp * cp;
        // Ecliptic frame: node rotation about z after the inclination tilt about the line of
        // nodes.
        return new Vec3(x * co - y * ci * so, x * so + y * ci * co, y * si);
    }

    public SmallState State(SkyFrame f)
    {
        var earth = SolarSystem.EarthHelio(f.T);
        var helio = AstroMath.EclipticToEquatorial(HelioEcliptic(f.JdTt));
        var geo = helio - earth;
        // Light-time: 1 AU takes about 0.0057755 days (499 s), so a body at 2 AU is seen as it was
        // about 0.0116 days earlier.
        double lt = geo.Length * 0.0057755183;         // light-time, days
        // One light-time iteration; the Earth position stays at the observation time, so only the
        // body's position is retarded.
        helio = AstroMath.EclipticToEquatorial(HelioEcliptic(f.JdTt - lt));
        geo = helio - earth;
        double r = helio.Length, d = geo.Length;
        // Angle at the body between the Sun-to-body and Earth-to-body vectors; the clamp keeps
        // rounding from pushing Acos out of [−1, 1] and returning NaN.
        double phase = Math.Acos(Math.Clamp(helio.Dot(geo) / (r * d), -1, 1));
        return new SmallState(this, helio, geo, Magnitude(r, d, phase), phase * AstroMath.Rad);
    }

    public double Magnitude(double r, double d, double phase)
    {
        if (double.IsNaN(H)) return double.NaN;
        // Comet brightness uses H + 5 log d + 2.5·G·log r, so G here acts as the activity slope,
        // not the asteroid phase slope.
        if (Kind == SmallKind.Comet) return H + 5 * Math.Log10(d) + 2.5 * G * Math.Log10(r);
        double tan = Math.Tan(phase / 2), phi1 = Math.Exp(-3.33 * Math.Pow(tan, 0.63)), phi2 = Math.Exp(-1.87 * Math.Pow(tan, 1.22));
        // H–G phase law for asteroids; the floor of 1e-9 keeps Log10 finite if the blend drops to
        // zero.
        return H + 5 * Math.Log10(r * d) - 2.5 * Math.Log10(Math.Max(1e-9, (1 - G) * phi1 + G * phi2));
    }
}

/// <summary>A tiny body's place for a given moment. All positions/vectors are J2000 equatorial, AU.</summary>
public sealed record SmallState(SmallBody Body, Vec3 Helio, Vec3 Geo, double Magnitude, double PhaseDeg)
{
    public double SunDistance => Helio.Length;       // r, AU
    public double EarthDistance => Geo.Length;       // d, AU
    public Vec3 Dir => Geo.Normalized();
}

public sealed record BodyInfo(string Id, string Name, BodyKind Kind, OrbitalElements? Orbit, double RadiusKm, string Type, string Diameter, string Mass, string Day, string Year, string Temperature, string Moons, System.Windows.Media.Color Color);

/// <summary>A body's geometry for the current moment, as seen from Earth.</summary>
public sealed class BodyState
{
    public required BodyInfo Info { get; init; }
    public required Vec3 Geo { get; init; }
    public required Vec3 Helio { get; init; }
    public double DistanceAu => Geo.Length;
    public double DistanceKm => Geo.Length * AstroMath.AuKm;
    public double SunDistanceAu => Helio.Length;
    public double PhaseAngleDeg { get; init; }     // angle Sun–body as seen from Earth
    public double Illuminated { get; init; }        // 0..1
    public double ElongationDeg { get; init; }      // Sun–Earth–body angle
    public double Magnitude { get; init; }
    public double AngularRadiusDeg { get; init; }
    public double LightTimeSeconds => DistanceKm / AstroMath.LightKmS;
    public double EclipticLongitude { get; init; }
    public double EclipticLatitude { get; init; }
}
