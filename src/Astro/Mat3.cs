/*
 * Immutable 3×3 matrix used to rotate Vec3 directions between coordinate frames: RotZ builds a
 * rotation, Apply multiplies it onto a column vector, the * operator chains rotations and
 * Transposed reverses one.
 */
namespace Astronomy.Astro;

/// <summary>En 3×3-matris, angiven rad för rad – rotationer mellan koordinatsystem.</summary>
public readonly struct Mat3
{
    /// <summary>
    /// Stored row by row: _mRC is row R, column C, in the constructor's argument order.
    /// </summary>
    private readonly double _m11, _m12, _m13, _m21, _m22, _m23, _m31, _m32, _m33;

    public Mat3(double m11, double m12, double m13, double m21, double m22, double m23, double m31, double m32, double m33)
    {
        _m11 = m11; _m12 = m12; _m13 = m13;
        _m21 = m21; _m22 = m22; _m23 = m23;
        _m31 = m31; _m32 = m32; _m33 = m33;
    }

    /// <summary>Aktiv rotation med vinkeln (radianer) kring z-axeln.</summary>
    public static Mat3 RotZ(double a)
    {
        double c = Math.Cos(a), s = Math.Sin(a);
        // Counterclockwise seen from +Z: RotZ(π/2) turns (1, 0, 0) into about (0, 1, 0).
        return new Mat3(c, -s, 0, s, c, 0, 0, 0, 1);
    }

    public Vec3 Apply(Vec3 v) => new(
        _m11 * v.X + _m12 * v.Y + _m13 * v.Z,
        _m21 * v.X + _m22 * v.Y + _m23 * v.Z,
        _m31 * v.X + _m32 * v.Y + _m33 * v.Z);

    public Mat3 Transposed => new(_m11, _m21, _m31, _m12, _m22, _m32, _m13, _m23, _m33);

    /// <summary>
    /// Standard product, so (a * b).Apply(v) equals a.Apply(b.Apply(v)), and b acts first.
    /// </summary>
    public static Mat3 operator *(Mat3 a, Mat3 b) => new(
        a._m11 * b._m11 + a._m12 * b._m21 + a._m13 * b._m31,
        a._m11 * b._m12 + a._m12 * b._m22 + a._m13 * b._m32,
        a._m11 * b._m13 + a._m12 * b._m23 + a._m13 * b._m33,
        a._m21 * b._m11 + a._m22 * b._m21 + a._m23 * b._m31,
        a._m21 * b._m12 + a._m22 * b._m22 + a._m23 * b._m32,
        a._m21 * b._m13 + a._m22 * b._m23 + a._m23 * b._m33,
        a._m31 * b._m11 + a._m32 * b._m21 + a._m33 * b._m31,
        a._m31 * b._m12 + a._m32 * b._m22 + a._m33 * b._m32,
        a._m31 * b._m13 + a._m32 * b._m23 + a._m33 * b._m33);
}
