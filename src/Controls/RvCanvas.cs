/*
 * Animates a star's radial-velocity variation in three stacked panels: a star and companion
 * orbiting their barycentre, a spectrum strip whose absorption lines shift with the star's
 * line-of-sight velocity, and a velocity curve over one orbit with a marker at the current phase.
 * The control hooks CompositionTarget.Rendering only while it is visible, and each frame just
 * invalidates the visual. OnRender then recomputes everything from the wall-clock time elapsed
 * since construction, so no per-frame state is kept. K sets the velocity amplitude in m/s and
 * redraws at once. Brushes and pens are created and frozen afresh on every render.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Astronomy.Controls;

/// <summary>
/// Canvas animation: Stjärnans radialhastighetsvariation.
///
/// En stjärna och en följeslagare kretsar kring en gemensam tyngdpunkt,
/// vilket får spektrallinjerna att förskjutas periodiskt mot blått och rött.
/// Under spektrumet visas stjärnans hastighet längs synlinjen under ett varv.
/// </summary>
public sealed class RvCanvas : FrameworkElement
{
    /// <summary>
    /// Tracks whether OnFrame is subscribed, so the visibility handler never adds or removes it
    /// twice.
    /// </summary>
    bool _animating;
    double _k = 12.5;
    /// <summary>
    /// Phase depends only on the seconds elapsed since this moment, so a hidden and then reshown
    /// control resumes at the current time rather than where it stopped.
    /// </summary>
    readonly DateTime _start = DateTime.UtcNow;
    public RvCanvas()
    {
        ClipToBounds = true;
        IsVisibleChanged += (_, _) =>
        {
            // Redrawing only while visible means a hidden control costs no per-frame renders.
            if (IsVisible && !_animating) { CompositionTarget.Rendering += OnFrame; _animating = true; }
            else if (!IsVisible && _animating) { CompositionTarget.Rendering -= OnFrame; _animating = false; }
        };
    }
    void OnFrame(object? sender, EventArgs e) => InvalidateVisual();
    /// <summary>
    /// Velocity amplitude in m/s; it also sets the gridline values, the plot scale and the
    /// true-shift caption.
    /// </summary>
    public double K { get => _k; set { _k = value; InvalidateVisual(); } }
    /// <summary>
    /// Replaces alpha with a 0–1 fraction scaled and clamped to 0–255, so 0.4 gives 102.
    /// </summary>
    static Color A(Color c, double a) => Color.FromArgb((byte)Math.Clamp(a * 255, 0, 255), c.R, c.G, c.B);
    static SolidColorBrush S(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    static Pen Pn(Color c, double w) { var p = new Pen(S(c), w); p.Freeze(); return p; }
    /// <summary>
    /// Uses the element's DPI scale so text is sized for the current monitor.
    /// </summary>
    FormattedText T(string s, double size, Color c, bool bold = false) => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
        new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal), size, S(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);

    // Linjerna i spektrumet: (nm, namn)
    static readonly (double nm, string name)[] Lines = { (486.1, "Hβ"), (517.3, "Mg"), (589.3, "Na"), (656.3, "Hα") };

    // Rough wavelength→RGB (visible range)
    static Color Wavelength(double nm)
    {
        // Piecewise linear ramp: for 550 nm the 510–580 branch gives r = 40/70 ≈ 0.57, g = 1, b =
        // 0, a yellow-green.
        double r = 0, g = 0, b = 0;
        if (nm < 440) { r = -(nm - 440) / 60; b = 1; }
        else if (nm < 490) { g = (nm - 440) / 50; b = 1; }
        else if (nm < 510) { g = 1; b = -(nm - 510) / 20; }
        else if (nm < 580) { r = (nm - 510) / 70; g = 1; }
        else if (nm < 645) { r = 1; g = -(nm - 645) / 65; }
        else r = 1;
        // Dims the ends of the range, from 0.3 at 380 nm and down to 0.3 at 700 nm; the spectrum
        // only samples 450–680 nm, where f is 1.
        double f = nm < 420 ? 0.3 + 0.7 * (nm - 380) / 40 : nm > 680 ? 0.3 + 0.7 * (700 - nm) / 20 : 1;
        return Color.FromRgb((byte)(255 * Math.Clamp(r * f, 0, 1)), (byte)(255 * Math.Clamp(g * f, 0, 1)), (byte)(255 * Math.Clamp(b * f, 0, 1)));
    }
    protected override void OnRender(DrawingContext dc)
    {
        // The background is filled before the size check, so a control smaller than 200×260 shows
        // only the dark fill.
        var b = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(S(Color.FromRgb(4, 6, 14)), null, b);
        if (b.Width < 200 || b.Height < 260) return;
        // Swedish formatting gives a decimal comma in every number shown.
        var sv = CultureInfo.GetCultureInfo("sv-SE");
        var muted = Color.FromRgb(142, 153, 184);

        // Stjärna och följeslagare i övre delen
        double ph = 2 * Math.PI * (t() % 7.0) / 7.0;  // 7-second period
        // Over a 7 s period, at 1.75 s ph = π/2 and v = K, the fastest recession.
        double v = _k * Math.Sin(ph);     // +: bort, −: mot oss
        // The orbit scene takes the top 42% of the height, and its radius is capped by both height
        // and width.
        var H = b.Height * 0.42;
        var center = new Point(b.Width / 2, H / 2 + 4);
        double r0 = Math.Min(H * 0.38, b.Width * 0.22);

        // Följeslagarens bana
        dc.DrawEllipse(null, Pn(A(Color.FromRgb(0x78, 0x96, 0xD2), 0.4), 1), center, r0, r0);
        // Stjärnans lilla bana
        dc.DrawEllipse(null, Pn(A(Color.FromRgb(0xFF, 0xE1, 0x78), 0.4), 1), center, 14, 14);
        // Följeslagare och stjärna kretsar kring tyngdpunkten
        var sat = new Point(center.X + r0 * Math.Sin(ph), center.Y - r0 * Math.Cos(ph));
        // The star sits opposite the companion on a 14 px circle. The observer is below the scene,
        // so upward screen motion means away, matching the sign of v.
        var star = new Point(center.X - 14 * Math.Sin(ph), center.Y + 14 * Math.Cos(ph));
        var gloriole = new RadialGradientBrush(A(Color.FromRgb(0xFF, 0xE6, 0xA0), 0.7), A(Color.FromRgb(0xFF, 0xC8, 0x64), 0f)); gloriole.Freeze();
        dc.DrawEllipse(gloriole, null, star, 34, 34);
        dc.DrawEllipse(S(Color.FromRgb(0xFF, 0xEC, 0xAA)), null, star, 12, 12);
        dc.DrawEllipse(S(Color.FromRgb(0x6E, 0xA0, 0xFF)), null, sat, 6, 6);
        dc.DrawLine(Pn(Colors.White, 1), new Point(center.X - 4, center.Y), new Point(center.X + 4, center.Y));
        dc.DrawLine(Pn(Colors.White, 1), new Point(center.X, center.Y - 4), new Point(center.X, center.Y + 4));
        var tgpt = T("tyngdpunkt", 10, A(Colors.White, 0.6));
        dc.DrawText(tgpt, new Point(center.X + 6, center.Y + 2));

        // Pil som visar stjärnans rörelse längs synlinjen
        bool toUs = v < 0;
        var vc = toUs ? Color.FromRgb(0x5A, 0x96, 0xFF) : Color.FromRgb(0xFF, 0x64, 0x5A);
        // Arrow length follows |sin ph| up to 26 px; below 3 px no arrow is drawn.
        double amp = 26 * Math.Abs(Math.Sin(ph));
        if (amp > 3)
        {
            var p1 = new Point(star.X + 22, star.Y);
            var p2 = new Point(star.X + 22, star.Y + (toUs ? amp : -amp));
            dc.DrawLine(Pn(vc, 2.5), p1, p2);
            dc.DrawLine(Pn(vc, 2.5), p2, new Point(p2.X - 5, p2.Y + (toUs ? -6 : 6)));
            dc.DrawLine(Pn(vc, 2.5), p2, new Point(p2.X + 5, p2.Y + (toUs ? -6 : 6)));
        }
        // Below 15% of K (1.875 m/s at K = 12.5) the text reports motion across the line of sight,
        // still coloured by the sign of v.
        var lab = T(Math.Abs(v) < _k * 0.15 ? "Stjärnan rör sig tvärs synlinjen – ingen förskjutning"
                    : toUs ? "Stjärnan närmar sig oss → blåförskjutning"
                            : "Stjärnan rör sig bort → rödförskjutning", 12.5, vc, true);
        dc.DrawText(lab, new Point(b.Width / 2 - lab.Width / 2, H - 10));
        var obs = T("▼  Hit, mot jorden", 11, muted);
        dc.DrawText(obs, new Point(b.Width - obs.Width - 12, H - 10));

        // Spektrum med absorptionslinjer som förskjuts
        var sp = new Rect(40, H + 22, b.Width - 80, 46);
        var sol = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        for (int i = 0; i <= 16; i++) sol.GradientStops.Add(new GradientStop(Wavelength(450 + 230.0 * i / 16), (double)i / 16));
        sol.Freeze();
        dc.DrawRectangle(sol, null, sp);
        // Förstorad förskjutning: högst ±3 nm
        double shiftPx = 3.0 * v / Math.Max(_k, 1e-9);
        foreach (var (nm, name) in Lines)
        {
            // Maps 450–680 nm linearly across the strip, so Hα at 656.3 nm sits about 89.7% of the
            // way across.
            double xOf(double wavelength) => sp.Left + (wavelength - 450) / 230.0 * sp.Width;
            double xx = xOf(nm); double x2 = xOf(nm + shiftPx);
            // The tick marks the rest wavelength and the dark bar the shifted one, so the gap
            // between them shows the displacement.
            dc.DrawLine(Pn(A(Colors.White, 0.4), 1), new Point(xx, sp.Bottom), new Point(xx, sp.Bottom + 6));
            dc.DrawRectangle(S(Color.FromRgb(10, 10, 14)), null, new Rect(x2 - 1.5, sp.Top, 3, sp.Height));
            var fl = T(name, 10.5, muted);
            dc.DrawText(fl, new Point(xx - fl.Width / 2, sp.Bottom + 7));
        }
        // Hα in picometres times K/c: for K = 12.5 this is about 0.0274 pm, shown with four
        // decimals because it is under 0.1.
        double dLambda = 656300 * (_k / 2.99792458e+08);
        var capt = T("Förskjutningen är kraftigt förstorad. Verklig förskjutning av Hα: Δλ = λ·v/c = "
            + dLambda.ToString(dLambda < 0.1 ? "0.0000" : "0.000", sv) + " pm (pikometer)", 11, A(Color.FromRgb(200, 210, 235), 0.75));
        dc.DrawText(capt, new Point(sp.Left, sp.Bottom + 24));

        // The plot takes the height left below the caption, minus 80 px for margins and the axis
        // label.
        var plot = new Rect(70, sp.Bottom + 50, b.Width - 90, b.Height - sp.Bottom - 80);
        // ±1.2K fills the half-height, so the ±K gridlines sit five sixths of the way from the
        // centre to the edges.
        double Y(double vv) => plot.Top + plot.Height / 2 - vv / (_k * 1.2) * plot.Height / 2;
        dc.DrawRectangle(S(Color.FromRgb(7, 10, 22)), Pn(Color.FromRgb(38, 48, 79), 1), plot);
        foreach (var gv in new[] { _k, 0, -_k })
        {
            double y = Y(gv);
            dc.DrawLine(Pn(A(Color.FromRgb(60, 80, 130), 0.4), 1), new Point(plot.Left, y), new Point(plot.Right, y));
            // With K = 12.5 the labels read "+12,5 m/s", "0,0000 m/s" and "−12,5 m/s".
            var lb = T((gv > 0 ? "+" : gv < 0 ? "−" : "") + Fmt(Math.Abs(gv), sv) + " m/s", 10.5, muted);
            dc.DrawText(lb, new Point(plot.Left - lb.Width - 6, y - lb.Height / 2));
        }
        var sg = new StreamGeometry();
        double phase = ph / (2 * Math.PI);
        using (var cc = sg.Open())
        {
            // Draws 201 samples of one sine period with the same formula as v, so the marker at x
            // = phase always lies on the curve.
            for (int i = 0; i <= 200; i++)
            {
                double jj = i / 200.0;
                var pp = new Point(plot.Left + jj * plot.Width, Y(_k * Math.Sin(2 * Math.PI * jj)));
                if (i == 0) cc.BeginFigure(pp, false, false); else cc.LineTo(pp, true, false);
            }
        }
        sg.Freeze();
        dc.DrawGeometry(null, Pn(A(Color.FromRgb(34, 211, 238), 0.9), 2), sg);
        dc.DrawEllipse(S(Colors.White), null, new Point(plot.Left + phase * plot.Width, Y(v)), 4.5, 4.5);
        var xl = T("Stjärnans hastighet längs synlinjen under ett varv (positivt = bort från oss)", 11.5, muted, true);
        dc.DrawText(xl, new Point(plot.Left, plot.Bottom + 6));

        double t() => (DateTime.UtcNow - _start).TotalSeconds;
    }
    /// <summary>
    /// Picks decimals by magnitude: a grouped integer from 100, one decimal from 1, two from 0.01,
    /// otherwise four.
    /// </summary>
    static string Fmt(double v, CultureInfo sv) =>
        v >= 100 ? v.ToString("N0", sv) : v >= 1 ? v.ToString("0.0", sv) : v >= 0.01 ? v.ToString("0.00", sv) : v.ToString("0.0000", sv);
}
