/*
 * Draws the Milky Way photograph as a transparent sky layer. The embedded JPEG is decoded once
 * into a BGRA byte array that every later call shares. Render asks the ray callback for each
 * output pixel's direction, rotates it into galactic longitude and latitude, and samples the photo
 * bilinearly. The rows fill a scratch buffer in parallel, and the buffer is copied into the bitmap
 * in one write.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using Astronomy.Astro;

namespace Astronomy.Controls;

/// <summary>
/// The galactic band photograph behind the stars. Each render pixel's direction is turned into
/// the galactic frame, and the photo is re-sampled per pixel with bilinear filtering in longitude
/// and latitude. The band's alpha follows its brightest channel, so dark gaps stay transparent.
/// In night mode the band is tinted red.
/// </summary>
public static class MilkyWay
{
    /// <summary>
    /// Decoded pixels, four bytes each in BGRA order, with the photo's size; null before loading or
    /// after a failed load.
    /// </summary>
    private static byte[]? px; private static int w, h;
    private static bool tried;

    private static readonly Mat3 ToGalactic = new(
        -0.0548755604, -0.8734370902, -0.4838350155,
        0.4941094279, -0.44482963, 0.7469822445,
        -0.867666149, -0.1980763734, 0.4559837762);

    private static bool Load()
    {
        // Only the first call decodes; later calls report the cached outcome, so a missing
        // resource is never retried.
        if (tried) return px != null;
        tried = true;
        try
        {
            using Stream? s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Astronomy.Sky.milkyway.jpg");
            if (s == null) return false;
            var src = BitmapDecoder.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            var bgra = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            w = bgra.PixelWidth; h = bgra.PixelHeight;
            px = new byte[w * h * 4];
            bgra.CopyPixels(px, w * 4, 0);
            return true;
        }
        catch { px = null; return false; }
    }

    /// <param name="ray">per render pixel: direction + weight (null = nothing there).</param>
    public static WriteableBitmap? Render(int width, int height,
        Func<double, double, (Vec3 dir, double wt)?> ray, double brightness, bool night,
        WriteableBitmap? reuse = null)
    {
        // Each side must be at least two pixels; otherwise it returns null, the same as when the
        // photo is unavailable.
        if (!Load() || width < 2 || height < 2) return null;
        var wb = reuse != null && reuse.PixelWidth == width && reuse.PixelHeight == height
            ? reuse : new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
        // The buffer starts zeroed, so skipped pixels stay fully transparent; each row task writes
        // only its own row.
        var buf = new byte[width * height * 4];
        var src = px!; int sw = w, sh = h;
        Parallel.For(0, height, j =>
        {
            for (int i = 0; i < width; i++)
            {
                var r = ray(i + 0.5, j + 0.5);
                if (r is not { } hit || hit.wt <= 0) continue;

                Vec3 g = ToGalactic.Apply(hit.dir);
                double lon = Math.Atan2(g.Y, g.X);
                double lat = Math.Asin(Math.Clamp(g.Z, -1, 1));
                // Longitude 0 lands mid-image and grows leftward: lon = π/2 gives u = 0.25.
                double u = 0.5 - lon / (2 * Math.PI);
                double v = 0.5 - lat / Math.PI;
                // Wrapping u into [0,1) and subtracting half a pixel aligns samples with pixel
                // centres, so x0 can be -1 near the seam.
                double fx = (u - Math.Floor(u)) * sw - 0.5;
                double fy = Math.Clamp(v * (sh - 1), 0, sh - 1);
                int x0 = (int)Math.Floor(fx), y0 = (int)fy;
                double tx = fx - x0, ty = fy - y0;
                // x1 is taken before x0 wraps, so x0 = -1 yields x1 = 0 and x0 = sw-1, blending
                // across the seam.
                int x1 = (x0 + 1) % sw;
                x0 = (x0 % sw + sw) % sw;
                int y1 = Math.Min(sh - 1, y0 + 1);
                int a00 = (y0 * sw + x0) * 4, a10 = (y0 * sw + x1) * 4;
                int a01 = (y1 * sw + x0) * 4, a11 = (y1 * sw + x1) * 4;

                double Sample(int k) =>
                    (src[a00 + k] * (1 - tx) + src[a10 + k] * tx) * (1 - ty) +
                    (src[a01 + k] * (1 - tx) + src[a11 + k] * tx) * ty;

                double scale = brightness * hit.wt;
                double b = Sample(0) * scale;
                double gr = Sample(1) * scale;
                double rd = Sample(2) * scale;
                if (night)
                {
                    // Luminance weights reduce the colour to a grey level that goes mostly into
                    // red.
                    double y = 0.3 * rd + 0.59 * gr + 0.11 * b;
                    rd = y * 1.1;
                    gr = y * 0.1;
                    b = y * 0.06;
                }
                int o = (j * width + i) * 4;
                // Alpha equals the largest channel, so no channel exceeds alpha, as premultiplied
                // Pbgra32 requires.
                double a = Math.Clamp(Math.Max(rd, Math.Max(gr, b)), 0, 255);
                buf[o] = (byte)Math.Clamp(b, 0, 255);
                buf[o + 1] = (byte)Math.Clamp(gr, 0, 255);
                buf[o + 2] = (byte)Math.Clamp(rd, 0, 255);
                buf[o + 3] = (byte)a;
            }
        });
        wb.WritePixels(new Int32Rect(0, 0, width, height), buf, width * 4, 0);
        return wb;
    }
}
