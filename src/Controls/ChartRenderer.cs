/*
 * Draws a complete star-chart page onto any DrawingContext: a header with place and local time, a
 * circular sky view with the zenith at the centre and the horizon at the edge, then compass
 * labels, a usage hint, a brightness legend and a footer below it. Sky directions go through
 * SkyFrame.ToHorizon and SkyFrame.Refract into Plot, which projects them stereographically and
 * rejects anything below the horizon. The sky layers are drawn inside a circular clip in a fixed
 * order, so stars, names and planets paint over the rings, ecliptic and deep-sky symbols drawn
 * before them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Astronomy.Astro;

namespace Astronomy.Controls;

/// <summary>
/// Ritar stjärnkartan med WPF:s DrawingContext. Samma ritning används för PDF-sidan och för
/// förhandsvisningen på skärmen.
/// </summary>
public static class ChartRenderer
{
    /// <summary>A4-sidan i WPF-enheter (1/96 tum).</summary>
    public static readonly Size A4 = new(793.7, 1122.5);
    /// <summary>
    /// Swedish culture used for every date, number and upper-case conversion and for text layout,
    /// so decimals print with a comma.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Sv =
        new System.Globalization.CultureInfo("sv-SE");

    /// <summary>Ritar en hel sida i en DrawingVisual (används både för PDF och för skärmförhandsvisningen).</summary>
    public static DrawingVisual CreatePage(ChartOptions o, Size page)
    {
        var visual = new DrawingVisual();
        // Disposing the context at the end of the using block is what commits the drawing into the
        // visual, so the visual is returned only after it closes.
        using (DrawingContext dc = visual.RenderOpen()) Render(dc, page, o);
        return visual;
    }

    /// <summary>
    /// Ritar i godtyckligt DrawingContext i enheter (1/96 tum): skärmvisualens RenderOpen (aktuell enhet)
    /// eller en A4-sida för PDF. Alla storlekar skalas på sidans bredd, så resultatet ser likadant ut
    /// oavsett.
    /// </summary>
    public static void Render(DrawingContext dc, Size page, ChartOptions o)
    {
        // Each colour has a dark-background and a light-paper variant chosen once from o.Dark; ink
        // and paper swap so stars always contrast with the background.
        Color ink    = o.Dark ? Color.FromRgb(232, 236, 248) : Color.FromRgb(10, 12, 20);      // stjärnor, text
        Color paper  = o.Dark ? Color.FromRgb(8, 12, 26)     : Colors.White;
        Color frame  = o.Dark ? Color.FromRgb(90, 110, 160)  : Color.FromRgb(150, 155, 170);
        Color cyan   = o.Dark ? Color.FromRgb(34, 211, 238)  : Color.FromRgb(0, 90, 160);
        // Passed as pixelsPerDip to every FormattedText, so text is laid out in device-independent
        // units on both the PDF page and the screen.
        double px = 1.0;

        // Background goes first; everything after paints over it.
        dc.DrawRectangle(SolidBrushFor(paper), null, new Rect(page));

        // The frame is built from the UTC instant and the city's latitude and longitude; its Local
        // time is what the header prints.
        var skyFrame = new SkyFrame(o.Utc, o.City.Lat, o.City.Lon);
        DateTime local = skyFrame.Local;
        // Margin is 7 % of the page width, about 55.6 units on A4.
        double margin = page.Width * 0.07;

        // --- Rubrik, datum och plats ------------------------------------------------
        FormattedText title = Text($"Stjärnhimlen över {o.City.Name}", 26, ink, bold: true, px);
        dc.DrawText(title, new Point(margin, margin * 0.8));
        string date = local.ToString("dddd d MMMM yyyy 'kl.' HH:mm", Sv);
        // Swedish day names format in lower case, so the first character is upper-cased
        // separately.
        FormattedText sub = Text(
            $"{char.ToUpper(date[0], Sv)}{date[1..]}" +
            $"  ·  {Math.Abs(o.City.Lat).ToString("0.0", Sv)}° N, {Math.Abs(o.City.Lon).ToString("0.0", Sv)}° O",
            13, frame, false, px);
        dc.DrawText(sub, new Point(margin, margin * 0.8 + title.Height + 2));

        double headerBottom = margin * 0.8 + title.Height + sub.Height + 36;

        // --- Horisontcirkeln: zenit i mitten, kant = horisont -----------------------
        double radius = Math.Min(page.Width - 2 * margin - 40, page.Height - headerBottom - 210) / 2;
        Point c = new(page.Width / 2, headerBottom + radius + 20);
        dc.DrawEllipse(SolidBrushFor(o.Dark ? Color.FromRgb(4, 6, 16) : Colors.White),
                       Pn(ink, 1.6), c, radius, radius);
        // The clip keeps every sky layer inside the circle until the Pop after the planets;
        // compass letters and legend come after that Pop so they can sit outside.
        dc.PushClip(new EllipseGeometry(c, radius, radius));

        foreach (double alt in new double[] { 30, 60 })           // hjälpringar var 30°
        {
            // Same stereographic scale as Plot: zenith distance z maps to radius·tan(z/2).
            // Altitude 30° gives tan 30° ≈ 0.577·radius, altitude 60° gives tan 15° ≈
            // 0.268·radius, and the horizon lands exactly on the rim.
            double r = radius * Math.Tan((90 - alt) * Math.PI / 180 / 2);
            dc.DrawEllipse(null, Pn(Fade(frame, 0.5), 0.6, dash: true), c, r, r);
        }

        // Ekliptikan: Solens, månens och planeternas bana, ritad varannan grad i ekliptikal longitud.
        var eg = new StreamGeometry();
        using (StreamGeometryContext gc = eg.Open())
        {
            bool open = false;
            // Sweeping 0 to 360 inclusive makes the last point meet the first, closing the curve
            // when the whole ecliptic is up.
            for (int deg = 0; deg <= 360; deg += 2)
            {
                // Each ecliptic longitude at latitude 0 is converted to equatorial, then horizon
                // coordinates with refraction, the same chain the stars use.
                Vec3 h = SkyFrame.Refract(skyFrame.ToHorizon(AstroMath.EclipticToEquatorial(
                    Vec3.FromSpherical(deg, 0))));
                // A point below the horizon ends the current figure; the open flag makes the next
                // visible point start a new figure instead of drawing a line across the hidden
                // part.
                if (!Plot(h, out Point p, c, radius)) { open = false; continue; }
                if (!open) { gc.BeginFigure(p, false, false); open = true; }
                else gc.LineTo(p, true, false);
            }
        }
        eg.Freeze();
        dc.DrawGeometry(null, Pn(Fade(Color.FromRgb(220, 160, 40), 0.8), 0.9, dash: true), eg);

        // --- Stjärnor ----------------------------------------------------------------
        IReadOnlyList<Star> stars = StarCatalog.Instance.Stars;
        var pos = new Vec3[stars.Count];
        // Positions are cached only while magnitudes stay at or below max(MagLimit, 6.5); the loop
        // stops at the first fainter entry and the rest keep the default Vec3. The 6.5 floor gives
        // constellation-line endpoints cached positions even when MagLimit is lower.
        for (int i = 0; i < stars.Count && stars[i].Mag <= Math.Max(o.MagLimit, 6.5); i++)
            pos[i] = SkyFrame.Refract(skyFrame.ToHorizon(stars[i].Dir));

        if (o.Lines)
        {
            Pen linePen = Pn(Fade(frame, 0.9), 0.8);
            foreach (Constellation co in Constellations.All)
                foreach (int[] chain in co.Lines)
                    for (int k = 0; k + 1 < chain.Length; k++)
                    {
                        // Endpoints at or below magnitude 6.5 reuse the cached position; fainter
                        // ones are converted here. A segment is drawn only when both ends are
                        // above the horizon.
                        Vec3 a = stars[chain[k]].Mag <= 6.5 ? pos[chain[k]]
                               : SkyFrame.Refract(skyFrame.ToHorizon(stars[chain[k]].Dir));
                        Vec3 b = stars[chain[k + 1]].Mag <= 6.5 ? pos[chain[k + 1]]
                               : SkyFrame.Refract(skyFrame.ToHorizon(stars[chain[k + 1]].Dir));
                        if (Plot(a, out Point pa, c, radius) && Plot(b, out Point pb, c, radius))
                            dc.DrawLine(linePen, pa, pb);
                    }
        }

        if (o.Messier)
        {
            Pen dpen = Pn(Fade(cyan, 0.8), 0.8);
            foreach (DeepSkyObject dso in DeepSky.All)
            {
                // A NaN magnitude is skipped as well.
                if (double.IsNaN(dso.Mag) || dso.Mag > 7.5) continue;        // för svag även med kikare
                if (!Plot(SkyFrame.Refract(skyFrame.ToHorizon(dso.Dir)), out Point p, c, radius)) continue;

                // With rr = 3.2, galaxies get a 4.48 by 2.24 ellipse, globulars a crossed circle,
                // cluster-like kinds a dashed circle of radius 4.2, and all other kinds a 6.4-unit
                // square; the legend repeats three of these shapes.
                double rr = 3.2;
                switch (dso.Kind)
                {
                    case DsoKind.Galaxy:
                        dc.DrawEllipse(null, dpen, p, rr * 1.4, rr * 0.7); break;
                    case DsoKind.GlobularCluster:
                        dc.DrawEllipse(null, dpen, p, rr, rr);
                        dc.DrawLine(dpen, new Point(p.X - rr, p.Y), new Point(p.X + rr, p.Y));
                        dc.DrawLine(dpen, new Point(p.X, p.Y - rr), new Point(p.X, p.Y + rr));
                        break;
                    case DsoKind.OpenCluster:
                    case DsoKind.StarCloud:
                    case DsoKind.Asterism:
                    case DsoKind.DoubleStar:
                        dc.DrawEllipse(null, Pn(Fade(cyan, 0.8), 0.8, dash: true), p, rr + 1, rr + 1);
                        break;
                    default:
                        dc.DrawRectangle(null, dpen, new Rect(p.X - rr, p.Y - rr, 2 * rr, 2 * rr));
                        break;
                }
                FormattedText lbl = Text(dso.Code, 7.5, Fade(cyan, 0.9), false, px);
                dc.DrawText(lbl, new Point(p.X + 5, p.Y - 2));
            }
        }

        // Ljusaste stjärnor överst; stjärnans punkt lilla med magnitudskalning
        for (int i = stars.Count - 1; i >= 0; i--)
        {
            Star s = stars[i];
            if (s.Mag > o.MagLimit) continue;
            if (!Plot(pos[i], out Point p, c, radius)) continue;
            // Star size grows linearly with brightness: with MagLimit 5, magnitude 0 gives
            // 0.35·6.2 ≈ 2.17 and magnitude 5 gives 0.42, raised to the 0.45 minimum.
            double r = Math.Max(0.45, 0.35 * (o.MagLimit + 1.2 - s.Mag));      // sidans skala; skärmvisningen skalar med
            // The paper-coloured outline separates overlapping dots.
            dc.DrawEllipse(SolidBrushFor(ink), Pn(paper, 0.6), p, r, r);
        }

        if (o.ConstellationNames)
            foreach (Constellation co in Constellations.All)
            {
                if (!Plot(SkyFrame.Refract(skyFrame.ToHorizon(co.Center)), out Point p, c, radius)) continue;
                FormattedText t = Text(co.Swedish.ToUpper(Sv), 7.5, Fade(frame, 1.0), false, px);
                // The measured text size centres the name on the constellation's centre direction.
                dc.DrawText(t, new Point(p.X - t.Width / 2, p.Y - t.Height / 2));
            }

        if (o.StarNames)
            for (int i = 0; i < stars.Count && stars[i].Mag <= 1.6; i++)
            {
                Star s = stars[i];
                if (s.Proper.Length == 0) continue;
                if (!Plot(pos[i], out Point p, c, radius)) continue;
                dc.DrawText(Text(s.Proper, 8.5, ink, true, px), new Point(p.X + 5, p.Y - 6));
            }

        // Planeterna och Månen (Solen ritas inte)
        var above = new List<string>();
        if (o.Planets)
            foreach (BodyState b in SolarSystem.Compute(skyFrame.T))
            {
                if (b.Info.Kind == BodyKind.Sun) continue;
                // Bodies go through Topocentric.Horizon with the frame instead of ToHorizon, then
                // the same refraction and projection.
                if (!Plot(SkyFrame.Refract(Topocentric.Horizon(b, skyFrame)), out Point p, c, radius)) continue;
                above.Add(b.Info.Name);
                if (b.Info.Kind == BodyKind.Moon)
                {
                    dc.DrawEllipse(SolidBrushFor(o.Dark ? Color.FromRgb(230, 230, 215) : Color.FromRgb(200, 200, 190)),
                                   Pn(ink, 1.0), p, 7, 7);
                    // Illuminated fraction shown as a rounded percentage, e.g. 0.734 prints as "73
                    // %".
                    dc.DrawText(Text($"Månen ({(b.Illuminated * 100).ToString("0", Sv)} %)", 9, ink, true, px), new Point(p.X + 9, p.Y - 7));
                }
                else
                {
                    // Planet size from magnitude: −4 gives 0.4·9 = 3.6, magnitude 0 gives 2.0
                    // raised to 2.5; drawn as a paper disc with a cyan ring and a smaller cyan
                    // core.
                    double r = Math.Max(2.5, 0.4 * (5 - b.Magnitude));
                    dc.DrawEllipse(SolidBrushFor(paper), Pn(cyan, 1.6), p, r + 1.5, r + 1.5);
                    dc.DrawEllipse(SolidBrushFor(cyan), null, p, r * 0.6, r * 0.6);
                    dc.DrawText(Text(b.Info.Name, 9, cyan, true, px), new Point(p.X + r + 4, p.Y - 7));
                }
            }
        // Removes the circular clip pushed before the sky layers.
        dc.Pop();

        // --- Väderstrecken runt kanten ----------------------------------------------
        foreach ((string lbl, double bearing) in new[] { ("N", 0.0), ("NO", 45), ("O", 90), ("SO", 135),
                                                         ("S", 180), ("SV", 225), ("V", 270), ("NV", 315) })
        {
            double a = bearing * Math.PI / 180;
            // Labels sit 14 units outside the rim using the same formula as Plot: bearing 0 at the
            // top, 90 on the left, so O appears left as on a map held overhead.
            var p = new Point(c.X - (radius + 14) * Math.Sin(a), c.Y - (radius + 14) * Math.Cos(a));
            // Single-letter directions are larger and bold.
            FormattedText t = Text(lbl, lbl.Length == 1 ? 16 : 11, ink, lbl.Length == 1, px);
            dc.DrawText(t, new Point(p.X - t.Width / 2, p.Y - t.Height / 2));
        }

        // --- Förklaring under cirkeln ------------------------------------------------
        double y = c.Y + radius + 38;
        FormattedText hint = Text("Så använder du kartan: håll den över huvudet med väderstrecket du " +
                                  "tittar mot nedåt. Mitten är rakt upp (zenit), kanten är horisonten. " +
                                  "Kartan gäller den angivna tiden – en timme senare har himlen vridit sig " +
                                  "15° moturs runt Polstjärnan.",
                                  10, frame, false, px);
        // Setting MaxTextWidth makes the hint wrap inside the margins, so its Height covers all
        // lines before y advances.
        hint.MaxTextWidth = page.Width - 2 * margin;
        dc.DrawText(hint, new Point(margin, y)); y += hint.Height + 12;

        double leg = margin;
        dc.DrawText(Text("Ljusstyrka:", 10, ink, true, px), new Point(leg, y)); leg += 70;
        // Legend dots use the same size formula as the stars, from −1 to the integer part of
        // MagLimit: MagLimit 5.5 gives seven dots, 28 units apart.
        for (int mag = -1; mag <= (int)o.MagLimit; mag++)
        {
            double r = Math.Max(0.45, 0.35 * (o.MagLimit + 1.2 - mag));
            dc.DrawEllipse(SolidBrushFor(ink), null, new Point(leg + 6, y + 7), r, r);
            dc.DrawText(Text(mag.ToString(Sv), 8.5, frame, false, px), new Point(leg + 1, y + 14));
            leg += 28;
        }
        leg += 14;
        if (o.Messier)
        {
            dc.DrawRectangle(null, Pn(cyan, 0.8), new Rect(leg, y + 3, 7, 7));
            dc.DrawText(Text("nebulosa", 9, frame, false, px), new Point(leg + 10, y + 1));
            dc.DrawEllipse(null, Pn(cyan, 0.8), new Point(leg + 74, y + 7), 5, 2.5);
            dc.DrawText(Text("galax", 9, frame, false, px), new Point(leg + 82, y + 1));
            dc.DrawEllipse(null, Pn(cyan, 0.8, dash: true), new Point(leg + 124, y + 7), 4, 4);
            dc.DrawText(Text("stjärnhop", 9, frame, false, px), new Point(leg + 131, y + 1));
        }
        y += 34;

        // The line appears only when planets were requested and at least one was drawn.
        if (o.Planets && above.Count > 0)
        {
            dc.DrawText(Text($"Ovanför horisonten: {string.Join(", ", above)}", 10, ink, false, px), new Point(margin, y));
            y += 18;
        }

        FormattedText foot = Text("Gjord med Astronomy " + AppInfo.DisplayVersion +
                                  " · stjärnor ur HYG-databasen, stjärnbilder från Stellarium · " +
                                  "github.com/example-dev/Astronomy", 8.5, frame, false, px);
        // The footer is anchored to the page bottom, independent of the y cursor.
        dc.DrawText(foot, new Point(margin, page.Height - margin * 0.6 - foot.Height));
    }

    // ---------------------------------------------------------------------------
    // Hjälpmetoder
    // ---------------------------------------------------------------------------

    private static Color Fade(Color c, double a) =>
        Color.FromArgb((byte)Math.Clamp(a * 255, 0, 255), c.R, c.G, c.B);

    /// <summary>
    /// Frozen brushes are immutable and can be shared by every draw call.
    /// </summary>
    private static SolidColorBrush SolidBrushFor(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Dash pattern is 4 on, 3 off, measured in multiples of the pen width.
    /// </summary>
    private static Pen Pn(Color c, double w, bool dash = false)
    {
        var p = new Pen(SolidBrushFor(c), w);
        if (dash) p.DashStyle = new DashStyle(new double[] { 4, 3 }, 0);
        p.Freeze();
        return p;
    }

    /// <summary>
    /// Bold maps to SemiBold, not Bold.
    /// </summary>
    private static FormattedText Text(string s, double size, Color c, bool bold, double pixelsPerDip) =>
        new(s, Sv, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                         bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, SolidBrushFor(c), pixelsPerDip);

    /// <summary>
    /// Rejects directions with Z below −0.001, so points just under the horizon from rounding still
    /// plot. Zenith distance comes from acos of the clamped Z (clamping avoids NaN); dividing by
    /// tan(π/4) = 1 puts the horizon on the rim. Example: Z = 0.5 gives zenith 60° and rr ≈
    /// 0.577·radius.
    /// </summary>
    private static bool Plot(Vec3 h, out Point p, Point c, double radius)
    {
        if (h.Z < -0.001) { p = default; return false; }
        double zenith = Math.Acos(Math.Clamp(h.Z, -1, 1));
        double rr = radius * Math.Tan(zenith / 2) / Math.Tan(Math.PI / 4);
        double bearing = Math.Atan2(h.Y, h.X);
        p = new Point(c.X - rr * Math.Sin(bearing), c.Y - rr * Math.Cos(bearing));
        return true;
    }
}
