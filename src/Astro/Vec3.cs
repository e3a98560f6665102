namespace Astronomy.Astro;

/// <summary>En tredimensionell vektor – riktningar på himlen och lägen i rymden.</summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>
    /// A zero vector stays zero rather than turning into NaN.
    /// </summary>
    public Vec3 Normalized()
    {
        double l = Length;
        return l > 0 ? new Vec3(X / l, Y / l, Z / l) : this;
    }

    public double Dot(Vec3 o) => X * o.X + Y * o.Y + Z * o.Z;

    /// <summary>Kryssprodukten enligt högerhandsregeln.</summary>
    public Vec3 Cross(Vec3 o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

    /// <summary>Enhetsvektorn för longitud och latitud i grader.</summary>
    public static Vec3 FromSpherical(double lonDeg, double latDeg)
    {
        double lon = lonDeg * AstroMath.Deg, lat = latDeg * AstroMath.Deg;
        return new Vec3(Math.Cos(lat) * Math.Cos(lon), Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat));
    }

    /// <summary>Longitud (0–360°) och latitud i grader.</summary>
    public (double lon, double lat) ToSpherical()
    {
        double r = Length;
        if (r == 0) return (0, 0);
        return (AstroMath.Norm360(Math.Atan2(Y, X) / AstroMath.Deg), Math.Asin(Math.Clamp(Z / r, -1, 1)) / AstroMath.Deg);
    }

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator -(Vec3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vec3 operator *(Vec3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static Vec3 operator *(double k, Vec3 a) => a * k;
}
