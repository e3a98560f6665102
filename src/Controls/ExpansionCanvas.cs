using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Astronomy.Controls;

/// <summary>
/// Hubbles lag: galaxhopars avstånd mot deras flykthastighet, linjen för det valda H₀ och den
/// bästa linjen genom mätpunkterna. Till höger ett rutnät av galaxer där man kan klicka på
/// vilken som helst och se alla andra fly från den.
/// </summary>
public sealed class ExpansionCanvas : CosmosCanvasBase
{
    /// <summary>
    /// Rounded published values: distances (Mpc) from Cepheids, Tully–Fisher and surface
    /// brightness fluctuations, velocities (km/s) from the clusters' mean redshifts.
    /// </summary>
    private static readonly (string Name, double Mpc, double Kms)[] Clusters =
    {
        ("Virgohopen", 16.5, 1_080), ("Fornaxhopen", 19.0, 1_380), ("Centaurushopen", 43, 3_420),
        ("Hydrahopen", 47, 3_780), ("Perseushopen", 75, 5_370), ("Abell 1367", 92, 6_600),
        ("Comahopen", 100, 6_930), ("Abell 2199", 130, 9_050), ("Herkuleshopen", 155, 10_990),
    };

    private const int Cols = 7, Rows = 6;
    private double _h0 = 70;
    private int _home = 3 * Cols + 3;
    private Point[] _grid = [];

    /// <summary>Hubblekonstanten i km/s per Mpc som den heldragna linjen ritas med.</summary>
    public double H0 { get => _h0; set { _h0 = value; InvalidateVisual(); } }

    /// <summary>Minsta kvadrat-lutningen genom origo: H₀ = Σ d·v / Σ d².</summary>
    public static double FitH0() => Clusters.Sum(c => c.Mpc * c.Kms) / Clusters.Sum(c => c.Mpc * c.Mpc);

    protected override void OnRender(DrawingContext dc)
    {
        var b = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(Back, null, b);
        if (b.Width < 300 || b.Height < 250) return;

        // ---- Hubblediagrammet till vänster
        var plot = new Rect(64, 56, b.Width * 0.56 - 84, b.Height - 120);
        const double DMax = 170, VMax = 13_000;
        Point P(double d, double v) => new(plot.Left + d / DMax * plot.Width, plot.Bottom - v / VMax * plot.Height);

        dc.DrawText(T("Hubbles lag: v = H₀ · d", 18, Colors.White, true), new Point(plot.Left - 44, 14));
        Axes(dc, plot, P, DMax, 150, 50, VMax, 12_000, 4_000, "N0", "Avstånd (miljoner parsec, Mpc)", "Flykthastighet (km/s)");

        dc.DrawLine(Pn(Accent, 2.5), P(0, 0), P(Math.Min(DMax, VMax / _h0), Math.Min(VMax, _h0 * DMax)));
        double fit = FitH0();
        dc.DrawLine(Pn(A(Colors.White, 0.7), 1.5, true), P(0, 0), P(Math.Min(DMax, VMax / fit), Math.Min(VMax, fit * DMax)));
        foreach (var (name, d, v) in Clusters)
        {
            var p = P(d, v);
            dc.DrawEllipse(S(Color.FromRgb(0xFF, 0xC8, 0x6E)), Pn(Colors.Black, 1), p, 4.5, 4.5);
            // Names go to the right of the points; two that crowd a neighbour go to the left, and
            // the two close ones at the bottom left are nudged apart.
            var t = T(name, 10.5, A(Colors.White, 0.75));
            dc.DrawText(t, name is "Centaurushopen" or "Abell 1367" ? new Point(p.X - t.Width - 7, p.Y - t.Height / 2)
                : d < 18 ? new Point(p.X + 4, p.Y + 6) : new Point(p.X + 7, p.Y - t.Height / 2 + (d < 20 ? -10 : 0)));
        }
        var legend = new Point(plot.Left + 12, plot.Top + 24);
        dc.DrawLine(Pn(Accent, 2.5), legend, new Point(legend.X + 24, legend.Y));
        dc.DrawText(T($"H₀ = {_h0.ToString("0", Sv)} km/s/Mpc (reglaget)", 11.5, Colors.White), new Point(legend.X + 30, legend.Y - 8));
        dc.DrawLine(Pn(A(Colors.White, 0.7), 1.5, true), new Point(legend.X, legend.Y + 20), new Point(legend.X + 24, legend.Y + 20));
        dc.DrawText(T($"bästa linjen, H₀ ≈ {fit.ToString("0", Sv)}", 11.5, Colors.White), new Point(legend.X + 30, legend.Y + 12));

        // ---- Rutnätet till höger: sett från den valda galaxen flyr alla andra radiellt, med
        // en fart som växer med avståndet (pilarna är v = H₀·d, skalade).
        var box = new Rect(b.Width * 0.56 + 10, 56, b.Width * 0.44 - 30, b.Height - 120);
        double step = Math.Min(box.Width / Cols, box.Height / Rows);
        var origin = new Point(box.Left + (box.Width - step * (Cols - 1)) / 2, box.Top + (box.Height - step * (Rows - 1)) / 2);
        var rng = new Random(3);
        _grid = new Point[Cols * Rows];
        for (int i = 0; i < _grid.Length; i++)
            _grid[i] = new Point(origin.X + i % Cols * step + (rng.NextDouble() - 0.5) * step * 0.3,
                                 origin.Y + i / Cols * step + (rng.NextDouble() - 0.5) * step * 0.3);

        dc.DrawText(T("Ingen mittpunkt", 15, Colors.White, true), new Point(box.Left, 16));
        var home = _grid[_home];
        double k = 0.15 * _h0 / 70;   // pilens längd per pixel avstånd
        var arrow = Pn(A(Accent, 0.8), 1.3);
        for (int i = 0; i < _grid.Length; i++)
        {
            var g = _grid[i];
            if (i != _home)
            {
                var tip = g + (g - home) * k;
                dc.DrawLine(arrow, g, tip);
                var dir = g - home; dir.Normalize();
                var side = new Vector(-dir.Y, dir.X);
                dc.DrawLine(arrow, tip, tip - dir * 5 + side * 3);
                dc.DrawLine(arrow, tip, tip - dir * 5 - side * 3);
            }
            DrawGalaxy(dc, g, i == _home ? 7 : 4.5, (i * 47) % 180);
        }
        dc.DrawEllipse(null, Pn(Colors.White, 1.5), home, 12, 12);
        var you = T("Härifrån", 11, Colors.White, true);
        dc.DrawText(you, new Point(home.X - you.Width / 2, home.Y + 13));
        var hint = T("Klicka på en galax: därifrån ser alla andra ut att fly, snabbare ju längre bort.", 11.5, Muted);
        hint.MaxTextWidth = box.Width;
        dc.DrawText(hint, new Point(box.Left, box.Bottom + 10));
    }

    private static void DrawGalaxy(DrawingContext dc, Point c, double r, double angle)
    {
        var glow = new RadialGradientBrush(Color.FromRgb(0xFF, 0xF0, 0xD0), Color.FromArgb(0, 0xB4, 0xC8, 0xFF));
        glow.Freeze();
        dc.PushTransform(new RotateTransform(angle, c.X, c.Y));
        dc.DrawEllipse(glow, null, c, r * 1.8, r * 0.8);
        dc.Pop();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (_grid.Length == 0) return;
        var p = e.GetPosition(this);
        int i = Enumerable.Range(0, _grid.Length).MinBy(k => (_grid[k] - p).LengthSquared);
        if ((_grid[i] - p).Length > 25 || i == _home) return;
        _home = i;
        InvalidateVisual();
    }
}
