using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Astronomy.Astro;

namespace Astronomy.Controls;

/// <summary>
/// Equirectangular maps bundled as resources, decoded once into CPU pixel arrays,
/// shaded per pixel inside a circle and cached as WriteableBitmaps sized to the
/// on-screen diameter. When a map fails to load nothing is drawn, so the caller
/// keeps its own approximation.
/// </summary>
public static class SphereTextures
{
    // Longitude offset that turns a chosen face of each body toward the viewer.
    private static double FacingU(string id) => id switch
    {
        "jupiter" => 0.37,
        "mars" => 0.70,
        "moon" => 0.5,
        "earth" => 0.53,
        _ => 0.5,
    };

    public static bool Has(string id) => Get(id) is not null;

    private static readonly Dictionary<string, Map?> Maps = [];

    private static Map? Get(string id)
    {
        if (Maps.TryGetValue(id, out var m))
            return m;
        m = null;
        try
        {
            // Only the ring map is PNG, because its alpha channel carries the ring opacity.
            var ext = id == "saturn_ring" ? "png" : "jpg";
            using var st = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"Astronomy.Planets.{id}.{ext}");
            if (st is not null)
            {
                var bmp = new FormatConvertedBitmap(
                    BitmapDecoder.Create(st, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0],
                    PixelFormats.Bgra32, null, 0);
                // After conversion to Bgra32 each pixel is four bytes in B, G, R, A order, with
                // the stride tight at width times 4.
                var px = new byte[bmp.PixelWidth * bmp.PixelHeight * 4];
                bmp.CopyPixels(px, bmp.PixelWidth * 4, 0);
                m = new Map { W = bmp.PixelWidth, H = bmp.PixelHeight, Px = px };
            }
        }
        catch
        {
            m = null; // fall back to the shaded disc
        }

        // Failures are cached as null too, so a missing or bad resource is tried only once per id.
        Maps[id] = m;
        return m;
    }

    private sealed class Map
    {
        public required int W, H;
        public required byte[] Px;
    }

    /// <summary>
    /// f is the normalised distance across the ring band, 0 at the inner edge and 1 at the outer;
    /// outside 0..1, or with no ring map, the ring is treated as fully clear.
    /// </summary>
    public static double RingAlpha(double f)
    {
        var m = Get("saturn_ring");
        if (m is null || f < 0 || f > 1)
            return 0;
        var w = m.W;
        var h = m.H;
        var x = (int)(f * (w - 1));
        var y = h / 2;
        // Reads only the alpha channel of the map's middle row, so only the ring texture's opacity
        // profile matters, never its colour. f maps across the ring width.
        return m.Px[((y * w) + x) * 4 + 3] / 255.0;
    }

    /// <summary>Bilinear sample of the map at a normalised u (wraps), v (0..1).</summary>
    private static (double B, double G, double R) Sample(Map m, double u, double v)
    {
        u -= Math.Floor(u);
        // The half-pixel offset centres texels, so that u = 0 sits on the wrap seam between the
        // last and first columns.
        var fx = (u * m.W) - 0.5;
        var fy = Math.Clamp(v, 0, 1) * (m.H - 1);
        var x0 = (int)Math.Floor(fx);
        var y0 = (int)fy;
        var tx = fx - x0;
        var ty = fy - y0;
        var x1 = (x0 + 1) % m.W;
        // Wraps negative x0, which occurs when u is near 0 after the half-pixel shift, into the
        // last column, so the seam blends across the map edge.
        x0 = ((x0 % m.W) + m.W) % m.W;
        var y1 = Math.Min(m.H - 1, y0 + 1);
        var i00 = ((y0 * m.W) + x0) * 4;
        var i10 = ((y0 * m.W) + x1) * 4;
        var i01 = ((y1 * m.W) + x0) * 4;
        var i11 = ((y1 * m.W) + x1) * 4;
        var p = m.Px;

        double C(int k) =>
            ((p[i00 + k] * (1 - tx)) + (p[i10 + k] * tx)) * (1 - ty) +
            ((p[i01 + k] * (1 - tx)) + (p[i11 + k] * tx)) * ty;

        return (C(0), C(1), C(2));
    }

    // One bitmap per id and size, up to 2.3 MB each. A smooth zoom passes through hundreds of
    // sizes, so the cache starts over once it holds 32 bitmaps; a frame draws far fewer.
    private static readonly Dictionary<string, (WriteableBitmap Bmp, double Sig)> Cache = [];

    /// <summary>
    /// Paints a planet's map into the already-begun DrawingContext as a shaded
    /// image of diameter 2*pr at p. toCam is the unit vector from the
    /// body toward the viewer; pole is its north rotation axis; toSun is the unit
    /// vector toward the Sun; ringShadow also subtracts Saturn's ring shadow.
    /// Returns false when no map is loaded.
    /// </summary>
    public static bool DrawPlanet(DrawingContext dc, string id, Point p, double pr,
        Vec3 camRight, Vec3 camUp, Vec3 toCam, Vec3 pole, Vec3 toSun, bool ringShadow)
    {
        if (Get(id) is not { } m)
            return false;
        // One bitmap pixel per screen pixel, between 8 and 760 pixels across.
        var dim = (int)Math.Clamp(Math.Ceiling(pr * 2), 8, 760);
        // The hash rounds to six decimals, so very small changes in orientation can fall below the
        // 1e-9 comparison and keep the old image.
        var sig = Hash(dim, camRight, camUp, toCam, pole, toSun);
        (WriteableBitmap Bmp, double Sig) entry;
        var key = id + ":" + dim;
        // The signature guards against a stale image when the view or lighting changes at the same
        // size. The ringShadow flag is not part of it, so the same id and size drawn with and
        // without ring shadow reuse whichever was rendered last.
        if (!Cache.TryGetValue(key, out entry) || Math.Abs(entry.Sig - sig) > 1e-9)
        {
            // Reuse the old bitmap only when its size still matches. The key holds the size, so
            // this is normally true whenever an entry exists.
            var bmp = entry.Bmp is { } existing && existing.PixelWidth == dim
                ? existing
                : new WriteableBitmap(dim, dim, 96, 96, PixelFormats.Pbgra32, null);
            RenderPlanet(bmp, m, id, camRight, camUp, toCam, pole, toSun, ringShadow);
            entry = (bmp, sig);
            if (!Cache.ContainsKey(key) && Cache.Count >= 32) Cache.Clear();
            Cache[key] = entry;
        }

        dc.DrawImage(entry.Bmp, new Rect(p.X - pr, p.Y - pr, pr * 2, pr * 2));
        return true;
    }

    private static double Hash(int size, params Vec3[] v)
    {
        double h = size;
        foreach (var x in v)
            h = (h * 1.000003) + (x.X * 3.1) + (x.Y * 5.7) + (x.Z * 7.3);
        return Math.Round(h, 6);
    }

    private static void RenderPlanet(WriteableBitmap bmp, Map map, string id,
        Vec3 R, Vec3 U, Vec3 V, Vec3 pole, Vec3 sun, bool ringShadow)
    {
        var dim = bmp.PixelWidth;
        var buf = new byte[dim * dim * 4];
        // Spin basis: e1 is the view direction projected onto the equator plane,
        // e2 = pole x e1.
        var e1v = V - (pole * V.Dot(pole));
        // When the view runs along the pole the projection vanishes, so an arbitrary fixed vector
        // gives a stable, if arbitrary, facing.
        var e1 = e1v.Length < 1e-6
            ? pole.Cross(new Vec3(0.3, 0.5, 0.8)).Normalized()
            : e1v.Normalized();
        var e2 = pole.Cross(e1);
        var spin = FacingU(id);
        var isMoon = id is "moon" or "mercury";
        var isGasGiant = id is "jupiter" or "saturn" or "uranus" or "neptune" or "venus";
        var r = dim / 2.0;

        for (var py = 0; py < dim; py++)
        {
            var dy = (r - (py + 0.5)) / r;
            for (var px = 0; px < dim; px++)
            {
                var dx = (px + 0.5 - r) / r;
                var q = (dx * dx) + (dy * dy);
                if (q > 1)
                    continue;
                var nz = Math.Sqrt(1 - q);
                var nrm = (R * dx) + (U * dy) + (V * nz);
                var lat = Math.Asin(Math.Clamp(nrm.Dot(pole), -1, 1));
                var u = Math.Atan2(nrm.Dot(e2), nrm.Dot(e1)) / (2 * Math.PI);
                // Sample returns channels in B, G, R order.
                var (bb, gg, rr) = Sample(map, spin + u, (0.5 - (lat / Math.PI)));

                var c = nrm.Dot(sun);
                double shade;
                if (isMoon)
                    shade = c <= 0 ? 0 : 2 * c / (c + nz); // airless lunar-day profile
                else
                    shade = Math.Clamp((c * 1.05) + 0.03, 0, 1) *
                            (isGasGiant ? 0.55 + (0.45 * Math.Sqrt(nz)) : 0.8 + (0.2 * nz));
                // Ring shadow: follow the ray toward the Sun to the ring plane.
                if (shade > 0 && ringShadow)
                {
                    var t = sun.Dot(pole);
                    // With the Sun almost in the ring plane the ray meets that plane too far away
                    // to matter, and the division would blow up.
                    if (Math.Abs(t) > 1e-4)
                    {
                        // Distance along the sun ray from the surface point to the ring plane.
                        // Only positive tt counts, so points whose ray toward the Sun leaves the
                        // plane behind are never shadowed.
                        var tt = -nrm.Dot(pole) / t;
                        if (tt > 0)
                        {
                            var pt = nrm + (sun * tt);
                            var rad = pt.Length;
                            // Ring band in planet radii. The 1.03 divisor below is 2.27 - 1.24, so
                            // a hit at radius 1.755 samples the ring at f = 0.5.
                            if (rad > 1.24 && rad < 2.27)
                                shade *= 1 - (0.85 * RingAlpha((rad - 1.24) / 1.03));
                        }
                    }
                }

                // Shade may go up to 1.25, so lit pixels can be brightened past the map; the byte
                // clamps below cap the result.
                shade = Math.Clamp(shade, 0, 1.25);
                if (id == "earth")
                {
                    // Atmosphere: a steel-blue rim mist, lit only on the day side.
                    var atmo = Math.Pow(1 - nz, 2.2) * 0.75;
                    var lit = Math.Clamp((c * 1.4) + 0.15, 0, 1);
                    bb = (bb * (1 - atmo)) + (255 * atmo * lit);
                    gg = (gg * (1 - atmo)) + (185 * atmo * lit);
                    rr = (rr * (1 - atmo)) + (110 * atmo * lit);
                }
                // Alpha ramps from 0 to 1 over the outermost screen pixel of the disc, which
                // anti-aliases the edge. At r = 50, a pixel 0.01 of the radius inside the edge
                // gets soft 0.5.
                var soft = Math.Clamp((1 - Math.Sqrt(q)) * r, 0.0, 1.0);

                var i = ((py * dim) + px) * 4;
                // The buffer is Pbgra32, so the colours are premultiplied by multiplying them by
                // soft as well as by alpha.
                buf[i + 0] = (byte)Math.Clamp(bb * shade * soft, 0, 255);
                buf[i + 1] = (byte)Math.Clamp(gg * shade * soft, 0, 255);
                buf[i + 2] = (byte)Math.Clamp(rr * shade * soft, 0, 255);
                buf[i + 3] = (byte)(soft * 255);
            }
        }

        bmp.WritePixels(new Int32Rect(0, 0, dim, dim), buf, dim * 4, 0);
    }

    /// <summary>
    /// Star sphere drawn from the sun's map: the map's luminance relative to its mean
    /// modulates the star's colour, with limb darkening and a soft edge, so bright and
    /// dark facets keep their contrast. With sunColors the map's own colours are used.
    /// Returns false when no map is loaded or the disc is under 3 pixels in radius.
    /// </summary>
    public static bool DrawStar(DrawingContext dc, Point p, double pr, Color color, double cellScale, int seed,
        bool sunColors = false)
    {
        // Every star uses the sun's map, tinted with its colour unless sunColors keeps the photo's own colours.
        var m = Get("sun");
        if (m is null || pr < 3)
            return false;
        var dim = (int)Math.Clamp(Math.Ceiling(pr * 2), 8, 760);
        // All stars of one size share a single cache slot, so alternating colours or seeds at the
        // same size re-render each time.
        var sig = (dim * 0.001) + color.R * 7 + color.G * 13 + color.B * 17 + (cellScale * 101) + seed + (sunColors ? 0.5 : 0);
        var key = "star:" + dim;
        if (!Cache.TryGetValue(key, out var entry) || Math.Abs(entry.Sig - sig) > 1e-9)
        {
            var bmp = entry.Bmp is { } existing && existing.PixelWidth == dim
                ? existing
                : new WriteableBitmap(dim, dim, 96, 96, PixelFormats.Pbgra32, null);
            RenderStar(bmp, m, color, cellScale, seed, sunColors);
            entry = (bmp, sig);
            if (!Cache.ContainsKey(key) && Cache.Count >= 32) Cache.Clear();
            Cache[key] = entry;
        }

        dc.DrawImage(entry.Bmp, new Rect(p.X - pr, p.Y - pr, pr * 2, pr * 2));
        return true;
    }

    private static void RenderStar(WriteableBitmap bmp, Map map, Color col, double cellScale, int seed, bool sunColors)
    {
        var dim = bmp.PixelWidth;
        var buf = new byte[dim * dim * 4];
        var r = dim / 2.0;
        // The seed picks a repeatable rotation in 0..1 of a turn, so different stars show
        // different parts of the map.
        var spin = ((seed % 997) / 997.0);
        // Sample a sparse grid of the map for its mean luminance (normaliser).
        double sum = 0;
        var cnt = 0;
        // Stride 388 is a multiple of 4, so k always lands on a pixel's blue byte and k + 2 stays
        // in range.
        for (var k = 0; k < map.Px.Length; k += 388)
        {
            sum += (map.Px[k] + map.Px[k + 1] + map.Px[k + 2]) / 3.0;
            cnt++;
        }

        // The floor of 1 prevents division by zero for an all-black map.
        var mean = Math.Max(1, sum / cnt);

        for (var py = 0; py < dim; py++)
        {
            var dy = (r - (py + 0.5)) / r;
            for (var px = 0; px < dim; px++)
            {
                var dx = (px + 0.5 - r) / r;
                var q = (dx * dx) + (dy * dy);
                if (q > 1)
                    continue;
                var nz = Math.Sqrt(1 - q);
                var lat = Math.Asin(dy);
                var lon = Math.Atan2(dx, nz) / (2 * Math.PI);
                var (bb, gg, rr) = Sample(map, spin + (lon * cellScale), (0.5 - (lat / Math.PI * cellScale)));
                var lum = (bb + gg + rr) / 3.0 / mean;
                var gExp = cellScale < 1 ? 1.6 : 1.0; // convection cells: boost the contrast
                var ratio = Math.Clamp(1 + (((lum - 1) * gExp)), 0.30, 1.60);
                var limb = 0.35 + (0.65 * Math.Pow(nz, 0.55));
                var soft = Math.Clamp((1 - Math.Sqrt(q)) * r, 0.0, 1.0);
                var i = ((py * dim) + px) * 4;
                if (sunColors)
                {
                    // The photo's own colours with a gentle limb and the soft mask.
                    var s = (0.55 + (0.45 * Math.Pow(nz, 0.5))) * soft;
                    buf[i + 0] = (byte)Math.Clamp(bb * s, 0, 255);
                    buf[i + 1] = (byte)Math.Clamp(gg * s, 0, 255);
                    buf[i + 2] = (byte)Math.Clamp(rr * s, 0, 255);
                    buf[i + 3] = (byte)(soft * 255);
                    continue;
                }
                var white = 0.25 * Math.Max(0, ratio - 1); // bright facets blend toward white
                buf[i + 0] = (byte)Math.Clamp(((col.B * (1 - white)) + 255 * white) * ratio * limb * soft, 0, 255);
                buf[i + 1] = (byte)Math.Clamp(((col.G * (1 - white)) + 255 * white) * ratio * limb * soft, 0, 255);
                buf[i + 2] = (byte)Math.Clamp(((col.R * (1 - white)) + 255 * white) * ratio * limb * soft, 0, 255);
                buf[i + 3] = (byte)(soft * 255);
            }
        }

        bmp.WritePixels(new Int32Rect(0, 0, dim, dim), buf, dim * 4, 0);
    }
}
