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

    protected static Color A(Color c, double a) => Color.FromArgb((byte)(Math.Clamp(a, 0, 1) * 255), c.R, c.G, c.B);
    protected static Brush S(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    protected static Pen Pn(Color c, double w, bool dash = false) { var p = new Pen(S(c), w); if (dash) p.DashStyle = DashStyles.Dash; p.Freeze(); return p; }
    protected FormattedText T(string s, double size, Color c, bool bold = false)
        => new(s, Sv, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
               size, S(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>Den mörka bakgrunden som universumbilderna delar.</summary>
    protected static readonly Brush Back = S(Color.FromRgb(0x03, 0x05, 0x0C));
}
