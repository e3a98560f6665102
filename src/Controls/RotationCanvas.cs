using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace Astronomy.Controls;

/// <summary>
/// En Vintergatslik galax rotationskurva. Till vänster snurrar skivan med farten kurvan ger
/// (gul ring 8 kpc, röd ring 25 kpc), till höger kurvan med och utan mörk materia och de
/// uppmätta punkterna.
/// </summary>
public sealed class RotationCanvas : CosmosCanvasBase
{
    private const double G = 4.302e-6;              // kpc·(km/s)²/M☉
    // Synlig massa: Hernquist-bula och exponentiell skiva (sfäriskt approximerad).
    private const double MBulge = 1.0e10, ABulge = 0.5, MDisc = 5.0e10, RDisc = 2.6;
    // Pseudoisoterm halo: asymptotisk fart och kärnradie.
    private const double VInf = 235, RCore = 5.0;
    private const double RMax = 30;                 // kpc, bildens kant

    /// <summary>
    /// Milky Way-like measurements, rounded (the curve stays near 220–230 km/s out to at least
    /// 25 kpc; Sofue 2012, Eilers et al. 2019).
    /// </summary>
    private static readonly (double R, double V)[] Measured =
    {
        (2, 195), (4, 208), (6, 216), (8, 224), (10, 222), (12, 219), (14, 224),
        (16, 221), (18, 218), (20, 224), (22, 220), (25, 222), (28, 217),
    };

    private readonly (double R, double Phi, double Size, Color C)[] _stars;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _phase8, _phase25, _last;
    private readonly double[] _angle;
    private bool _dark, _animating;

    public RotationCanvas()
    {
        var rng = new Random(11);
        _stars = new (double, double, double, Color)[500];
        for (int i = 0; i < _stars.Length; i++)
        {
            // Radius from the exponential disc (a gamma(2) draw); the two arms are a density wave
            // the stars move through, so the dots themselves just get an arm-ish start angle.
            double r = Math.Min(RMax, 0.3 - RDisc * 1.3 * Math.Log(rng.NextDouble() * rng.NextDouble() + 1e-9));
            double arm = (i % 2) * Math.PI + Math.Log(r + 1) * 2.2 + (rng.NextDouble() - 0.5) * 1.1;
            var c = r < 3 ? Color.FromRgb(0xFF, 0xE4, 0xB0) : rng.NextDouble() < 0.6 ? Color.FromRgb(0xB4, 0xCC, 0xFF) : Colors.White;
            _stars[i] = (r, arm, 0.6 + rng.NextDouble() * 1.2, c);
        }
        _angle = _stars.Select(s => s.Phi).ToArray();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && !_animating) { CompositionTarget.Rendering += OnFrame; _animating = true; _last = _clock.Elapsed.TotalSeconds; }
            else if (!IsVisible && _animating) { CompositionTarget.Rendering -= OnFrame; _animating = false; }
        };
    }

    /// <summary>Om den mörka halon räknas med i farten.</summary>
    public bool DarkMatter { get => _dark; set { _dark = value; InvalidateVisual(); } }

    /// <summary>Farten (km/s) som den synliga massan innanför r ger: v² = G·M(r)/r.</summary>
    public static double VVisible(double rKpc)
    {
        double r = Math.Max(rKpc, 0.01);
        double m = MBulge * r * r / ((r + ABulge) * (r + ABulge)) + MDisc * (1 - (1 + r / RDisc) * Math.Exp(-r / RDisc));
        return Math.Sqrt(G * m / r);
    }

    /// <summary>Den mörka halons bidrag (km/s): v² = v∞²·(1 − (rc/r)·arctan(r/rc)).</summary>
    public static double VHalo(double rKpc)
    {
        double r = Math.Max(rKpc, 0.01);
        return VInf * Math.Sqrt(1 - RCore / r * Math.Atan(r / RCore));
    }

    public double VTotal(double rKpc) => _dark ? Math.Sqrt(VVisible(rKpc) * VVisible(rKpc) + VHalo(rKpc) * VHalo(rKpc)) : VVisible(rKpc);

    // One second on screen is 20 million years: ω = v/r in rad per real second, times 6.31·10¹⁴ s,
    // with 3.086·10¹⁶ km per kpc. At 8 kpc and 220 km/s a turn takes about 11 s.
    private double Omega(double r) => VTotal(r) / r * 6.31e14 / 3.086e16;

    private void OnFrame(object? sender, EventArgs e)
    {
        double now = _clock.Elapsed.TotalSeconds, dt = Math.Min(0.1, now - _last);
        _last = now;
        for (int i = 0; i < _stars.Length; i++) _angle[i] += Omega(_stars[i].R) * dt;
        _phase8 += Omega(8) * dt;
        _phase25 += Omega(25) * dt;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var b = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(Back, null, b);
        if (b.Width < 300 || b.Height < 250) return;

        // ---- Skivan sedd uppifrån
        double rad = Math.Min(b.Width * 0.42, b.Height - 80) / 2;
        var c = new Point(16 + rad, 50 + rad);
        double k = rad / RMax;
        dc.DrawText(T("Galaxen uppifrån · 1 s = 20 miljoner år", 13, Colors.White, true), new Point(16, 14));
        var disc = new RadialGradientBrush(A(Color.FromRgb(0x8C, 0xA0, 0xE6), 0.35), A(Color.FromRgb(0x8C, 0xA0, 0xE6), 0));
        disc.Freeze();
        dc.DrawEllipse(disc, null, c, 16 * k, 16 * k);
        var bulge = new RadialGradientBrush(A(Color.FromRgb(0xFF, 0xE8, 0xC0), 0.9), A(Color.FromRgb(0xFF, 0xC8, 0x80), 0));
        bulge.Freeze();
        dc.DrawEllipse(bulge, null, c, 3.5 * k, 3.5 * k);
        for (int i = 0; i < _stars.Length; i++)
        {
            var (r, _, size, col) = _stars[i];
            dc.DrawEllipse(S(A(col, 0.75)), null, new Point(c.X + r * k * Math.Cos(_angle[i]), c.Y - r * k * Math.Sin(_angle[i])), size, size);
        }
        var yellow = Color.FromRgb(0xFA, 0xCC, 0x15);
        var red = Color.FromRgb(0xF8, 0x5A, 0x4A);
        foreach (var (r, phase, col) in new[] { (8.0, _phase8, yellow), (25.0, _phase25, red) })
        {
            dc.DrawEllipse(null, Pn(A(col, 0.7), 1.2), c, r * k, r * k);
            dc.DrawEllipse(S(col), Pn(Colors.White, 1.5), new Point(c.X + r * k * Math.Cos(phase), c.Y - r * k * Math.Sin(phase)), 5, 5);
        }

        // ---- Rotationskurvan
        var plot = new Rect(c.X + rad + 70, 56, b.Width - (c.X + rad + 70) - 24, b.Height - 120);
        if (plot.Width < 120) return;
        const double VMax = 300;
        Point P(double r, double v) => new(plot.Left + r / RMax * plot.Width, plot.Bottom - v / VMax * plot.Height);
        dc.DrawText(T("Rotationskurva", 15, Colors.White, true), new Point(plot.Left, 14));
        Axes(dc, plot, P, RMax, 30, 5, VMax, 300, 50, "", "Avstånd från centrum (kpc, 1 kpc = 3 260 ljusår)", "Fart (km/s)");
        dc.DrawLine(Pn(A(yellow, 0.7), 1.2, true), P(8, 0), P(8, VMax));
        dc.DrawLine(Pn(A(red, 0.7), 1.2, true), P(25, 0), P(25, VMax));

        var vis = Color.FromRgb(0xFF, 0xB0, 0x50);
        var halo = Color.FromRgb(0xA7, 0x8B, 0xFA);
        dc.DrawGeometry(null, Pn(vis, _dark ? 1.5 : 3), Curve(P, VVisible));
        if (_dark)
        {
            dc.DrawGeometry(null, Pn(halo, 1.5, true), Curve(P, VHalo));
            dc.DrawGeometry(null, Pn(Accent, 3), Curve(P, VTotal));
        }
        foreach (var (r, v) in Measured)
            dc.DrawEllipse(Brushes.White, null, P(r, v), 3.5, 3.5);

        var legend = new Point(plot.Right - 230, plot.Bottom - 70);
        var rows = new List<(Color C, bool Dash, string Text)> { (vis, false, "synlig materia (stjärnor och gas)") };
        if (_dark) { rows.Add((halo, true, "mörk materia")); rows.Add((Accent, false, "tillsammans")); }
        foreach (var (col, dash, text) in rows)
        {
            dc.DrawLine(Pn(col, 2.5, dash), legend, new Point(legend.X + 22, legend.Y));
            dc.DrawText(T(text, 11.5, Colors.White), new Point(legend.X + 28, legend.Y - 8));
            legend.Y += 18;
        }
        dc.DrawEllipse(Brushes.White, null, new Point(legend.X + 11, legend.Y), 3.5, 3.5);
        dc.DrawText(T("mätningar", 11.5, Colors.White), new Point(legend.X + 28, legend.Y - 8));
    }

    private static StreamGeometry Curve(Func<double, double, Point> p, Func<double, double> v)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(p(0.1, v(0.1)), false, false);
            for (double r = 0.3; r <= RMax; r += 0.3) ctx.LineTo(p(r, v(r)), true, false);
        }
        g.Freeze();
        return g;
    }
}
