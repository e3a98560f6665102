/*
 * Base for the cosmos view's drawings. It clips to its bounds and shares Swedish number
 * formatting, a few colours, the background brush, and helpers that create frozen brushes, pens
 * and formatted text. Axes draws a labelled grid for any subclass through a caller-supplied
 * value-to-point mapping, so subclasses keep their own scales.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Astronomy.Controls;

/// <summary>Gemensam grund för universumvyns bilder: svensk talformatering, färger och
/// små ritverktyg (samma som SpectrumCanvas och WorldMapCanvas har för sig själva).</summary>
public abstract class CosmosCanvasBase : FrameworkElement
{
    protected static readonly CultureInfo Sv = new("sv-SE");
    protected static readonly Color Accent = Color.FromRgb(0x22, 0xD3, 0xEE);
    protected static readonly Color Muted = Color.FromRgb(0x8E, 0x99, 0xB8);

    protected CosmosCanvasBase() => ClipToBounds = true;

    /// <summary>
    /// Alpha is clamped to 0–1 before scaling and then truncated: 0.25 gives 63.
    /// </summary>
    protected static Color A(Color c, double a) => Color.FromArgb((byte)(Math.Clamp(a, 0, 1) * 255), c.R, c.G, c.B);
    protected static Brush S(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    protected static Pen Pn(Color c, double w, bool dash = false) { var p = new Pen(S(c), w); if (dash) p.DashStyle = DashStyles.Dash; p.Freeze(); return p; }
    /// <summary>
    /// Unlike in BlackbodyCanvas, text is shaped with the sv-SE culture too.
    /// </summary>
    protected FormattedText T(string s, double size, Color c, bool bold = false)
        => new(s, Sv, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
               size, S(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>Rutnät med skalvärden och axelrubriker för ett diagram med origo nere till vänster;
    /// <paramref name="p"/> ger punkten för ett värdepar.</summary>
    protected void Axes(DrawingContext dc, Rect plot, Func<double, double, Point> p, double xMax, double xTo, double xStep,
        double yMax, double yTo, double yStep, string yFormat, string xTitle, string yTitle)
    {
        // Vertical lines run from y = 0 to yMax, but ticks stop at xTo, so the grid can extend
        // past its last labelled value; each label is centred under its line.
        for (double x = 0; x <= xTo; x += xStep)
        {
            dc.DrawLine(Pn(A(Muted, 0.25), 1), p(x, 0), p(x, yMax));
            var t = T(x.ToString(Sv), 11, Muted);
            dc.DrawText(t, new Point(p(x, 0).X - t.Width / 2, plot.Bottom + 4));
        }
        // Horizontal lines run to xMax; labels use yFormat, are right-aligned 6 px left of the
        // plot and are centred on their line.
        for (double y = 0; y <= yTo; y += yStep)
        {
            dc.DrawLine(Pn(A(Muted, 0.25), 1), p(0, y), p(xMax, y));
            var t = T(y.ToString(yFormat, Sv), 11, Muted);
            dc.DrawText(t, new Point(plot.Left - t.Width - 6, p(0, y).Y - t.Height / 2));
        }
        dc.DrawText(T(xTitle, 12, Muted), new Point(plot.Left, plot.Bottom + 22));
        dc.DrawText(T(yTitle, 12, Muted), new Point(plot.Left + 6, plot.Top - 4));
    }

    /// <summary>Den mörka bakgrunden som universumbilderna delar.</summary>
    protected static readonly Brush Back = S(Color.FromRgb(0x03, 0x05, 0x0C));
}
