/*
 * Draws a black body's relative spectral output from 100 to 3000 nm for Temperature, scaled so
 * that the curve's highest sample fills 85 % of the plot height. Each render shades the visible
 * band, draws a wavelength-coloured strip under the axis and fills the area under the curve with
 * the same gradient. When Compare is on, dashed curves for the other reference temperatures share
 * that scale. The Wien peak gets a marker, or an arrow when it falls outside the axis. Setting
 * either property only stores the value and invalidates the visual, and OnRender then redraws
 * everything.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Astronomy.Astro;

namespace Astronomy.Controls;

/// <summary>
/// Plancks kurva för en svart kropp från ultraviolett till infrarött, med det synliga
/// spektrumet under kurvan, toppen enligt Wiens lag och jämförelsekurvor.
/// </summary>
public sealed class BlackbodyCanvas : FrameworkElement
{
    private const double LMin = 100, LMax = 3000;   // nm shown on the axis
    private const double C2 = 1.438_776_877e7;        // hc/k in nm·K
    /// <summary>
    /// References within 1 % of Temperature are skipped when drawn, so a reference curve never
    /// duplicates the main one.
    /// </summary>
    private static readonly double[] CompareT = [3000, StarPhysics.SunTemperature, 10000];

    private double _t = StarPhysics.SunTemperature;
    private bool _compare;

    public double Temperature
    {
        get => _t;
        set { _t = value; InvalidateVisual(); }
    }

    public bool Compare
    {
        get => _compare;
        set { _compare = value; InvalidateVisual(); }
    }

    public BlackbodyCanvas() => ClipToBounds = true;

    /// <summary>Wiens förskjutningslag: våglängden (nm) där kurvan har sin topp.</summary>
    public static double WienPeakNm(double kelvin) => 2_897_771.955 / kelvin;

    /// <summary>
    /// Synlig färg för ljus av en våglängd (nm). Styckvis linjär regnbåge som mörknar mot
    /// kanterna; svart utanför 380–750 nm.
    /// </summary>
    public static Color Wavelength(double nm)
    {
        (double R, double G, double B) c = nm switch
        {
            < 380 or > 750 => (0, 0, 0),
            < 440 => ((440 - nm) / 60, 0, 1),
            < 490 => (0, (nm - 440) / 50, 1),
            < 510 => (0, 1, (510 - nm) / 20),
            < 580 => ((nm - 510) / 70, 1, 0),
            < 645 => (1, (645 - nm) / 65, 0),
            _ => (1, 0, 0),
        };
        // The eye's sensitivity falls off towards both ends of the band.
        double f = nm < 420 ? 0.3 + 0.7 * (nm - 380) / 40 : nm > 700 ? 0.3 + 0.7 * (750 - nm) / 50 : 1;
        // Each channel is scaled by the edge factor, clamped to 0–1 and raised to 0.8, which lifts
        // mid values: 550 nm gives (0.57, 1, 0) and comes out as (163, 255, 0).
        static byte B(double v, double f) => (byte)Math.Round(255 * Math.Pow(Math.Clamp(v * f, 0, 1), 0.8));
        return Color.FromRgb(B(c.R, f), B(c.G, f), B(c.B, f));
    }

    /// <summary>Plancks lag utan konstanter framför: 1 / (λ⁵ · (e^(hc/λkT) − 1)), λ i µm.</summary>
    private static double Planck(double nm, double t)
    {
        // Wavelength enters the exponent in nm to match C2, and the λ⁵ term in µm. The dropped
        // constants only change the scale, which OnRender normalises away.
        double um = nm / 1000;
        return 1 / (Math.Pow(um, 5) * (Math.Exp(C2 / (nm * t)) - 1));
    }

    /// <summary>
    /// Alpha is clamped after scaling to 255, so a &gt; 1 saturates.
    /// </summary>
    private static Color A(Color c, double a) =>
        Color.FromArgb((byte)Math.Clamp(a * 255, 0, 255), c.R, c.G, c.B);
    private static SolidColorBrush S(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Pen Pn(Color c, double w, bool dash = false)
    {
        var p = new Pen(S(c), w);
        if (dash) p.DashStyle = new DashStyle(new double[] { 4, 3 }, 0);
        p.Freeze();
        return p;
    }
    /// <summary>
    /// Text is shaped for the current UI culture, while OnRender formats numbers with sv-SE.
    /// </summary>
    private FormattedText T(string s, double size, Color c, bool bold = false)
        => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"),
                FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, S(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        var rect = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(S(Color.FromRgb(4, 6, 14)), null, rect);
        // Below 200 px in either direction, only the background is drawn.
        if (rect.Width < 200 || rect.Height < 200) return;

        var sv = CultureInfo.GetCultureInfo("sv-SE");
        var muted = Color.FromRgb(0x8E, 0x99, 0xB8);
        var text = Color.FromRgb(0xE8, 0xEC, 0xF8);
        // Margins are 56 px left, 20 right, 44 top and 52 bottom, leaving room for the labels.
        var plot = new Rect(56, 44, rect.Width - 76, rect.Height - 96);
        double X(double nm) => plot.Left + (nm - LMin) / (LMax - LMin) * plot.Width;

        // The current curve's highest point in the range fills 85 % of the height; hotter
        // comparison curves then run out over the top edge.
        const int n = 400;
        // 401 samples 7.25 nm apart. max comes from the same samples, so the highest point sits
        // exactly at 85 %.
        double Nm(int i) => LMin + (LMax - LMin) * i / n;
        double max = Enumerable.Range(0, n + 1).Max(i => Planck(Nm(i), _t));
        double Y(double b) => plot.Bottom - b / max * plot.Height * 0.85;
        // Points more than 20 px above the plot are held there, and PushClip hides the overshoot
        // anyway.
        List<Point> Curve(double t) => Enumerable.Range(0, n + 1)
            .Select(i => new Point(X(Nm(i)), Math.Max(Y(Planck(Nm(i), t)), plot.Top - 20))).ToList();

        // Bands: ultraviolet, visible and infrared.
        var vis = new Rect(X(380), plot.Top, X(750) - X(380), plot.Height);
        dc.DrawRectangle(S(A(Colors.White, 0.04)), null, vis);
        dc.DrawText(T("Ultraviolett", 11, muted), new Point(plot.Left + 6, plot.Top + 4));
        dc.DrawText(T("Synligt", 11, muted), new Point(vis.Left + 4, plot.Top + 4));
        dc.DrawText(T("Infrarött", 11, muted), new Point(vis.Right + 6, plot.Top + 4));

        // Grid and axes.
        for (int nm = 500; nm <= LMax; nm += 500)
        {
            dc.DrawLine(Pn(A(muted, 0.15), 1), new Point(X(nm), plot.Top), new Point(X(nm), plot.Bottom));
            var ft = T(nm.ToString("N0", sv), 10.5, muted);
            dc.DrawText(ft, new Point(X(nm) - ft.Width / 2, plot.Bottom + 12));
        }
        dc.DrawLine(Pn(muted, 1), plot.BottomLeft, plot.BottomRight);
        dc.DrawLine(Pn(muted, 1), plot.BottomLeft, plot.TopLeft);
        var xl = T("Våglängd (nm)", 11.5, muted);
        dc.DrawText(xl, new Point(plot.Right - xl.Width, plot.Bottom + 28));
        dc.DrawText(T("Utstrålning per våglängd (relativ)", 11.5, muted), new Point(plot.Left, plot.Top - 22));

        // Spectrum strip under the axis, and the area under the curve coloured by wavelength.
        var brush = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(plot.Left, 0), EndPoint = new Point(plot.Right, 0) };
        var dim = A(Colors.White, 0.12);
        // Faint white stops at 379 and 751 nm bracket the coloured stops every 10 nm, and the
        // gradient pads with them out to either end.
        brush.GradientStops.Add(new GradientStop(dim, (X(379) - plot.Left) / plot.Width));
        for (double nm = 380; nm <= 750; nm += 10)
            brush.GradientStops.Add(new GradientStop(A(Wavelength(nm), 0.85), (X(nm) - plot.Left) / plot.Width));
        brush.GradientStops.Add(new GradientStop(dim, (X(751) - plot.Left) / plot.Width));
        brush.Freeze();
        dc.DrawRectangle(brush, null, new Rect(plot.Left, plot.Bottom + 1, plot.Width, 8));
        var cur = Curve(_t);
        // A closed figure from the bottom-left corner along the curve to the bottom-right corner,
        // filled with the spectrum gradient so that only the visible band under the curve shows
        // colour.
        var area = new StreamGeometry();
        using (var ctx = area.Open())
        {
            ctx.BeginFigure(new Point(plot.Left, plot.Bottom), true, true);
            ctx.PolyLineTo(cur, false, true);
            ctx.LineTo(new Point(plot.Right, plot.Bottom), false, false);
        }
        area.Freeze();
        // Clips the fill and all curves to the plot; the Pop after the main curve ends the clip.
        dc.PushClip(new RectangleGeometry(plot));
        dc.DrawGeometry(brush, null, area);

        if (_compare)
            foreach (var t in CompareT.Where(t => Math.Abs(t / _t - 1) > 0.01))
            {
                var c = StarPhysics.ColorFromTemperature(t);
                var pts = Curve(t);
                dc.DrawGeometry(null, Pn(A(c, 0.8), 1.5, true), Line(pts));
                // The label sits by the curve's highest point (smallest Y), clamped inside the
                // plot.
                var top = pts.MinBy(p => p.Y);
                var ft = T(t.ToString("N0", sv) + " K", 11, c, true);
                dc.DrawText(ft, new Point(Math.Clamp(top.X + 6, plot.Left + 4, plot.Right - ft.Width - 4), Math.Max(top.Y - ft.Height - 2, plot.Top + 20)));
            }

        var own = StarPhysics.ColorFromTemperature(_t);
        dc.DrawGeometry(null, Pn(own, 2.5), Line(cur));
        dc.Pop();

        // The peak (Wien), or an arrow to where it lies outside the axis.
        double peak = WienPeakNm(_t);
        // Below 1000 nm the peak is shown in whole nm, otherwise in µm with one decimal: 10 000 K
        // gives 290 nm, and 300 K gives 9,7 µm.
        string where = peak < 1000 ? peak.ToString("N0", sv) + " nm" : (peak / 1000).ToString("0.0", sv) + " µm";
        // A peak off the axis gets an arrow instead: 30 000 K peaks near 97 nm, left of 100 nm.
        if (peak >= LMin && peak <= LMax)
        {
            double px = X(peak), py = Y(Planck(peak, _t));
            dc.DrawLine(Pn(A(text, 0.5), 1, true), new Point(px, py), new Point(px, plot.Bottom));
            dc.DrawEllipse(S(text), null, new Point(px, py), 4, 4);
            var ft = T("λmax = " + where, 12.5, text, true);
            dc.DrawText(ft, new Point(Math.Min(px + 8, plot.Right - ft.Width), py - ft.Height - 4));
        }
        else
        {
            var ft = T(peak < LMin ? "← toppen ligger vid " + where : "toppen ligger vid " + where + " →", 12.5, text, true);
            dc.DrawText(ft, new Point(peak < LMin ? plot.Left + 8 : plot.Right - ft.Width - 8, plot.Top + 24));
        }
        var tl = T(_t.ToString("N0", sv) + " K", 18, own, true);
        dc.DrawText(tl, new Point(plot.Right - tl.Width, 10));
    }

    /// <summary>
    /// Open, unfilled polyline through all points; Curve always supplies 401 points, so pts[0]
    /// exists.
    /// </summary>
    private static StreamGeometry Line(List<Point> pts)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(pts[0], false, false);
            ctx.PolyLineTo(pts.Skip(1).ToList(), true, true);
        }
        g.Freeze();
        return g;
    }
}
