/*
 * Draws a zoomable scale view of a fixed list of objects, from Earth to the observable universe,
 * as discs or rings at their true relative size around the canvas centre. LogWidth holds the
 * base-10 exponent of the shown width in meters. Setting it redraws the canvas, and OnRender turns
 * it into a pixels-per-meter scale. OnRender draws each landmark whose size lands in a visible
 * range, then adds a scale bar and a header. FormatLength and LightTime turn meter values into the
 * bar and header texts.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Astronomy.Astro; // Vec3
namespace Astronomy.Controls;

public sealed class ScaleCanvas : CosmosCanvasBase
{
    public sealed record Landmark(string Name, double DiameterM, string About);

    /// <summary>
    /// Ordered by increasing diameter in meters and drawn in this order. Earth, the Sun and the
    /// Milky Way are matched by name in OnRender for special drawing, so renaming them changes how
    /// they are drawn.
    /// </summary>
    public static readonly Landmark[] Landmarks =
    {
        new("Jorden", 1.2742e7, "Vår planet, 12 742 km i diameter."),
        new("Månens bana", 7.688e8,
            "Månen kretsar 384 400 km bort – 30 jorddiametrar. Ljuset tar 1,3 sekunder."),
        new("Solen", 1.3927e9,
            "Solen är 109 gånger större än jorden. Över en miljon jordar skulle få plats i den."),
        new("Jordens bana", 2.992e11,
            "1 AU = 150 miljoner km. Ljuset från solen tar 8 minuter och 20 sekunder."),
        new("Jupiters bana", 1.557e12, "Jupiter går runt solen på 5,2 AU:s avstånd."),
        new("Neptunus bana", 9.0e12, "Den yttersta planeten, 30 AU från solen. Ljuset tar fyra timmar."),
        new("Voyager 1", 5.10e13,
            "Det mest avlägsna människan har skickat: ≈ 170 AU bort år 2026, efter 49 års färd."),
        new("Oorts moln", 3.0e16,
            "Ett moln av isiga kometkärnor långt ut, upp till ≈ 100 000 AU – nästan halvvägs till närmaste stjärna."),
        new("Alfa Centauri", 8.27e16,
            "Närmaste stjärnsystemet, 4,37 ljusår bort. Med dagens rymdsonder tar resan ≈ 75 000 år."),
        new("Stjärnorna inom 50 ljusår", 9.5e17,
            "Här finns ungefär 2 000 stjärnor – de flesta röda dvärgar som är för svaga för blotta ögat."),
        new("Vintergatan", 9.46e20,
            "Vår galax: 100 000 ljusår tvärs över, 100–400 miljarder stjärnor. Solen ligger 26 000 ljusår från centrum."),
        new("Lokala gruppen", 9.46e22,
            "Vintergatan, Andromedagalaxen, Triangelgalaxen och ett åttiotal små galaxer, inom ≈ 10 miljoner ljusår."),
        new("Virgohopen", 1.0e24, "En hop med över 1 000 galaxer, 54 miljoner ljusår bort. Den drar Lokala gruppen mot sig."),
        new("Laniakea", 4.9e24,
            "Superhopen vi tillhör: ≈ 100 000 galaxer över 520 miljoner ljusår. Namnet är hawaiiska för \"omätlig himmel\"."),
        new("Observerbara universum", 8.8e26,
            "93 miljarder ljusår tvärs över – längre än 2 · 13,8 miljarder ljusår, eftersom rymden har expanderat medan ljuset var på väg. Här finns ≈ 2 000 miljarder galaxer."),
    };

    /// <summary>
    /// Base-10 exponent of the width in meters that maps onto 90% of the smaller canvas side. The
    /// default 7.3 gives about 2.0e7 m.
    /// </summary>
    private double _log = 7.3;

    public double LogWidth
    {
        get => _log;
        // Any value is accepted without clamping, and the view is redrawn at once.
        set { _log = value; InvalidateVisual(); }
    }

    /// <summary>
    /// Picks the unit from the first threshold met, checked from largest down: 1e9 light-years, 1e6
    /// light-years, half a light-year, 1000 AU, 0.1 AU, otherwise km. For example, 2.992e11 m gives
    /// "2 AU (299 miljoner km)".
    /// </summary>
    public static string FormatLength(double m) =>
        m >= 9.4607e24 ? (m / 9.4607e15 / 1e9).ToString("0.#", Sv) + " miljarder ljusår"
        : m >= 9.4607e21 ? (m / 9.4607e15 / 1e6).ToString("0.#", Sv) + " miljoner ljusår"
        : m >= 4.73035e15 ? (m / 9.4607e15).ToString(m / 9.4607e15 < 100 ? "0.#" : "N0", Sv) + " ljusår"
        : m >= 1.496e14 ? (m / 1.496e11).ToString("N0", Sv) + " AU"
        : m >= 1.496e10 ? (m / 1.496e11).ToString("0.##", Sv) + " AU (" + (m / 1e9).ToString("N0", Sv) + " miljoner km)"
        : (m / 1000).ToString("N0", Sv) + " km";

    public static string LightTime(double m)
    {
        // Converts meters to light travel seconds, then picks a unit. Hours are used up to two
        // days (172800 s) and days up to about a year (3.156e7 s). For example, 2.992e11 m is
        // about 998 s, which is shown as about 16.6 minutes.
        var s = m / 2.99792458e8;
        return s < 60 ? s.ToString("0.##", Sv) + " sekunder"
        : s < 3600 ? (s / 60).ToString("0.#", Sv) + " minuter"
        : s < 172800 ? (s / 3600).ToString("0.#", Sv) + " timmar"
        : s < 3.156e7 ? (s / 86400).ToString("0", Sv) + " dygn"
        : s < 3.156e13 ? (s / 3.156e7).ToString("N0", Sv) + " år"
        : s < 3.156e16 ? (s / 3.156e7 / 1e6).ToString("N0", Sv) + " miljoner år"
        : (s / 3.156e7 / 1e9).ToString("0.#", Sv) + " miljarder år";
    }

    protected override void OnRender(DrawingContext dc)
    {
        var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(Back, null, bounds);
        // Below 100 px of width, only the background is drawn.
        if (bounds.Width < 100) return;

        var c = new Point(bounds.Width / 2, bounds.Height / 2);
        double widthM = Math.Pow(10, _log);
        // Gives pixels per meter. For example, with a 600 px smaller side and log 7.3 the scale is
        // about 2.7e-5, which makes Earth's radius roughly 173 px.
        double scale = Math.Min(bounds.Width, bounds.Height) * 0.9 / widthM;

        // Stjärnor i bakgrunden
        var rng = new Random(5);
        // The fixed seed gives the same 120 star positions on every render, so the background
        // stays still while zooming.
        for (int i = 0; i < 120; i++)
            dc.DrawEllipse(S(A(Colors.White, 0.15 + rng.NextDouble() * 0.35)), null,
                new Point(rng.NextDouble() * bounds.Width, rng.NextDouble() * bounds.Height), 0.7, 0.7);

        // Rita varje landmärke i skala kring mitten av bilden.
        foreach (var lm in Landmarks)
        {
            double r = lm.DiameterM / 2 * scale;
            // Skips landmarks under 3 px in radius and those over three canvas widths.
            if (r < 3 || r > bounds.Width * 3) continue;
            // Opacity ramps up below 12 px (6 px gives 0.5) and is full up to 80% of the width.
            // Beyond that it falls toward a floor of 0.15; for example, at width 1000 and r 1800
            // it is 0.5.
            double fade = r < 12 ? r / 12 : r <= bounds.Width * .8 ? 1 : Math.Max(0.15, 1 - (r - bounds.Width * .8) / (bounds.Width * 2));
            switch (lm.Name)
            {
                case "Jorden":
                    const double terminatorLag = 25d * Math.PI / 180;
                    // Terminator axis tilted 25 degrees from the y axis toward z.
                    var terminator = new Vec3(0, Math.Cos(terminatorLag), Math.Sin(terminatorLag));
                    var sunDir = new Vec3(-0.75, 0.25, 0.6).Normalized();
                    // If the textured drawing succeeds, the case ends here, adding a glow when the
                    // radius is above 6 px. Otherwise the gradient disc below is drawn.
                    if (SphereTextures.DrawPlanet(dc, "earth", c, r, new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1), terminator, sunDir, false))
                    {
                        if (r > 6) PlanetRenderer.EarthGlow(dc, c, r);
                        break;
                    }
                    var blue = new RadialGradientBrush(
                        Color.FromRgb(0x78, 0xB4, 0xFF), Color.FromRgb(0x1E, 0x50, 0xAA))
                        { GradientOrigin = new Point(0.35, 0.35) };
                    blue.Freeze();
                    dc.DrawEllipse(blue, null, c, r, r);
                    break;
                case "Solen":
                    // I små skalor förskjuts solen åt höger.
                    var sunCenter = new Point(c.X + (_log < 9.6 ? bounds.Width * 0.30 : 0), c.Y);
                    // Same fallback as for Earth: the gradient disc is drawn only when DrawStar
                    // returns false.
                    if (SphereTextures.DrawStar(dc, sunCenter, r, Color.FromRgb(0xFF, 0xE2, 0xAA), 1, 1, true)) break;
                    var sun = new RadialGradientBrush(Color.FromRgb(0xFF, 0xFA, 0xDC), Color.FromRgb(0xFF, 0xBE, 0x46));
                    sun.Freeze(); dc.DrawEllipse(sun, null, sunCenter, r, r);
                    break;
                case "Vintergatan":
                    // Both the halo and the outline ring are scaled by fade.
                    var halo = new RadialGradientBrush(A(Color.FromRgb(0xFF, 0xF0, 0xC8), 0.55 * fade), A(Color.FromRgb(0x8C, 0xA0, 0xE6), 0));
                    halo.Freeze();
                    dc.DrawEllipse(halo, null, c, r, r * 0.35);   // platt skiva
                    dc.DrawEllipse(null, Pn(A(Color.FromRgb(0xC8, 0xC8, 0xFF), 0.6 * fade), 1.2), c, r, r);
                    break;
                default:
                    // All other landmarks are outline rings at their true diameter.
                    dc.DrawEllipse(null, Pn(A(Accent, 0.6 * fade), 1.4,
                        lm.Name.Contains("bana") || lm.Name == "Voyager 1"), c, r, r);
                    break;
            }
            // While the Sun is shifted right, a label centred on c would not sit over its disc, so
            // the label is left out.
            if (lm.Name == "Solen" && _log < 9.6) continue;
            var t = T(lm.Name, 12.5, A(Colors.White, 0.9 * fade), true);
            // Jorden märks under klotet, övriga ovanför.
            double y = lm.Name == "Jorden" ? c.Y + r + 6 : c.Y - r - t.Height - 2;
            // Labels that would fall within 4 px of the top or 20 px of the bottom are skipped.
            if (y > 4 && y < bounds.Height - 20)
                dc.DrawText(t, new Point(c.X - t.Width / 2, y));
        }

        // Måttstock
        double len = widthM / 4, w = len * scale;
        // The bar covers a quarter of the shown width, so in pixels it is always 22.5% of the
        // smaller side, and only its label changes.
        var p = new Point(20, bounds.Height - 30);
        dc.DrawLine(Pn(Colors.White, 2), p, new Point(p.X + w, p.Y));
        dc.DrawLine(Pn(Colors.White, 2), p, new Point(p.X, p.Y - 6));
        dc.DrawLine(Pn(Colors.White, 2), new Point(p.X + w, p.Y), new Point(p.X + w, p.Y - 6));
        dc.DrawText(T(FormatLength(len), 12, Colors.White, true), new Point(p.X, p.Y + 4));

        // The header gives the width that maps to 90% of the smaller side, not the canvas width
        // itself.
        var head = T($"Bildens bredd: {FormatLength(widthM)} · ljuset tar {LightTime(widthM)} på sig", 13, Colors.White, true);
        dc.DrawText(head, new Point(14, 12));
        var exp = T($"10^{_log.ToString("0.0", Sv)} meter", 12, Muted, false);
        dc.DrawText(exp, new Point(14, 32));
    }
}
