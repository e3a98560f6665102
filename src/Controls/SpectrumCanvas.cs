using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Astronomy.Controls;

public sealed record Element(string Name, (double NmAir, string Line)[] Lines, string About);

/// <summary>
/// Spectrum viewer: a spectrograph looking at a gas of one element – emission lines,
/// or an ordinary star seen through that gas – absorption lines.
/// </summary>
public sealed class SpectrumCanvas : FrameworkElement
{
    /// <summary>The common lines, in air wavelengths a grating would actually report.</summary>
    public static readonly Element[] Elements =
    [
        new("Väte (H)", [(410.17, "Hδ"), (434.05, "Hγ"), (486.13, "Hβ"), (656.28, "Hα")],
            "Universums vanligaste grundämne. Linjerna i synligt ljus kallas Balmerserien – elektronen hoppar ned till nivå 2."),
        new("Helium (He)", [(447.15, ""), (471.31, ""), (492.19, ""), (501.57, ""), (587.56, "D3"), (667.82, "")],
            "Upptäcktes 1868 i solens spektrum innan det hittades på jorden – därav namnet efter Helios, solguden."),
        new("Natrium (Na)", [(588.995, "D2"), (589.592, "D1")],
            "Två linjer mycket nära varandra i gult – samma gula sken som i gamla gatlyktor."),
        new("Kalcium (Ca)", [(393.37, "K"), (396.85, "H"), (422.67, "")],
            "Kalciumlinjerna H och K är bland de starkaste i solens och galaxers spektrum."),
        new("Syre, joniserat (O III)", [(495.89, ""), (500.68, "")],
            "Lyser grönt i planetariska nebulosor. Linjerna var länge ett mysterium och tillskrevs ett okänt ämne, \"nebulium\"."),
        new("Järn (Fe)", [(404.58, ""), (427.18, ""), (438.35, ""), (495.76, ""), (516.75, ""), (527.04, "")],
            "Järn ger tusentals linjer i solens spektrum – här är några av de tydligaste."),
    ];

    private int _element;
    /// <summary>When true, a source glows (emission) rather than a star dimming below it.</summary>
    private bool _emission;
    private double _z; // Doppler shift of the observed strip.

    public int ElementIndex
    {
        get => _element;
        // Out-of-range indexes are clamped instead of rejected, so Elements is always indexed
        // safely in OnRender.
        set { _element = Math.Clamp(value, 0, Elements.Length - 1); InvalidateVisual(); }
    }

    public bool Emission
    {
        get => _emission;
        set { _emission = value; InvalidateVisual(); }
    }

    public double Z
    {
        get => _z;
        set { _z = value; InvalidateVisual(); }
    }

    public SpectrumCanvas() => ClipToBounds = true;

    /// <summary>
    /// Alpha a runs 0 to 1 and is clamped, so out-of-range values don't wrap around as a byte.
    /// </summary>
    private static Color A(Color c, double a) =>
        Color.FromArgb((byte)Math.Clamp(a * 255, 0, 255), c.R, c.G, c.B);

    /// <summary>
    /// Freezing makes the brush read-only, which lets WPF render it without tracking changes.
    /// </summary>
    private static SolidColorBrush S(Color c)
    { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    private static Pen Pn(Color c, double w, bool dash = false)
    {
        var p = new Pen(S(c), w);
        if (dash) p.DashStyle = new DashStyle(new double[] { 3, 3 }, 0);
        p.Freeze();
        return p;
    }

    private FormattedText T(string s, double size, Color c, bool bold = false) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"),
                FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, S(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>Visible wavelength range shown, in nm.</summary>
    private const double LMin = 380, LMax = 750;

    protected override void OnRender(DrawingContext dc)
    {
        var r = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(S(Color.FromRgb(4, 6, 14)), null, r);
        // Below 200×200 only the background is painted; the fixed offsets below (strips at 40 and
        // 150, 80 px margins) need at least that much room.
        if (r.Width < 200 || r.Height < 200) return;

        // Numbers on screen use Swedish formatting (decimal comma) to match the Swedish labels,
        // whatever the UI culture.
        var sv = CultureInfo.GetCultureInfo("sv-SE");
        var label = Color.FromRgb(0x8E, 0x99, 0xB8);
        var el = Elements[_element];

        double left = 40, width = r.Width - 80;
        // Linear map of 380–750 nm onto the strip width; 565 nm lands at the middle.
        double X(double nm) => left + (nm - LMin) / (LMax - LMin) * width;

        // Laboratory strip - the same element in the same place, so the shifted line visibly drifts.
        var labStrip = new Rect(left, 40, width, 54);
        DrawStrip(dc, labStrip, el, 0);

        // Observed strip - the same lines shifted by z.
        var obsStrip = new Rect(left, 150, width, 54);
        DrawStrip(dc, obsStrip, el, _z);

        dc.DrawText(T("I laboratoriet (källan står still)", 12, Color.FromRgb(0xE8, 0xEC, 0xF8), true),
            new Point(left, labStrip.Top - 22));
        // The tolerance treats values too small to show at four decimals as unshifted, avoiding a
        // "z = 0,0000" label.
        string zLabel = Math.Abs(_z) < 1e-6
            ? "Observerat – ingen förskjutning" : _z > 0
                ? "Observerat – rödförskjutet, z = " + _z.ToString("0.0000", sv)
                : "Observerat – blåförskjutet, z = " + _z.ToString("0.0000", sv);
        dc.DrawText(T(zLabel, 12, _z > 0 ? Color.FromRgb(0xFF, 0x8C, 0x78)
            : _z < 0 ? Color.FromRgb(0x8C, 0xAA, 0xFF) : Color.FromRgb(0xE8, 0xEC, 0xF8), true),
            new Point(left, obsStrip.Top - 22));

        // Dashed lines from each laboratory line to where it is observed; line names under the laboratory strip.
        foreach (var (nm, ln) in el.Lines)
        {
            // Observed wavelength is lab wavelength times (1 + z); for Hα at z = 0.1, 656.28
            // becomes about 721.9 nm. Negative z shortens it.
            double cLab = nm, cObs = nm * (1 + _z);
            // The observed end is clamped to 10 px past the scale, so a line shifted far out of
            // range still gets a dashed guide ending just beyond the strip edge instead of far
            // off-screen.
            double xLab = X(cLab), xObs = Math.Clamp(X(cObs), left - 10, left + width + 10);
            dc.DrawLine(Pn(A(Colors.White, .35), 1, true), new Point(xLab, labStrip.Bottom), new Point(xObs, obsStrip.Top));
            if (ln.Length > 0)
            {
                var ft = T(ln, 10.5, label);
                dc.DrawText(ft, new Point(xLab - ft.Width / 2, labStrip.Bottom + 2));
            }
        }

        // Where lines have run off the red end of the scale: the point of a big redshift.
        int off = el.Lines.Count(l => l.NmAir * (1 + _z) > LMax);
        if (off > 0)
        {
            var ft = T($"{off} {(off == 1 ? "linje har" : "linjer har")} flyttats ut i infrarött →", 11,
                Color.FromRgb(0xFF, 0x8C, 0x78));
            dc.DrawText(ft, new Point(left + width - ft.Width, obsStrip.Bottom + 4));
        }

        // Wavelength axis.
        for (int nm = 400; nm <= 750; nm += 50)
        {
            double x = X(nm);
            var ft = T(nm + " nm", 10, label);
            dc.DrawText(ft, new Point(x - ft.Width / 2, obsStrip.Bottom + 22));
        }

        // Hydrogen gets its energy level diagram; other elements their description.
        if (_element == 0)
            DrawBohr(dc, new Rect(left, obsStrip.Bottom + 52, width, Math.Max(0, r.Height - obsStrip.Bottom - 62)));
        else
        {
            var ft = T(el.About, 13, A(Colors.White, .8));
            ft.MaxTextWidth = width;
            dc.DrawText(ft, new Point(left, obsStrip.Bottom + 56));
        }
    }

    private void DrawStrip(DrawingContext dc, Rect r, Element el, double z)
    {
        double X(double nm) => r.Left + (nm - LMin) / (LMax - LMin) * r.Width;
        if (_emission)
        {
            // Light emitted in the laboratory and seen by the telescope: the source is a
            // glowing cloud, not a dimming star, so there's no blackbody behind it.
            dc.DrawRectangle(S(Color.FromRgb(6, 6, 10)), Pn(Color.FromRgb(0x26, 0x30, 0x4F), 1), r);
        }
        else
        {
            // A blackbody glowing through the cloud: continuous light minus the atomic lines.
            var lg = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            // 21 evenly spaced stops from 380 to 750 nm approximate the visible rainbow across the
            // strip.
            for (int i = 0; i <= 20; i++)
            {
                double nm = LMin + (LMax - LMin) * i / 20.0;
                lg.GradientStops.Add(new GradientStop(BlackbodyCanvas.Wavelength(nm), i / 20.0));
            }
            lg.Freeze();
            dc.DrawRectangle(lg, null, r);
        }

        // Clipping to the strip hides shifted lines and their 10 px glow once they leave the
        // wavelength range.
        dc.PushClip(new RectangleGeometry(r));
        foreach (var (nm, _) in el.Lines)
        {
            double obs = nm * (1 + z);
            double x = X(obs);
            if (_emission)
            {
                // Bright, narrow emission line with a soft glow around it.
                var g = BlackbodyCanvas.Wavelength(obs);
                // The two-colour constructor's stops are replaced right away; the three stops make
                // the glow transparent at both edges and opaque in the middle.
                var lg = new LinearGradientBrush(A(g, 0), A(g, 0), 0);
                lg.GradientStops.Clear();
                lg.GradientStops.Add(new GradientStop(A(g, 0), 0));
                lg.GradientStops.Add(new GradientStop(A(g, 1), .5));
                lg.GradientStops.Add(new GradientStop(A(g, 0), 1));
                lg.Freeze();
                dc.DrawRectangle(lg, null, new Rect(x - 5, r.Top, 10, r.Height));
                dc.DrawRectangle(S(g), null, new Rect(x - 1, r.Top, 2, r.Height));
            }
            else
            {
                // A dark gap in the rainbow. Thin, so two lines
                // that are close together stay separate when the object moves.
                dc.DrawRectangle(S(Color.FromRgb(8, 8, 12)), null, new Rect(x - 1.5, r.Top, 3, r.Height));
            }
        }
        dc.Pop();
    }

    private void DrawBohr(DrawingContext dc, Rect r)
    {
        // Under 120 px there is too little height for seven levels plus labels, so nothing is
        // drawn.
        if (r.Height < 120) return;
        var sv = CultureInfo.GetCultureInfo("sv-SE");
        var label = Color.FromRgb(0x8E, 0x99, 0xB8);
        dc.DrawText(T("Var kommer linjerna ifrån? Energinivåer i väteatomen", 12, Color.FromRgb(0xE8, 0xEC, 0xF8), true), new Point(r.Left, r.Top));

        var area = new Rect(r.Left + 130, r.Top + 26, Math.Clamp(r.Width - 140, 0, 560), r.Height - 32);
        // The energy axis runs from −3.7 to 0.1 eV, so it starts just below n = 2 (−3.40 eV) and
        // leaves room above the 0 eV ionisation line; n = 1 (−13.6 eV) is off the diagram.
        double eMax = 0.1, eMin = -3.7;
        double Y(double eV) => area.Bottom - (eV - eMin) / (eMax - eMin) * area.Height;

        for (int n = 2; n <= 7; n++)
        {
            // Bohr level energies, −13.6/n² eV: n = 2 gives −3.40, n = 3 gives −1.51.
            double e = -13.6 / (n * n);
            double y = Y(e);
            dc.DrawLine(Pn(A(Colors.White, n == 2 ? .9 : .6), n == 2 ? 2 : 1.2), new Point(area.Left, y), new Point(area.Right, y));
            var ft = T($"n = {n}   {e.ToString("0.00", sv)} eV", 10.5, label);
            dc.DrawText(ft, new Point(r.Left, y - ft.Height / 2));
        }
        // Ionised - the electron leaves the atom.
        dc.DrawLine(Pn(A(Colors.White, .4), 1, true), new Point(area.Left, Y(0)), new Point(area.Right, Y(0)));
        dc.DrawText(T("0 eV – elektronen lämnar atomen (jonisation)", 10.5, label), new Point(area.Left + 4, Y(0) - 16));

        // A few transitions into n = 2 (Balmer) – the hydrogen lines listed above.
        for (int n = 3; n <= 6; n++)
        {
            // Balmer formula with the hydrogen Rydberg constant in m⁻¹, giving vacuum wavelengths
            // in nm: n = 3 gives about 656.5, slightly above the 656.28 air value in Elements, so
            // the labels differ from the strip by a fraction of a nm.
            double lambda = 1e9 / (1.0967758e7 * (1.0 / 4.0 - 1.0 / (n * n))); // Balmer formula, nm.
            // Arrows are spaced at most 110 px apart, less when the area is narrow, so four of
            // them fit.
            double x = area.Left + 60 + (n - 3) * Math.Min(110, (area.Width - 80) / 4);
            var c = BlackbodyCanvas.Wavelength(lambda);
            var p = new Point(x, Y(-13.6 / (n * n)));
            // Every Balmer arrow ends on n = 2, the −3.4 eV level.
            var q = new Point(x, Y(-3.4));
            dc.DrawLine(Pn(c, 3), p, q);
            // The two short strokes form the arrowhead at the lower level, showing the electron
            // dropping down.
            dc.DrawLine(Pn(c, 3), new Point(q.X, q.Y), new Point(q.X - 6, q.Y - 9));
            dc.DrawLine(Pn(c, 3), new Point(q.X, q.Y), new Point(q.X + 6, q.Y - 9));
            var ft = T($"{n}→2: {lambda.ToString("0.0", sv)} nm", 11, c, true);
            dc.DrawText(ft, new Point(x + 6, (p.Y + q.Y) / 2 - ft.Height / 2));
        }
    }
}
