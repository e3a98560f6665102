using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Astronomy.Astro;

namespace Astronomy.Controls;

/// <summary>
/// Statistikdiagrammet: alla katalogens planeter efter avstånd till stjärnan och massa (eller
/// radie), färgade efter upptäcktsmetod, med solsystemets planeter som gula ringar.
/// </summary>
public sealed class ExoScatter : FrameworkElement
{
    private static readonly CultureInfo Sv = new("sv-SE");
    private static readonly Color Muted = Color.FromRgb(0x8E, 0x99, 0xB8), Yellow = Color.FromRgb(0xFA, 0xCC, 0x15);
    private static readonly (string Method, string Label, Color C)[] Methods =
    {
        ("transit", "Transit", Color.FromRgb(0x4D, 0xA3, 0xFF)),
        ("RV", "Radialhastighet", Color.FromRgb(0xFF, 0x9F, 0x40)),
        ("imaging", "Direkt avbildning", Color.FromRgb(0xFF, 0x6E, 0xC7)),
        ("microlensing", "Mikrolinsning", Color.FromRgb(0x6E, 0xE7, 0xA0)),
        ("", "Övriga", Color.FromRgb(0xB0, 0xB0, 0xC0)),
    };
    // Namn, AU, jordmassor, jordradier
    private static readonly (string Name, double A, double M, double R)[] Solar =
    {
        ("Merkurius", 0.387, 0.0553, 0.383), ("Venus", 0.723, 0.815, 0.949), ("Jorden", 1, 1, 1),
        ("Mars", 1.524, 0.107, 0.532), ("Jupiter", 5.203, 317.8, 11.21), ("Saturnus", 9.537, 95.16, 9.45),
        ("Uranus", 19.19, 14.54, 4.01), ("Neptunus", 30.07, 17.15, 3.88),
    };
    // Axes in log10: 0.003–3 000 AU; 0.1–30 000 Earth masses or 0.3–30 Earth radii.
    private const double XMin = -2.5, XMax = 3.5;

    private Exoplanet? _selected;
    private bool _radius;
    private readonly List<(Point P, Exoplanet E)> _dots = [];

    public ExoScatter() => ClipToBounds = true;

    /// <summary>Ett klick på en prick ger den närmaste planeten.</summary>
    public event Action<Exoplanet>? PlanetPicked;
    public Exoplanet? Selected { get => _selected; set { _selected = value; InvalidateVisual(); } }
    /// <summary>Radie i stället för massa på den lodräta axeln.</summary>
    public bool ShowRadius { get => _radius; set { _radius = value; InvalidateVisual(); } }

    private static Color A(Color c, double a) => Color.FromArgb((byte)(Math.Clamp(a, 0, 1) * 255), c.R, c.G, c.B);
    private static Brush S(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Pen Pn(Color c, double w) { var p = new Pen(S(c), w); p.Freeze(); return p; }
    private FormattedText T(string s, double size, Color c, bool bold = false)
        => new(s, Sv, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
               size, S(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);

    private static string Num(double v) => v.ToString(v < 1 ? "0.###" : "N0", Sv);

    protected override void OnRender(DrawingContext dc)
    {
        var b = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(S(Color.FromRgb(0x03, 0x05, 0x0C)), null, b);
        _dots.Clear();
        if (b.Width < 200 || b.Height < 200) return;

        var plot = new Rect(64, 40, b.Width - 84, b.Height - 96);
        double yMin = _radius ? -0.5 : -1, yMax = _radius ? 1.5 : 4.5;
        Point P(double a, double y) => new(plot.Left + (Math.Log10(a) - XMin) / (XMax - XMin) * plot.Width,
                                           plot.Bottom - (Math.Log10(y) - yMin) / (yMax - yMin) * plot.Height);
        double Y(Exoplanet p) => _radius ? p.RadiusEarth : p.MassEarth;

        var grid = Pn(A(Muted, 0.2), 1);
        for (int k = (int)Math.Ceiling(XMin); k <= XMax; k++)
        {
            var p = P(Math.Pow(10, k), Math.Pow(10, yMin));
            dc.DrawLine(grid, p, new Point(p.X, plot.Top));
            var t = T(Num(Math.Pow(10, k)), 11, Muted);
            dc.DrawText(t, new Point(p.X - t.Width / 2, plot.Bottom + 4));
        }
        for (int k = (int)Math.Ceiling(yMin); k <= yMax; k++)
        {
            var p = P(Math.Pow(10, XMin), Math.Pow(10, k));
            dc.DrawLine(grid, p, new Point(plot.Right, p.Y));
            var t = T(Num(Math.Pow(10, k)), 11, Muted);
            dc.DrawText(t, new Point(plot.Left - t.Width - 6, p.Y - t.Height / 2));
        }
        dc.DrawText(T("Avstånd till stjärnan (AU, logaritmisk skala)", 12, Muted), new Point(plot.Left, plot.Bottom + 22));
        dc.DrawText(T(_radius ? "Radie (jordradier)" : "Massa (jordmassor)", 12, Muted), new Point(plot.Left + 6, plot.Top + 4));

        // Prickarna, en pensel per metod
        var brushes = Methods.Select(m => S(A(m.C, 0.75))).ToArray();
        foreach (var p in ExoplanetCatalog.All)
        {
            double y = Y(p);
            if (double.IsNaN(p.A) || double.IsNaN(y) || p.A <= 0 || y <= 0) continue;
            var pt = P(p.A, y);
            if (!plot.Contains(pt)) continue;
            int m = Array.FindIndex(Methods, x => x.Method == p.Method);
            dc.DrawEllipse(brushes[m < 0 ? Methods.Length - 1 : m], null, pt, 2.3, 2.3);
            _dots.Add((pt, p));
        }

        foreach (var (name, a, mass, r) in Solar)
        {
            var pt = P(a, _radius ? r : mass);
            dc.DrawEllipse(null, Pn(Yellow, 2), pt, 6, 6);
            dc.DrawText(T(name, 11, Yellow, true), new Point(pt.X + 8, pt.Y - 7));
        }

        if (_selected is { } s && _dots.FirstOrDefault(d => d.E == s) is { E: not null } sd)
        {
            dc.DrawEllipse(null, Pn(Colors.White, 2), sd.P, 8, 8);
            var t = T(s.Name, 12.5, Colors.White, true);
            dc.DrawText(t, new Point(Math.Min(sd.P.X + 11, b.Width - t.Width - 4), sd.P.Y - t.Height - 4));
        }

        // Teckenförklaring
        double x = plot.Left;
        foreach (var (_, label, col) in Methods)
        {
            dc.DrawEllipse(S(col), null, new Point(x + 5, 18), 5, 5);
            var t = T(label, 12, Colors.White);
            dc.DrawText(t, new Point(x + 14, 10));
            x += t.Width + 30;
        }
        dc.DrawEllipse(null, Pn(Yellow, 2), new Point(x + 5, 18), 5, 5);
        dc.DrawText(T("Solsystemet", 12, Colors.White), new Point(x + 14, 10));
        var count = T(_dots.Count.ToString("N0", Sv) + " planeter i diagrammet", 11, Muted);
        dc.DrawText(count, new Point(plot.Right - count.Width, plot.Bottom + 22));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (_dots.Count == 0) return;
        var p = e.GetPosition(this);
        var near = _dots.MinBy(d => (d.P - p).LengthSquared);
        if ((near.P - p).Length > 12) return;
        Selected = near.E;
        PlanetPicked?.Invoke(near.E);
    }
}
