/*
 * Builds a seeded point cloud for one deep-sky object and renders it as a glowing, dust-dimmed
 * image. The constructor derives an orthonormal frame from the object's sky direction, position
 * angle and axis ratio, then fills a particle list with a kind-specific generator. Draw projects
 * every particle through the caller's camera and adds a Gaussian splat for each into
 * half-resolution colour and dust buffers. It then tone-maps the buffers against a sampled
 * percentile into a reused premultiplied bitmap. Buffers and bitmap persist between Draw calls and
 * are rebuilt only when the view size changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Astronomy.Astro;

namespace Astronomy.Controls;

/// <summary>
/// Analytic volumetric renderer for deep-sky objects.
///
/// A nebula is an additively accumulating cloud of translucent light, so it can be drawn
/// directly with additive 3D splats. Galaxies, clusters and nebulae are sampled from
/// seeded procedural models.
///
/// Geometry lives in the object's own frame: unit disc in the orientation plane, z = thickness.
/// The rotated basis is computed once; per frame each point is projected, then splatted as a
/// Gaussian into a half-resolution premultiplied-BGRA bitmap.
/// </summary>
public sealed class DsoModel
{
    /// <summary>
    /// Catalogue numbers in this set get the Elliptical model instead of the spiral model when
    /// their kind is Galaxy.
    /// </summary>
    private static readonly HashSet<int> Ellipticals = new() { 32, 49, 59, 60, 84, 86, 87, 89, 105, 110 };

    /// <summary>
    /// Particles in object-frame units, built once by the constructor and read by every Draw call.
    /// </summary>
    private readonly P[] _p;
    /// <summary>
    /// Object-frame axes in world space; particle coordinates multiply these, so the disc plane is
    /// spanned by _ax and _ay.
    /// </summary>
    private readonly Vec3 _ax, _ay, _az;
    /// <summary>
    /// Resized together with _dust only when the half-resolution pixel count changes; otherwise
    /// both are cleared.
    /// </summary>
    private float[] _acc = Array.Empty<float>();   // BGR accumulation, 3 per pixel
    /// <summary>
    /// One dust-extinction weight per pixel, paired with _acc by pixel index.
    /// </summary>
    private float[] _dust = Array.Empty<float>();
    private WriteableBitmap? _bmp;

    public DeepSkyObject Dso { get; }

    public DsoModel(DeepSkyObject d)
    {
        Dso = d;
        // Seeding from the catalogue number makes the cloud the same every time a model is built
        // for that object.
        var rng = new Random(d.M * 7349 + 11);
        // Minor-to-major axis ratio, clamped to 0.08..1, and 1 when sizes are missing; for example
        // 10 and 4 arcmin give 0.4.
        double e = d.SizeArcmin > 0 && !double.IsNaN(d.Size2Arcmin) ? Math.Clamp(d.Size2Arcmin / d.SizeArcmin, 0.08, 1) : 1;
        // Without a catalogued angle a fallback is taken from the number, e.g. M = 31 gives 1457 %
        // 180 = 17 degrees.
        double ang = (double.IsNaN(d.AngleDeg) ? d.M * 47 % 180 : d.AngleDeg) * (Math.PI / 180);
        var dir = d.Dir;
        // Subtracts the part of +Z lying along dir, leaving a sky-plane vector; near the pole it
        // degenerates and +X is used instead.
        var h0 = new Vec3(0, 0, 1) - dir * dir.Z;
        h0 = h0.Length < 1e-6 ? new Vec3(1, 0, 0) : h0.Normalized();
        var t = new Vec3(0, 0, 1).Cross(dir);
        var l0 = t.Normalized();
        // When the cross product with +Z cannot reach unit length, because dir is near the pole,
        // the second axis is rebuilt from h0.
        if (l0.Length < 0.5)
        {
            t = h0.Cross(dir);
            l0 = t.Normalized();
        }

        // Rotates the reference axis within the sky plane by the position angle.
        t = h0 * Math.Cos(ang) + l0 * Math.Sin(ang);
        var h = t.Normalized();
        // dir × h completes the right-handed triad (h, l, dir).
        t = dir.Cross(h);
        var l = t.Normalized();
        var pts = new List<P>();
        switch (d.Kind)
        {
            // This guarded case has to precede the plain Galaxy case, which would otherwise catch
            // ellipticals too.
            case DsoKind.Galaxy when Ellipticals.Contains(d.M):
                _ax = h;
                _ay = l;
                _az = dir;
                Elliptical(pts, rng, e);
                break;
            case DsoKind.Galaxy:
            {
                // Tilt is acos of the axis ratio: e = 1 gives 0 (face-on), e = 0.5 gives 60
                // degrees, tipping the disc pole from dir toward l.
                double b = Math.Acos(Math.Clamp(e, 0.05, 1)); // tilt: pole leans toward view y
                t = dir * Math.Cos(b) + l * Math.Sin(b);
                var th = t.Normalized();
                _ax = h;
                t = th.Cross(h);
                _ay = t.Normalized();
                _az = th;
                Spiral(pts, rng, d.M);
                break;
            }

            case DsoKind.GlobularCluster:
                _ax = h;
                _ay = l;
                _az = dir;
                Globular(pts, rng);
                break;
            case DsoKind.OpenCluster or DsoKind.StarCloud or DsoKind.Asterism or DsoKind.DoubleStar:
                _ax = h;
                _ay = l;
                _az = dir;
                OpenCluster(pts, rng, d);
                break;
            case DsoKind.PlanetaryNebula:
                _ax = h;
                _ay = l;
                _az = dir;
                Planetary(pts, rng, e);
                break;
            case DsoKind.SupernovaRemnant:
                _ax = h;
                _ay = l;
                _az = dir;
                Remnant(pts, rng, e);
                break;
            default:
                _ax = h;
                _ay = l;
                _az = dir;
                Nebula(pts, rng, d);
                break;
        }

        _p = pts.ToArray();
    }

    /// <summary>
    /// Box–Muller sample; using 1 - NextDouble keeps the log argument in (0, 1], so it never yields
    /// infinity.
    /// </summary>
    private static double Gauss(Random r) =>
        Math.Sqrt(-2 * Math.Log(1 - r.NextDouble())) * Math.Cos(2 * Math.PI * r.NextDouble());

    /// <summary>
    /// Colour channels are pre-multiplied by flux; for dust particles Draw reads only R, as an
    /// extinction weight.
    /// </summary>
    private static void Add(List<P> l, double x, double y, double z, Color c, double flux, double size,
        bool dust = false) => l.Add(new P
    {
        X = (float)x,
        Y = (float)y,
        Z = (float)z,
        R = (float)(c.R / 255.0 * flux),
        G = (float)(c.G / 255.0 * flux),
        B = (float)(c.B / 255.0 * flux),
        Size = (float)size,
        Dust = dust
    });

    /// <summary>Logarithmic spiral galaxy in its own plane.</summary>
    private static void Spiral(List<P> l, Random r, int m)
    {
        var bulge = Color.FromRgb(255, 228, 185);
        var blue = Color.FromRgb(170, 195, 255);
        var hii = Color.FromRgb(255, 110, 160);
        var dust = Color.FromRgb(90, 60, 40);

        // Pitch angle of the arms; kTan below is its cotangent and sets how fast the angle grows
        // with log radius.
        const double pitch = 0.33161255787892263; // rad
        int arms = 2;
        double kTan = 1 / Math.Tan(pitch);
        for (int i = 0; i < 3000; i++)
        {
            Add(l, Gauss(r) * 0.10, Gauss(r) * 0.10, Gauss(r) * 0.07, bulge, 0.7, 0.025);
        }

        for (int i = 0; i < 16000; i++)
        {
            // Broad disc: half the points follow the arms, half fill the disc uniformly in angle.
            double rr = Math.Min(1.1, -Math.Log(1 - r.NextDouble() * 0.985) * 0.27 + 0.04);
            int arm = r.Next(arms);
            // Logarithmic-spiral angle; clamping the radius to 0.05 keeps the log at or above
            // zero, so the innermost points sit at the arm's starting angle.
            double th = Math.Log(Math.Max(rr, 0.05) / 0.05) * kTan + arm * 2 * Math.PI / arms;
            bool clumpy = r.NextDouble() < 0.5;
            // Arm points scatter around the arm angle with a spread that widens with radius, from
            // 0.16 rad at the centre to 0.28 rad at radius 1.
            double a = clumpy ? th + Gauss(r) * (0.16 + 0.12 * rr) : r.NextDouble() * 2 * Math.PI;
            var c = clumpy ? (r.NextDouble() < 0.6 ? blue : bulge) : bulge;
            Add(l, rr * Math.Cos(a), rr * Math.Sin(a), Gauss(r) * 0.018, c, clumpy ? 1.2 : 0.8, 0.025);
        }

        for (int i = 0; i < 260; i++)
        {
            double rr = 0.25 + r.NextDouble() * 0.7;
            // Star-forming knots follow the arm curve tightly, jittered by at most ±0.1 rad.
            double th = Math.Log(rr / 0.05) * kTan + r.Next(arms) * 2 * Math.PI / arms +
                        (r.NextDouble() - 0.5) * 0.2;
            Add(l, rr * Math.Cos(th), rr * Math.Sin(th), Gauss(r) * 0.01, hii, 2.2, 0.012);
        }

        for (int i = 0; i < 2600; i++)
        {
            double rr = 0.15 + r.NextDouble() * 0.85;
            // Dust sits 0.22 rad behind each arm; with flux 1.4 its R weight is 90/255 × 1.4 ≈
            // 0.49.
            double th = Math.Log(rr / 0.05) * kTan + r.Next(arms) * 2 * Math.PI / arms - 0.22 + Gauss(r) * 0.05;
            Add(l, rr * Math.Cos(th), rr * Math.Sin(th), Gauss(r) * 0.008, dust, 1.4, 0.035, true);
        }
    }

    private static void Elliptical(List<P> l, Random r, double ratio)
    {
        var c = Color.FromRgb(255, 225, 190);
        for (int i = 0; i < 9000; i++)
        {
            // Raising a uniform value to the 2.4 power concentrates points toward the centre.
            double rr = Math.Pow(r.NextDouble(), 2.4);
            double x = Gauss(r), y = Gauss(r), z = Gauss(r);
            double n = Math.Sqrt(x * x + y * y + z * z);
            // A normalized Gaussian vector gives a uniform direction; y and z are squashed by the
            // axis ratio.
            Add(l, x / n * rr, y / n * rr * ratio, z / n * rr * ratio, c, 1, 0.03);
        }
    }

    private static void Globular(List<P> l, Random r)
    {
        for (int i = 0; i < 9000; i++)
        {
            double rr = r.NextDouble() * 0.995;
            // Inverts the Plummer cumulative-mass profile with scale 0.16; e.g. rr = 0.5 gives rho
            // ≈ 0.21, and rr is kept below 1 so rho stays finite.
            double rho = 0.16 / Math.Sqrt(Math.Pow(rr, -2.0 / 3) - 1);
            if (rho > 1.2)
            {
                // Rejected draws retry the same index, so exactly 9000 particles are kept.
                i--;
                continue;
            }

            double x = Gauss(r), y = Gauss(r), z = Gauss(r);
            double n = Math.Sqrt(x * x + y * y + z * z);
            double q = r.NextDouble();
            // Roughly 8% orange and 3% blue stars; both get flux 3.0, the rest 0.8 to 1.4.
            var c = q < 0.08 ? Color.FromRgb(255, 170, 110) : q < 0.11 ? Color.FromRgb(180, 205, 255) : Color.FromRgb(255, 236, 205);
            double flux = q < 0.11 ? 3.0 : 0.8 + r.NextDouble() * 0.6;
            Add(l, x / n * rho, y / n * rho, z / n * rho, c, flux, 0.004);
        }
    }

    private static void OpenCluster(List<P> l, Random r, DeepSkyObject d)
    {
        // Particle count by kind: 3000 for star clouds, 2 for doubles, 5 for asterisms, 220
        // otherwise.
        int n = d.Kind == DsoKind.StarCloud ? 3000 : d.Kind == DsoKind.DoubleStar ? 2 : d.Kind == DsoKind.Asterism ? 5 : 220;
        for (int i = 0; i < n; i++)
        {
            double rr = Math.Pow(r.NextDouble(), 0.7);
            double x = Gauss(r), y = Gauss(r), z = Gauss(r);
            double m = Math.Sqrt(x * x + y * y + z * z);
            double q = r.NextDouble();
            var c = q < 0.7 ? Color.FromRgb(190, 210, 255) : q < 0.9 ? Color.FromRgb(255, 245, 230) : Color.FromRgb(255, 190, 130);
            // Cubing a uniform value makes most stars faint; flux spans 0.6 to 18.6.
            double flux = Math.Pow(r.NextDouble(), 3.0) * 18 + 0.6;
            Add(l, x / m * rr, y / m * rr, z / m * rr, c, flux, 0.006);
        }

        if (d.M == 45) // Pleiades nebulosity
        {
            for (int i = 0; i < 2500; i++)
            {
                Add(l, Gauss(r) * 0.35, Gauss(r) * 0.35, Gauss(r) * 0.2,
                    Color.FromRgb(120, 160, 255), 0.25, 0.08);
            }
        }
    }

    private static void Planetary(List<P> l, Random r, double ratio)
    {
        for (int i = 0; i < 9000; i++)
        {
            double x = Gauss(r), y = Gauss(r), z = Gauss(r);
            double n = Math.Sqrt(x * x + y * y + z * z);
            // Shell radius near 0.72; points beyond 0.78 take the outer colour, the rest the inner
            // one.
            double rr = 0.72 + Gauss(r) * 0.07;
            var c = rr > 0.78 ? Color.FromRgb(255, 90, 110) : Color.FromRgb(110, 230, 200);
            // The y flattening is limited to 0.7 so the shell never looks thinner than that.
            Add(l, x / n * rr, y / n * rr * Math.Max(ratio, 0.7), z / n * rr, c, 0.7, 0.05);
        }

        for (int i = 0; i < 1500; i++)
        {
            Add(l, Gauss(r) * 0.3, Gauss(r) * 0.3, Gauss(r) * 0.3,
                Color.FromRgb(120, 200, 255), 0.35, 0.08);
        }

        // Single bright central star.
        Add(l, 0, 0, 0, Colors.White, 40, 0.01);
    }

    private static void Remnant(List<P> l, Random r, double ratio)
    {
        // Filamentary shell built from short random walks starting on the shell.
        for (int k = 0; k < 70; k++)
        {
            double x = Gauss(r), y = Gauss(r), z = Gauss(r);
            double nn = Math.Sqrt(x * x + y * y + z * z);
            var pos = new Vec3(x / nn, y / nn, z / nn) * (0.6 + r.NextDouble() * 0.35);
            var dir = new Vec3(Gauss(r), Gauss(r), Gauss(r)).Normalized();
            for (int s = 0; s < 70; s++)
            {
                pos += dir * 0.012;
                // Bending the direction slightly at each step gives curved filaments instead of
                // straight rays.
                dir = (dir + new Vec3(Gauss(r), Gauss(r), Gauss(r)) * 0.15).Normalized();
                Add(l, pos.X, pos.Y * ratio, pos.Z,
                    r.NextDouble() < 0.7 ? Color.FromRgb(255, 120, 70) : Color.FromRgb(255, 200, 120), 0.9, 0.018);
            }
        }

        for (int i = 0; i < 4000; i++)
        {
            Add(l, Gauss(r) * 0.32, Gauss(r) * 0.32 * ratio, Gauss(r) * 0.3,
                Color.FromRgb(140, 170, 255), 0.4, 0.06);
        }

        // Central point source.
        Add(l, 0, 0, 0, Colors.White, 15, 0.01);
    }

    /// <summary>Smooth low-frequency field for the nebula's large-scale structure.</summary>
    private static double Noise(double x, double y, double z, int seed)
    {
        double val = 0, amp = 1, f = 1.6;
        // Four octaves, amplitude times 0.55 and frequency times 2.1 each time, so the result
        // stays within about ±2.02.
        for (int o = 0; o < 4; o++)
        {
            val += amp * Math.Sin(x * f * 1.7 + seed) * Math.Sin(y * f * 2.3 + seed * 0.7) *
                   Math.Sin(z * f * 1.9 + seed * 1.3 + x * f);
            amp *= 0.55;
            f *= 2.1;
        }

        return val;
    }

    /// <summary>
    /// Emission nebula: a handful of overlapping blobs, gated by a multi-octave field so the
    /// cloud is lumpy, with dark dust lanes, embedded stars and a bright central core.
    /// </summary>
    private static void Nebula(List<P> l, Random r, DeepSkyObject d)
    {
        var red = Color.FromRgb(255, 80, 115);
        var deep = Color.FromRgb(200, 60, 120);
        var blue = Color.FromRgb(110, 225, 215);
        var dust = Color.FromRgb(70, 40, 30);
        int seed = d.M * 3;

        // A few broad blobs rather than many small clumps — large coherent lobes.
        var blobs = new List<(Vec3 c, double s)>();
        // Blob centres are flattened in z, with scales from 0.25 to 0.6.
        for (int i = 0; i < 6; i++)
        {
            blobs.Add((new Vec3(Gauss(r) * 0.35, Gauss(r) * 0.35, Gauss(r) * 0.15), 0.25 + r.NextDouble() * 0.35));
        }

        int got = 0, guard = 0;
        // The guard caps attempts at 400000, so sparse noise fields can end with fewer than 16000
        // particles.
        while (got < 16000 && guard++ < 400000)
        {
            var (bc, bs) = blobs[r.Next(blobs.Count)];
            var p = bc + new Vec3(Gauss(r), Gauss(r), Gauss(r) * 0.5) * bs;
            double rr = p.Length;
            if (rr > 1.1)
            {
                continue;
            }

            // Density field: a point survives with a probability given by the noise field,
            // and points near the centre are brighter and bluer.
            double filament = Noise(p.X * 1.8, p.Y * 1.8, p.Z * 1.8, seed);
            // Survival probability: filament 0 gives 0.5^2.2 ≈ 0.22; values at or above about 0.71
            // always survive, at or below −0.71 never do.
            double dens = Math.Pow(Math.Clamp(0.5 + 0.7 * filament, 0, 1), 2.2);
            if (r.NextDouble() > dens)
            {
                continue;
            }

            got++;
            // Core weight is 1 at the centre and e^-1 at radius ≈ 0.245; it raises flux up to 1.65
            // and the chance of the blue colour.
            double core = Math.Exp(-rr * rr / 0.06);
            var c = r.NextDouble() < core * 0.8 ? blue : r.NextDouble() < 0.3 ? deep : red;
            Add(l, p.X, p.Y, p.Z, c, 0.45 + core * 1.2, 0.03 + 0.03 * r.NextDouble());
        }

        // Dark lanes: thin opaque dust in a different field, across the whole body rather
        // than only where the gas happens to be.
        int dusty = 0, dGuard = 0;
        while (dusty < 3000 && dGuard++ < 200000)
        {
            // Uniform samples in a flattened box, kept only inside the unit sphere where a second
            // noise field is high.
            var p = new Vec3((r.NextDouble() - 0.5) * 2, (r.NextDouble() - 0.5) * 2, (r.NextDouble() - 0.5) * 0.8);
            if (p.Length > 1 || Noise(p.X * 2.4, p.Y * 2.4, p.Z * 2.4, seed + 9) < 0.45)
            {
                continue;
            }

            // Dust is shifted 0.15 toward negative z.
            Add(l, p.X, p.Y, p.Z - 0.15, dust, 1.3, 0.04, true);
            dusty++;
        }

        // Embedded stars: a few bright anchors near the centre, then sparse background.
        for (int i = 0; i < 4; i++)
        {
            Add(l, Gauss(r) * 0.02, Gauss(r) * 0.02, Gauss(r) * 0.02,
                Color.FromRgb(215, 230, 255), 25, 0.004);
        }

        for (int i = 0; i < 60; i++)
        {
            Add(l, Gauss(r) * 0.3, Gauss(r) * 0.3, Gauss(r) * 0.2,
                Color.FromRgb(220, 225, 255), 1 + r.NextDouble() * 5, 0.004);
        }
    }

    /// <summary>Projects and splats the cloud, then tone-maps it in parallel across rows.</summary>
    public void Draw(DrawingContext dc, Size view, Vec3 center, double radius,
        Vec3 cam, Vec3 f, Vec3 r, Vec3 u, double focal, double opacity)
    {
        // Rendering is done at half resolution, rounded up; views under 4 pixels on a side draw
        // nothing.
        int w = (int)Math.Ceiling(view.Width / 2), h = (int)Math.Ceiling(view.Height / 2);
        if (w < 2 || h < 2)
        {
            return;
        }

        // Only _acc's length is compared, since _dust is always reallocated together with it.
        if (_acc.Length != w * h * 3)
        {
            _acc = new float[w * h * 3];
            _dust = new float[w * h];
        }
        else
        {
            Array.Clear(_acc);
            Array.Clear(_dust);
        }

        double hx = view.Width / 2, hy = view.Height / 2;
        var org = center - cam; // object origin relative to the camera

        foreach (ref var p in _p.AsSpan())
        {
            // Converts object-frame coordinates to a camera-relative world position scaled by
            // radius.
            var pos = org + (_ax * p.X + _ay * p.Y + _az * p.Z) * radius;
            // Depth along the forward axis; points behind or very close to the camera are skipped
            // to avoid division blow-up.
            double d = pos.Dot(f);
            if (d <= radius * 0.002)
            {
                continue;
            }

            // Perspective projection to full-resolution pixels, halved to the buffer grid; screen
            // y points down, hence the minus.
            double qx = (hx + focal * pos.Dot(r) / d) / 2, qy = (hy - focal * pos.Dot(u) / d) / 2;

            // Splat width follows the projected point size but is capped, with the
            // amplitude reduced for points that would be wider than the cap.
            double extPx = focal * p.Size * radius / d / 2;      // analytic splat: 2.5 σ, capped at 10 px
            double sigma = Math.Clamp(extPx, 0.85, 10.0);
            // Dividing by sigma² keeps each splat's total weight at 2π·amp; beyond the cap amp
            // falls as the square, e.g. extPx 20 gives amp 0.25.
            double amp = extPx > 10 ? (10 / extPx) * (10 / extPx) : 1;
            // The footprint covers ±2.5 sigma, clipped to the buffer afterward.
            int x0 = (int)Math.Floor(qx - 2.5 * sigma), x1 = (int)Math.Ceiling(qx + 2.5 * sigma);
            int y0 = (int)Math.Floor(qy - 2.5 * sigma), y1 = (int)Math.Ceiling(qy + 2.5 * sigma);
            if (x1 < 0 || y1 < 0 || x0 >= w || y0 >= h)
            {
                continue;
            }

            x0 = Math.Max(0, x0);
            y0 = Math.Max(0, y0);
            x1 = Math.Min(w - 1, x1);
            y1 = Math.Min(h - 1, y1);
            double inv2s2 = 1 / (2 * sigma * sigma), ampN = amp / (sigma * sigma);
            for (int py = y0; py <= y1; py++)
            {
                double dy = py + 0.5 - qy;
                for (int pxl = x0; pxl <= x1; pxl++)
                {
                    double dx = pxl + 0.5 - qx;
                    double wgt = Math.Exp(-(dx * dx + dy * dy) * inv2s2) * ampN;
                    // Negligible tail weights are skipped.
                    if (wgt < 1e-4)
                    {
                        continue;
                    }

                    int idx = py * w + pxl;
                    if (p.Dust)
                    {
                        // Dust accumulates one scalar from R only and never adds light.
                        _dust[idx] += (float)(wgt * p.R);
                    }
                    else
                    {
                        _acc[idx * 3] += (float)(wgt * p.R);
                        _acc[idx * 3 + 1] += (float)(wgt * p.G);
                        _acc[idx * 3 + 2] += (float)(wgt * p.B);
                    }
                }
            }
        }

        // Reference level: a high percentile of the lit pixels, taken from a sparse
        // sample rather than sorting every non-zero pixel.
        const int stride = 7;
        var sample = new List<float>(w * h / 8);
        // Every seventh pixel is sampled and only lit pixels are kept.
        for (int i = 0; i < w * h; i += stride)
        {
            float lum = _acc[i * 3] + _acc[i * 3 + 1] + _acc[i * 3 + 2];
            if (lum > 1e-6f)
            {
                sample.Add(lum);
            }
        }

        // No lit sample means nothing is drawn, and the bitmap from the previous call is left
        // unchanged.
        if (sample.Count == 0)
        {
            return; // nothing in view
        }

        sample.Sort();
        // 99.5th percentile of summed luminance, divided by 3 for a per-channel level; e.g. 1000
        // samples pick index 995.
        double refv = Math.Max(1e-9, sample[Math.Min(sample.Count - 1, (int)(sample.Count * 0.995))] / 3);
        // asNorm is 1/asinh(10); expo scales dust relative to the same reference level.
        double asNorm = 1 / Math.Log(10 + Math.Sqrt(1 + 100)), expo = 1 / refv;

        // The bitmap is reused when its size matches the buffers.
        _bmp = _bmp is { PixelWidth: var bw, PixelHeight: var bh } && bw == w && bh == h
            ? _bmp
            : new WriteableBitmap(w, h, 96, 96, PixelFormats.Pbgra32, null);

        // Asinh stretch relative to the reference level, normalized so the reference maps to 1.
        double Stretch(double x)
        {
            double a = x / refv * 10;
            return Math.Clamp(Math.Log(a + Math.Sqrt(a * a + 1)) * asNorm, 0, 1);
        }

        var buf = new byte[w * h * 4];
        // Rows are independent: each writes only its own slice of buf and only reads the
        // accumulators.
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                int idx = y * w + x;
                // Dust dims the light exponentially; e.g. a dust weight equal to refv keeps
                // e^-0.35 ≈ 70%.
                double ext = Math.Exp(-_dust[idx] * expo * 0.35);
                double cr = Stretch(_acc[idx * 3] * ext), cg = Stretch(_acc[idx * 3 + 1] * ext), cb = Stretch(_acc[idx * 3 + 2] * ext);
                double bright = Math.Max(cr, Math.Max(cg, cb));
                // Alpha also rises with dust darkness, so lanes occlude what lies behind even
                // where they emit nothing.
                double a = Math.Clamp(Math.Max(bright, (1.0 - ext) * 0.75), 0, 1) * opacity;
                int o = idx * 4;
                // Colour is multiplied by opacity as premultiplied BGRA requires.
                buf[o] = (byte)Math.Clamp(cb * 255 * opacity, 0, 255);
                buf[o + 1] = (byte)Math.Clamp(cg * 255 * opacity, 0, 255);
                buf[o + 2] = (byte)Math.Clamp(cr * 255 * opacity, 0, 255);
                // Alpha is held at or above the largest colour byte, keeping the premultiplied
                // pixel valid.
                buf[o + 3] = (byte)Math.Clamp(a * 255, Math.Max(buf[o], Math.Max(buf[o + 1], buf[o + 2])), 255);
            }
        });
        _bmp.WritePixels(new Int32Rect(0, 0, w, h), buf, w * 4, 0);
        // The half-resolution bitmap is stretched by two to fill the full view.
        dc.DrawImage(_bmp, new Rect(0, 0, w * 2, h * 2));
    }

    /// <summary>
    /// One particle: position in object-frame units of radius, flux-scaled colour, and size in the
    /// same units.
    /// </summary>
    private struct P
    {
        public float X, Y, Z, R, G, B, Size;
        public bool Dust;
    }
}
