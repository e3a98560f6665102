/*
 * Draws one stellar life stage into its own bounds. A caller passes the stage, a progress fraction
 * and an animation time through Set, which stores them and asks for a redraw. OnRender paints a
 * dark sky with fixed background stars and looks up the temperature and radius for the stage at
 * that fraction. It then branches on the stage kind to draw a cloud, protostar, nebula, explosion,
 * neutron star, black hole or plain star. Star sizes come from a logarithmic radius-to-pixel
 * mapping, and most stages also get a dashed one-solar-radius circle for comparison.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Astronomy.Astro;

namespace Astronomy.Controls;

/// <summary>
/// Stjärnstadiet som bild, med storleken i logaritmisk skala – det enda rimliga sättet
/// att visa både mycket små och mycket stora stjärnor i samma vy.
/// </summary>
public sealed class StarVisual : FrameworkElement
{
    private Stage? _stage;
    private double _frac;
    private double _time;

    /// <summary>
    /// Clipping keeps glows and rays that reach past the element's edges, such as the supernova
    /// halo, from painting over neighbouring controls.
    /// </summary>
    public StarVisual() { ClipToBounds = true; }

    /// <summary>
    /// Nothing but the background is drawn until this is first called. The cloud, nebula and
    /// supernova formulas treat frac as progress from 0 to 1, and animTime only drives the neutron
    /// star's rotation.
    /// </summary>
    public void Set(Stage stage, double frac, double animTime)
    {
        _stage = stage; _frac = frac; _time = animTime;
        InvalidateVisual();
    }

    /// <summary>Logaritmisk skalning: 1 solradie ≈ 46 px, 28 px per tiopotens, begränsat till 2,5–125 px.</summary>
    private static double Px(double rSun) => Math.Clamp(46 + 28 * Math.Log10(Math.Max(rSun, 1e-9)), 2.5, 125);

    /// <summary>
    /// Returns the same colour with opacity a. The 0–1 fraction is clamped after scaling, so 0.5
    /// gives alpha 127 and any value above 1 gives 255.
    /// </summary>
    private static Color A(Color c, double a) => Color.FromArgb((byte)Math.Clamp(a * 255, 0, 255), c.R, c.G, c.B);
    /// <summary>
    /// Freezing makes the brush immutable so WPF can render it more cheaply. A new brush is still
    /// created on each call, on every redraw.
    /// </summary>
    private static SolidColorBrush Solid(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    /// <summary>
    /// Radial glow that fades from opacity a at the centre to fully transparent at the rim.
    /// </summary>
    private static RadialGradientBrush Glow(Color c, double a)
    { var b = new RadialGradientBrush(A(c, a), A(c, 0)); b.Freeze(); return b; }

    protected override void OnRender(DrawingContext dc)
    {
        // The background fill comes first so that even an empty or too-narrow control shows the
        // dark sky.
        var r = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(Solid(Color.FromRgb(4, 6, 14)), null, r);
        // Below 50 px wide there is no room for the scene, so only the background is shown.
        if (_stage == null || r.Width < 50) return;

        // fast bakgrund
        var rnd = new Random(3);
        // The fixed seed 3 puts the 60 background stars in the same places on every redraw, so
        // they don't jump between frames.
        for (int i = 0; i < 60; i++)
            dc.DrawEllipse(Solid(A(Colors.White, 0.2 + rnd.NextDouble() * 0.5)), null,
                           new Point(rnd.NextDouble() * r.Width, rnd.NextDouble() * r.Height), 0.7, 0.7);

        // Raised 6 px above the true centre, leaving room at the bottom for the scale note.
        Point center = new(r.Width / 2, r.Height / 2 - 6);
        var s = _stage;
        // Only the temperature part of the result is used, to pick the star colour; the radius
        // comes from a separate call.
        var (temp, _) = StellarEvolution.PointAt(s, _frac);
        double rSun = StellarEvolution.RadiusAt(s, _frac);
        Color st = StarPhysics.ColorFromTemperature(temp);

        // Skal: 1 solradie vid denna referensstorlek, så proportionerna visas.
        double sunPx = Px(1.0);
        // Dashed pen for the reference circle drawn after the switch.
        var refPen = new Pen(Solid(A(Color.FromRgb(255, 225, 120), 0.6)), 1)
        { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) };
        refPen.Freeze();

        switch (s.Kind)
        {
            case StageKind.Cloud:
            {
                // shrink falls from 1 at frac 0 to 0.4 at frac 1. Blob spread therefore drops from
                // 110 px to 44 px, and blob size drops to 76% of its 30–80 px range.
                double shrink = 1.0 - 0.6 * _frac;            // molnet kollapsar
                // Seed 11 keeps the blob layout fixed, so only shrink moves the blobs between
                // frames.
                var rr = new Random(11);
                for (int i = 0; i < 26; i++)
                {
                    double a = rr.NextDouble() * Math.PI * 2, rad = rr.NextDouble() * 110 * shrink;
                    // Scaling the vertical offset by 0.7 flattens the cloud into an ellipse.
                    var pt = new Point(center.X + Math.Cos(a) * rad, center.Y + Math.Sin(a) * rad * .7);
                    Color cc = (i % 3 == 0) ? Color.FromRgb(180, 90, 160)
                             : (i % 3 == 1) ? Color.FromRgb(90, 110, 200)
                             : Color.FromRgb(140, 120, 190);
                    double sz = (30 + rr.NextDouble() * 50) * (0.6 + 0.4 * shrink);
                    dc.DrawEllipse(Glow(cc, 0.28), null, pt, sz, sz * .8);
                }
                // kondenserande kärna som börjar lysa mot slutet
                if (_frac > 0.6) dc.DrawEllipse(Glow(Color.FromRgb(255, 180, 120), (_frac - 0.6) * 1.8),
                                               null, center, 26, 26);
                break;
            }
            case StageKind.Protostar:
            {
                // Radius in pixels from the log mapping; the glow and the disk are multiples of
                // it.
                double px = Px(rSun);
                // glödande stjärna med omgivande skiva
                var disk = new Pen(Solid(A(Color.FromRgb(200, 130, 80), 0.55)), 6); disk.Freeze();
                dc.DrawEllipse(Glow(st, 0.5), null, center, px * 2.4, px * 2.4);
                // A wide, flat ellipse (2.6 by 0.5 star radii) drawn before the body, so the star
                // covers the middle of the disk.
                dc.DrawEllipse(null, disk, center, px * 2.6, px * 0.5);   // ackretionsskiva
                DrawStar(dc, center, px, st);
                break;
            }
            case StageKind.PlanetaryNebula:
            {
                // The shell radius grows linearly from 30 px to 120 px over the stage.
                double rad = 30 + 90 * _frac;
                var g = new RadialGradientBrush();
                // The stops keep the inner 55% transparent so the nebula reads as a ring: cyan
                // near 80%, pink at 92%, fading out at the edge.
                g.GradientStops.Add(new GradientStop(A(Color.FromRgb(80, 200, 220), 0.0), 0.55));
                g.GradientStops.Add(new GradientStop(A(Color.FromRgb(80, 200, 220), 0.45), 0.8));
                g.GradientStops.Add(new GradientStop(A(Color.FromRgb(240, 90, 120), 0.5), 0.92));
                g.GradientStops.Add(new GradientStop(A(Color.FromRgb(240, 90, 120), 0), 1.0));
                g.Freeze();
                dc.DrawEllipse(g, null, center, rad, rad * .85);
                // The core is a fixed 4 px, independent of the computed radius.
                DrawStar(dc, center, 4, Color.FromRgb(220, 230, 255));   // den utslocknande kärnan
                break;
            }
            case StageKind.Supernova:
            {
                // The square root makes the blast grow fast early: frac 0.25 already gives 90 px
                // of the final 150 px.
                double rad = 30 + 120 * Math.Sqrt(_frac);
                dc.DrawEllipse(Glow(Colors.White, 0.95), null, center, rad, rad);
                dc.DrawEllipse(Glow(Color.FromRgb(255, 170, 90), 0.6), null, center, rad * 1.5, rad * 1.5);
                var ray = new Pen(Solid(A(Colors.White, 0.7)), 2); ray.Freeze();
                for (int i = 0; i < 4; i++)
                {
                    // Four lines at 45° steps, each passing through the centre, give eight rays.
                    double a = i * Math.PI / 4;
                    dc.DrawLine(ray, new Point(center.X - Math.Cos(a) * rad * 1.6, center.Y - Math.Sin(a) * rad * 1.6),
                                     new Point(center.X + Math.Cos(a) * rad * 1.6, center.Y + Math.Sin(a) * rad * 1.6));
                }
                break;
            }
            case StageKind.NeutronStar:
            {
                // roterande strålkägla + liten sfär
                double rot = _time * 4;
                for (int i = 0; i < 2; i++)
                {
                    // Two beams half a turn apart, whose angle advances 4 radians per unit of
                    // animTime.
                    double a = rot + i * Math.PI;
                    var cone = new StreamGeometry();
                    using (var ctx = cone.Open())
                    {
                        // Each cone is a thin triangle 0.24 rad wide and 140 px long, squashed to
                        // 60% vertically.
                        ctx.BeginFigure(center, true, true);
                        ctx.LineTo(new Point(center.X + Math.Cos(a - .12) * 140, center.Y + Math.Sin(a - .12) * 140 * .6), false, false);
                        ctx.LineTo(new Point(center.X + Math.Cos(a + .12) * 140, center.Y + Math.Sin(a + .12) * 140 * .6), false, false);
                    }
                    cone.Freeze();
                    dc.DrawGeometry(Solid(A(Color.FromRgb(140, 200, 255), 0.35)), null, cone);
                }
                dc.DrawEllipse(Glow(Color.FromRgb(180, 210, 255), 0.9), null, center, 14, 14);
                dc.DrawEllipse(Solid(Colors.White), null, center, 3, 3);
                break;
            }
            case StageKind.BlackHole:
            {
                // With angle 0 the gradient runs horizontally, from the ring's left side to its
                // right.
                var ring = new Pen(new LinearGradientBrush(Color.FromRgb(255, 200, 120), Color.FromRgb(200, 80, 30), 0), 9);
                ring.Freeze();
                dc.DrawEllipse(Glow(Color.FromRgb(255, 150, 70), 0.35), null, center, 110, 60);   // ackretionsskiva
                dc.DrawEllipse(null, ring, center, 80, 20);
                // A black disk with a bright 2 px rim is drawn last so it sits over the ring.
                dc.DrawEllipse(Solid(Colors.Black), new Pen(Solid(A(Color.FromRgb(255, 220, 160), 0.9)), 2), center, 26, 26);
                break;
            }
            default:
            {
                // Every other stage kind uses the same log-scaled body as the protostar, with a
                // smaller glow.
                double px = Px(rSun);
                dc.DrawEllipse(Glow(st, 0.45), null, center, px * 1.9, px * 1.9);
                DrawStar(dc, center, px, st);
                break;
            }
        }

        // referensskal – solstorlek för jämförelse
        if (s.Kind is not (StageKind.Cloud or StageKind.Supernova or StageKind.BlackHole))
        {
            // The circle uses Px(1.0), which is 46 px, so a star of one solar radius exactly fills
            // it. It is skipped for the stages whose size doesn't come from the radius mapping.
            dc.DrawEllipse(null, refPen, center, sunPx, sunPx);
            var lbl = new FormattedText("solens storlek", System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10.5, Solid(A(Color.FromRgb(255, 225, 120), 0.8)),
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // The label sits up and to the right of the circle, near its 45° point (0.72 is close
            // to cos 45°).
            dc.DrawText(lbl, new Point(center.X + sunPx * .72 + 4, center.Y - sunPx * .72 - 12));
        }

        // logaritmisk-skalans förklaring
        var note = new FormattedText("Storleken visas i logaritmisk skala",
            System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 10.5, Solid(A(Color.FromRgb(200, 210, 235), 0.55)),
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Anchored 6 px above the bottom edge using the text's measured height.
        dc.DrawText(note, new Point(10, r.Height - note.Height - 6));
    }

    private static void DrawStar(DrawingContext dc, Point c, double px, Color col)
    {
        // Moving the origin up and left puts the highlight off-centre, giving a lit-sphere look.
        var body = new RadialGradientBrush { GradientOrigin = new Point(0.4, .38) };
        // The centre colour is brightened by 40 per channel, capped at 255 so the byte cast
        // doesn't wrap.
        body.GradientStops.Add(new GradientStop(Color.FromRgb((byte)Math.Min(255, col.R + 40),
            (byte)Math.Min(255, col.G + 40), (byte)Math.Min(255, col.B + 40)), 0));
        body.GradientStops.Add(new GradientStop(col, 0.7));
        // The rim is darkened to 75% red and 70% green and blue.
        body.GradientStops.Add(new GradientStop(Color.FromRgb((byte)(col.R * .75), (byte)(col.G * .7),
            (byte)(col.B * .7)), 1.0));
        body.Freeze();
        dc.DrawEllipse(body, null, c, px, px);
    }
}
