/*
 * Computes a planet's heliocentric ecliptic position from orbital elements that drift linearly
 * with time t. HeliocentricEcliptic evaluates each element at t and scales the angles by
 * AstroMath.Deg. It then solves Kepler's equation through SolveKepler and rotates the in-plane
 * point into the ecliptic frame. Orbits holds one fixed element set per planet, with Earth and
 * Moon sharing a single entry.
 */
using static System.Math;
namespace Astronomy.Astro {
public sealed record OrbitalElements(double A, double E, double I, double L, double Peri,
    double Node, double DA, double DE, double DI, double DL, double DPeri, double DNode) {
    public Vec3 HeliocentricEcliptic(double t) {
        double a = A + DA * t, e = E + DE * t;
        double inc = (I + DI * t) * AstroMath.Deg;
        // The argument of perihelion is the longitude of perihelion minus the node, both taken at
        // t.
        double L1 = L + DL * t, pm = Peri + DPeri * t, om = (pm - (Node + DNode * t)) * AstroMath.Deg;
        double M = AstroMath.Norm180(L1 - pm) * AstroMath.Deg;
        double node = (Node + DNode * t) * AstroMath.Deg;
        double E1 = SolveKepler(M, e);
        // This is the position in the orbital plane with x toward perihelion; sqrt(1 - e²) scales
        // a to the ellipse's minor semi-axis.
        double x = a * (Cos(E1) - e), y = a * Sqrt(1 - e * e) * Sin(E1);
        double cw = Cos(om), sw = Sin(om), cO = Cos(node), sO = Sin(node), ci = Cos(inc), si = Sin(inc);
        // Rotating by the argument of perihelion, the inclination and the node carries the
        // in-plane point into the ecliptic frame, and Z depends only on the inclination and the
        // in-plane coordinates.
        double X = (cw * cO - sw * sO * ci) * x + (-sw * cO - cw * sO * ci) * y;
        double Y = (cw * sO + sw * cO * ci) * x + (-sw * sO + cw * cO * ci) * y;
        double Z = sw * si * x + cw * si * y;
        return new Vec3(X, Y, Z);
    }
    public static double SolveKepler(double m, double e) {
        // Newton's method solves E - e sin E = m, starting from m, or from pi when e is 0.8 or
        // more.
        double E = e < 0.8 ? m : PI;
        for (int i = 0; i < 30; i++) {
            // Iteration stops once a step falls below 1e-12 or after 30 steps and returns the last
            // estimate; with e = 0 the first step gives E = m.
            double d = (E - e * Sin(E) - m) / (1 - e * Cos(E));
            E -= d;
            if (Abs(d) < 1e-12) break;
        }
        return E;
    }
    public double SemiMajorAxis(double t) => A + DA * t;
    /// <summary>
    /// This is Kepler's third law, so a = 4 gives 4^1.5 = 8.
    /// </summary>
    public double PeriodYears(double t) => Pow(SemiMajorAxis(t), 1.5);
}
public static class Orbits {
    public static readonly OrbitalElements Mercury = new(0.38709927, 0.20563593, 7.00497902, 252.2503235, 77.45779628, 48.33076593,
        3.7e-07, 1.906e-05, -0.00594749, 149472.67411175, 0.16047689, -0.12534081);
    public static readonly OrbitalElements Venus = new(0.72333566, 0.00677672, 3.39467605, 181.9790995, 131.60246718, 76.67984255,
        3.9e-06, -4.107e-05, -0.0007889, 58517.81538729, 0.00268329, -0.27769418);
    public static readonly OrbitalElements EarthMoon = new(1.00000261, 0.01671123, -1.531e-05, 100.46457166, 102.93768193, 0,
        5.62e-06, -4.392e-05, -0.01294668, 35999.37244981, 0.32327364, 0);
    public static readonly OrbitalElements Mars = new(1.52371034, 0.0933941, 1.84969142, -4.55343205, -23.94362959, 49.55953891,
        1.847e-05, 7.882e-05, -0.00813131, 19140.30268499, 0.44441088, -0.29257343);
    public static readonly OrbitalElements Jupiter = new(5.202887, 0.04838624, 1.30439695, 34.39644051, 14.72847983, 100.47390909,
        -0.00011607, -0.00013253, -0.00183714, 3034.74612775, 0.21252668, 0.20469106);
    public static readonly OrbitalElements Saturn = new(9.53667594, 0.05386179, 2.48599187, 49.95424423, 92.59887831, 113.66242448,
        -0.0012506, -0.00050991, 0.00193609, 1222.49362201, -0.41897216, -0.28867794);
    public static readonly OrbitalElements Uranus = new(19.18916464, 0.04725744, 0.77263783, 313.23810451, 170.9542763, 74.01692503,
        -0.00196176, -4.397e-05, -0.00242939, 428.48202785, 0.40805281, 0.04240589);
    public static readonly OrbitalElements Neptune = new(30.06992276, 0.00859048, 1.77004347, -55.12002969, 44.96476227, 131.78422574,
        0.00026291, 5.105e-05, 0.00035372, 218.45945325, -0.32241464, -0.01262724);
}
}
