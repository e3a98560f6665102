/*
 * Simulates a planet crossing its star and the starlight measured during the crossing. Recalc
 * integrates the limb-darkened stellar disk numerically to get a 300-point brightness curve and
 * its deepest dip. OnRender draws the planet moving over the star and the curve traced up to the
 * current moment. Set supplies new radii, temperature and impact parameter, then recomputes and
 * redraws. While visible, the control hooks the per-frame rendering event, and the 8-second cycle
 * is driven by wall-clock time since construction.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Astronomy.Astro;

namespace Astronomy.Controls;

/// <summary>
/// En exoplanet som passerar framför sin stjärna, och ljuskurvan över tid som vi faktiskt
/// mäter – så att transitdjupet blir något man mäter fram.
/// Stjärnan har mörknande kant (kvadratisk randmörkningslag).
/// </summary>
public sealed class TransitCanvas : FrameworkElement
{
    // kvadratisk randmörkningslag
    private const double U1 = 0.42, U2 = 0.26;

    private double _depth;                       // största djupet 1 - I
    /// <summary>
    /// Guards the rendering subscription so visibility changes never add or remove the handler
    /// twice.
    /// </summary>
    private bool _animating;
    /// <summary>
    /// These defaults apply until Set is first called; the constructor already builds a curve from
    /// them.
    /// </summary>
    private double _rpEarth = 11.2, _rStar = 1.0, _tStar = StarPhysics.SunTemperature, _b = 0.2;
    private double[] _curve = Array.Empty<double>();
    /// <summary>
    /// Start of the animation clock; the phase is elapsed time modulo the period.
    /// </summary>
    private readonly DateTime _start = DateTime.UtcNow;

    // Skala: skiva ±1,6 stjärnradier, 300 ljusprover
    private const double XRange = 1.6;
    /// <summary>
    /// Number of positions along the path; the curve array and the animation index both use it.
    /// </summary>
    private const int Samples = 300;

    public TransitCanvas()
    {
        ClipToBounds = true;
        // Subscribing only while visible stops per-frame redraws for a hidden control.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && !_animating)
            {
                CompositionTarget.Rendering += OnFrame;
                _animating = true;
            }
            else if (!IsVisible && _animating)
            {
                CompositionTarget.Rendering -= OnFrame;
                _animating = false;
            }
        };
        // Filling _curve here means OnRender has data before any Set call.
        Recalc();
    }

    private void OnFrame(object? sender, EventArgs e) => InvalidateVisual();

    /// <summary>Uppdaterar: planetens radie i R⊕, stjärnans radie i R☉,
    /// stjärnans effektivtemperatur i K och träffparametern 0–1.</summary>
    public void Set(double rpEarth, double rStar, double tStar, double impact)
    {
        _rpEarth = rpEarth; _rStar = rStar; _tStar = tStar; _b = impact;
        Recalc();
        InvalidateVisual();
    }

    /// <summary>Största djupet 1 - I som transitmetoden mäter.</summary>
    public double Depth => _depth;
    /// <summary>
    /// Planet-to-star radius ratio, converting Earth radii (6371 km) and solar radii (696340 km) to
    /// km. The default 11.2 Earth radii around one solar radius gives about 0.102.
    /// </summary>
    public double K => _rpEarth * 6371.0 / (_rStar * 696340.0);

    /// <summary>Ljusstyrka intensitet vid radiellt läge r ∈ [0,1] (mörkningslag).</summary>
    private static double Intensity(double r)
    {
        // Points outside the stellar disk emit nothing, so any part of the planet beyond the limb
        // blocks no light.
        if (r >= 1) return 0;
        // mu is 1 at the centre and 0 at the limb, so the law gives 1 at the centre and 1 − 0.42 −
        // 0.26 = 0.32 at the edge.
        double mu = Math.Sqrt(1 - r * r);
        return 1 - U1 * (1 - mu) - U2 * (1 - mu) * (1 - mu);
    }

    private void Recalc()
    {
        // total ljus i skivan (för I(x) = kvar/total)
        double total = 0;
        // Midpoint rule over 400 thin rings. Each ring adds its intensity times its circumference
        // 2πr times its width 1/400, in star-radius units.
        for (int i = 0; i < 400; i++)
        {
            double r = (i + .5) / 400;
            total += Intensity(r) * 2 * Math.PI * r / 400;
        }

        double k = K;
        // The path runs 1.6 times the contact distance 1 + k on each side, so both ends of the
        // curve sit on the unblocked baseline. With k = 0.1 the planet moves from x = −1.76 to
        // 1.76.
        double half = XRange * (1 + k);                  // bana till och förbi andra sidan

        _curve = new double[Samples];
        _depth = 0;
        for (int s = 0; s < Samples; s++)
        {
            // Dividing by Samples − 1 puts the first sample at −half and the last at +half.
            double x = -half + 2 * half * s / (Samples - 1);
            double cov = 0;
            // planetens skiva = k-skivan centrerad på (x, b)
            const int rings = 24, spokes = 48;
            // The planet disk is sampled on a polar grid of 24 rings by 48 spokes. Each cell's
            // area pr·dr·dθ is weighted by the star's intensity at that point, so cov is the light
            // the planet blocks.
            for (int a = 0; a < rings; a++)
            {
                double pr = k * (a + .5) / rings;
                for (int t = 0; t < spokes; t++)
                {
                    double ang = 2 * Math.PI * t / spokes;
                    double px = x + pr * Math.Cos(ang), py = _b + pr * Math.Sin(ang);
                    double rr = Math.Sqrt(px * px + py * py);
                    cov += Intensity(rr) * pr * (k / rings) * (2 * Math.PI / spokes);
                }
            }
            // Brightness relative to the unobstructed star; the largest loss over all positions
            // becomes the depth.
            double I = 1 - cov / total;
            _curve[s] = I;
            _depth = Math.Max(_depth, 1 - I);
        }
    }

    private static Color A(Color c, double a) =>
        Color.FromArgb((byte)Math.Clamp(a * 255, 0, 255), c.R, c.G, c.B);
    private static SolidColorBrush S(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Pen Pn(Color c, double w) { var p = new Pen(S(c), w); p.Freeze(); return p; }
    /// <summary>
    /// Needs the instance to read the DPI scale of the display the control is on.
    /// </summary>
    private FormattedText T(string s, double size, Color c, bool bold = false)
        => new(s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"),
                         FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, S(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        var rect = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(S(Color.FromRgb(4, 6, 14)), null, rect);
        // When the control is too small or there is no curve, only the background is drawn.
        if (rect.Width < 200 || rect.Height < 200 || _curve.Length == 0) return;

        // animation: planetens skiva rör sig över stjärnans skiva
        const double period = 8.0;
        // The phase runs from 0 to 1 every 8 seconds and picks the sample index. x uses the same
        // formula as Recalc, so the planet's position matches the marked point on the curve.
        double phase = (DateTime.UtcNow - _start).TotalSeconds % period / period;
        int idx = Math.Clamp((int)(phase * (Samples - 1)), 0, Samples - 1);
        double k = K;
        double half = XRange * (1 + k);
        double x = -half + 2 * half * idx / (Samples - 1);

        // ── längst upp: stjärnans skiva med planeten ──────────
        double diskH = rect.Height * 0.48;
        Point center = new(rect.Width / 2, diskH / 2 + 8);
        // The star radius is limited by both the height of the top area and the control's width.
        double R = Math.Min(diskH * 0.42, rect.Width * 0.18);
        var starColor = StarPhysics.ColorFromTemperature(_tStar);

        // mörknande skiva: radiell gradient med intensitetslagen
        var disk = new RadialGradientBrush();
        // Eleven stops sample the darkening law from centre to edge. Using 0.999 instead of 1
        // stops Intensity from returning 0 and turning the rim black.
        for (int i = 0; i <= 10; i++)
        {
            double rr = i / 10.0;
            double inten = Intensity(Math.Min(rr, .999));
            disk.GradientStops.Add(new GradientStop(
                Color.FromRgb((byte)(starColor.R * inten), (byte)(starColor.G * inten), (byte)(starColor.B * inten)), rr));
        }
        disk.Freeze();
        var halo = new RadialGradientBrush(A(starColor, 0.35), A(starColor, 0));
        halo.Freeze();
        dc.DrawEllipse(halo, null, center, R * 1.5, R * 1.5);
        dc.DrawEllipse(disk, null, center, R, R);

        // Positions are in star radii, so multiplying by R converts x and the impact parameter to
        // pixels.
        Point pc = new(center.X + x * R, center.Y + _b * R);
        // The planet is at least 1.2 px so it stays visible, and an outline ring marks it when its
        // true size is under 3 px.
        double pr = Math.Max(1.2, k * R);
        dc.DrawEllipse(S(Color.FromRgb(8, 8, 12)), null, pc, pr, pr);
        if (k * R < 3)                                    // så att verklig skala ändå syns
            dc.DrawEllipse(null, Pn(A(Color.FromRgb(34, 211, 238), 0.8), 1), pc, 7, 7);

        // ── under: ljuskurvan som vi mäter, med djupet i procent och ppm ───
        var plot = new Rect(70, diskH + 20, rect.Width - 90, rect.Height - diskH - 56);
        // The axis bottom sits 1.35 times the depth below full brightness, but at least 50 ppm
        // below, so a near-zero depth still gives a nonzero span.
        double yMin = 1 - Math.Max(_depth * 1.35, 50e-6);        // y-skala nära djupet
        // Maps flux 1 to 5% down the plot and yMin to 90% down. With depth 0.01, yMin is 0.9865
        // and flux 0.99 lands about 68% down.
        double Y(double flux) => plot.Top + (1 - flux) / (1 - yMin) * plot.Height * 0.85 + plot.Height * 0.05;
        var axis = Color.FromRgb(142, 153, 184);
        dc.DrawRectangle(S(Color.FromRgb(7, 10, 22)), Pn(Color.FromRgb(38, 48, 79), 1), plot);
        // Grid lines mark full light, half depth and full depth, labelled in percent with four
        // decimals when the depth is under 0.1%.
        foreach (double gy in new[] { 1, 1 - _depth / 2, 1 - _depth })
        {
            double yy = Y(gy);
            dc.DrawLine(Pn(A(Color.FromRgb(60, 80, 130), 0.4), 1), new Point(plot.Left, yy), new Point(plot.Right, yy));
            double u = gy * 100;
            var l = T(u.ToString(_depth < 0.001 ? "0.0000" : "0.00", System.Globalization.CultureInfo.GetCultureInfo("sv-SE")) + " %", 10.5, axis);
            dc.DrawText(l, new Point(plot.Left - l.Width - 6, yy - l.Height / 2));
        }
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            // Only samples up to the current index are joined, so the curve grows with the planet
            // and restarts each cycle.
            for (int s = 0; s <= idx; s++)
            {
                var q = new Point(plot.Left + plot.Width * s / (Samples - 1), Y(_curve[s]));
                if (s == 0) g.BeginFigure(q, false, false); else g.LineTo(q, true, false);
            }
        }
        geo.Freeze();
        dc.DrawGeometry(null, Pn(Color.FromRgb(34, 211, 238), 2), geo);
        // White marker on the curve at the current sample.
        var dot = new Point(plot.Left + plot.Width * idx / (Samples - 1), Y(_curve[idx]));
        dc.DrawEllipse(S(Colors.White), null, dot, 4, 4);

        var lab = T("Stjärnans ljus som vi mäter (ljuskurva)", 11.5, axis, bold: true);
        dc.DrawText(lab, new Point(plot.Left, plot.Bottom + 6));
        // djupet i procent och ppm
        var dep = T($"Djup {(_depth * 100).ToString(_depth < 0.001 ? "0.0000" : "0.000", System.Globalization.CultureInfo.GetCultureInfo("sv-SE"))} % ({(_depth * 1e6).ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("sv-SE"))} ppm)",
            12.5, Colors.White, bold: true);
        // Right-aligned under the plot using the measured text width, giving the depth in percent
        // and in parts per million.
        dc.DrawText(dep, new Point(plot.Right - dep.Width, plot.Bottom + 6));
    }
}
