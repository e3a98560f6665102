/*
 * Draws a planet, moon or small body on a WPF DrawingContext, from a tiny dot up to a shaded,
 * flattened disc with rings and moons. Draw layers its output in a fixed order: the back half of
 * any rings, then either SphereTextures imagery or a cached procedural drawing clipped to the
 * disc, limb darkening, the night side cut out by LitGeometry, a coloured halo, and finally the
 * front half of the rings. DrawRings and DrawMoons both split their output by comparing projected
 * depth against the planet centre's depth, so each is called once for the far side and once for
 * the near side. Two static caches hold state between frames: Art keeps each body's procedural
 * drawing by id, and _saturnFromMap keeps the Saturn ring bands built from the ring map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Astronomy.Astro;

namespace Astronomy.Controls;

/// <summary>True-scale planet spheres: limb darkening, terminator at the real Sun direction, rings with shadows, and procedural surface detail for bodies without imagery.</summary>
public static class PlanetRenderer
{
    /// <summary>
    /// Procedural surface drawings keyed by body id. GetArt fills it lazily on first use, and
    /// nothing in this class removes entries.
    /// </summary>
    private static readonly Dictionary<string, Drawing> Art = new();

    /// <summary>Saturn ring structure built from the ring map, as normalized radial bands.</summary>
    private static (double, double, Color, double)[]? _saturnFromMap;
    /// <summary>
    /// Returns the unit direction of a body's rotation pole from the two angles given to
    /// Vec3.FromSpherical. Any id not listed here, "earth" included, falls back to the +Z axis.
    /// </summary>
    public static Vec3 PoleEquatorial(string id) => id switch
    {
        "mercury" => Vec3.FromSpherical(281.01, 61.45),
        "venus" => Vec3.FromSpherical(272.76, 67.16),
        "mars" => Vec3.FromSpherical(317.68, 52.89),
        "jupiter" => Vec3.FromSpherical(268.06, 64.50),
        "saturn" => Vec3.FromSpherical(40.59, 83.54),
        "uranus" => Vec3.FromSpherical(257.31, -15.18),
        "neptune" => Vec3.FromSpherical(299.36, 43.46),
        "moon" => Vec3.FromSpherical(270.00, 66.54),
        _ => new Vec3(0, 0, 1)
    };

    /// <summary>Polar flattening of the giant planets.</summary>
    private static double Flattening(string id) => id switch
    {
        "jupiter" => 0.0649,
        "saturn" => 0.098,
        "uranus" => 0.0229,
        "neptune" => 0.0171,
        _ => 0
    };

    /// <summary>
    /// Fixed ring table. y0 and y1 are inner and outer radii in planet radii (DrawRings multiplies
    /// them by radius), followed by a colour and an opacity from 0 to 1. It is used only when no
    /// "saturn_ring" map is available.
    /// </summary>
    private static readonly (double y0, double y1, Color c, double a)[] SaturnRings =
    {
        (1.24, 1.53, Color.FromRgb(170, 155, 130), 0.28), // C ring
        (1.53, 1.95, Color.FromRgb(232, 214, 172), 0.85), // B ring
        (1.95, 2.03, Color.FromRgb(120, 110, 95), 0.10),  // Cassini division
        (2.03, 2.27, Color.FromRgb(215, 200, 165), 0.62), // A ring
    };

    /// <summary>Saturn ring structure from the ring map when it is available, otherwise the fixed bands; as normalized radial bands.</summary>
    private static (double, double, Color, double)[] SaturnRingBands()
    {
        // Only the map-derived bands are cached. When the map is missing, the fixed table is
        // returned on every call, so a map that becomes available later is still picked up.
        if (_saturnFromMap is not null) return _saturnFromMap;
        if (!SphereTextures.Has("saturn_ring")) return SaturnRings;
        var list = new List<(double, double, Color, double)>();
        // The normalized ring radius 0..1 is cut into 48 slices, and RingAlpha is sampled at each
        // slice midpoint. For example, slice 0 spans r 0 to 1/48 and is sampled at 1/96.
        const int steps = 48;
        for (int i = 0; i < steps; i++)
        {
            double r0 = i / (double)steps, r1 = (i + 1) / (double)steps;
            double a = SphereTextures.RingAlpha((r0 + r1) / 2);
            // Nearly transparent slices are dropped, which leaves gaps in the ring such as
            // divisions.
            if (a < 0.03) continue;
            // Denser slices are drawn brighter. At a=1 the colour is (232,214,172), and at a=0.03
            // it is about (200,181,140).
            var col = Color.FromRgb((byte)(200 + 32 * a), (byte)(180 + 34 * a), (byte)(140 + 32 * a));
            // Maps r in 0..1 onto 1.24..2.27 planet radii, the same span as the fixed C to A ring
            // table. Opacity is 0.95·a, capped at 0.92.
            list.Add((1.24 + 1.03 * r0, 1.24 + 1.03 * r1, col, Math.Min(0.92, a * 0.95)));
        }
        // Stores the result in the cache and returns it in one step.
        return _saturnFromMap = list.ToArray();
    }
    /// <summary>
    /// Two narrow rings, in the same units and layout as SaturnRings.
    /// </summary>
    private static readonly (double y0, double y1, Color c, double a)[] UranusRings =
    {
        (1.64, 1.66, Color.FromRgb(200, 205, 210), 0.25),
        (1.95, 2.00, Color.FromRgb(210, 215, 220), 0.35),
    };

    /// <summary>
    /// Maps a world point to screen. Callers skip the point when the delegate returns false. depth
    /// is only ever compared with the depth of the planet centre to decide whether something lies
    /// in front or behind.
    /// </summary>
    public delegate bool Projector(Vec3 world, out Point p, out double depth);

    /// <summary>
    /// p and pr are the screen centre and pixel radius, while center and radius are the same body
    /// in world units. pole, toSun and toCam are directions. camRight and camUp are passed only to
    /// the imagery path.
    /// </summary>
    public static void Draw(DrawingContext dc, BodyInfo b, Point p, double pr, Vec3 center, double radius,
        Vec3 pole, Vec3 toSun, Vec3 toCam, Projector project, Vec3 camRight, Vec3 camUp)
    {
        // Below 2.5 px the body is just a dot in its own colour, drawn at least 0.8 px in radius.
        if (pr < 2.5)
        {
            dc.DrawEllipse(Frozen(b.Color), null, p, Math.Max(0.8, pr), Math.Max(0.8, pr));
            return;
        }

        // Pole on screen
        double poleTipAngle = -90;
        // The pole's screen angle comes from projecting the point one radius along the pole. If
        // that fails, or the tip lands on the centre, it stays at -90°, which points up because
        // screen y grows downward.
        if (project(center + pole * radius, out var pTip, out _))
        {
            var d = pTip - p;
            if (d.Length > 1e-3) poleTipAngle = Math.Atan2(pTip.Y - p.Y, pTip.X - p.X) * 180 / Math.PI;
        }
        // If pole and toCam are unit vectors, inclView is the sine of the angle between them. It
        // is 1 when the pole lies across the line of sight and 0 when it points at the camera.
        var perp = pole.Cross(toCam);
        double inclView = Math.Clamp(perp.Length, 0, 1);
        // The disc's minor-axis factor. Saturn seen with its pole across the view gets 1 − 0.098 =
        // 0.902, and seen pole-on it gets 1.
        double ov = 1 - Flattening(b.Id) * inclView;
        // Adding 90° turns the ellipse's local y axis (its minor axis) onto the projected pole
        // direction.
        double poleAng = poleTipAngle + 90;

        // Only Saturn and Uranus have rings. The back half is drawn first so the disc painted next
        // covers it.
        var texRings = b.Id is "saturn" or "uranus";
        if (texRings) DrawRings(dc, b.Id, center, radius, pole, toSun, project, back: true, p);

        // Real imagery when available.
        if (pr >= 4 && SphereTextures.DrawPlanet(dc, b.Id, p, pr, camRight, camUp, toCam, pole, toSun, ringShadow: b.Id == "saturn"))
        {
            // The imagery path ends here. It adds only the Earth glow and the front rings, and
            // skips the procedural art, limb, night side and halo that follow.
            if (b.Id == "earth" && pr > 6) EarthGlow(dc, p, pr);
            if (texRings) DrawRings(dc, b.Id, center, radius, pole, toSun, project, back: false, p);
            return;
        }

        // The disc outline is built at the origin, then rotated and translated. tg is reused later
        // for the halo, so both share the same orientation.
        var disc = new EllipseGeometry(new Point(0, 0), pr, pr * ov);
        var tg = new TransformGroup();
        tg.Children.Add(new RotateTransform(poleAng));
        tg.Children.Add(new TranslateTransform(p.X, p.Y));
        disc.Transform = tg; disc.Freeze();

        // This clip stays active until the Pop after the terminator stroke, so the art, limb and
        // night side are all confined to the disc.
        dc.PushClip(disc);
        var apparent = Matrix.Identity;
        // The art lives in unit coordinates, so it is scaled to pixels. Its vertical axis is
        // squeezed further by inclView, with a floor of 0.35, so the bands foreshorten as the pole
        // tilts toward the camera. For example, pr=50 with inclView 0.5 gives a y scale of 25.
        apparent.Scale(pr, pr * ov * Math.Max(0.35, inclView));
        apparent.Rotate(poleAng);
        apparent.Translate(p.X, p.Y);
        dc.PushTransform(new MatrixTransform(apparent));
        dc.DrawDrawing(GetArt(b));
        // This pops only the art transform; the disc clip remains.
        dc.Pop();

        // Limb darkening: clear in the middle, darker toward the edge (weaker on the airless Moon and Mercury).
        var limb = new RadialGradientBrush();
        // The gradient is fully transparent out to 55% of the radius, then darkens to alpha 110 at
        // the limb, or 40 for the Moon and Mercury.
        limb.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.55));
        limb.GradientStops.Add(new GradientStop(Color.FromArgb(b.Id is "moon" or "mercury" ? (byte)40 : (byte)110, 0, 0, 0), 1));
        limb.Freeze();
        dc.DrawGeometry(limb, null, disc);

        // Night side: the disc minus the lit half, with the terminator set by the Sun-camera angle
        // and oriented toward the Sun's direction on screen.
        double elongation = Math.Acos(Math.Clamp(toSun.Dot(toCam), -1, 1)) * 180 / Math.PI;
        // The Sun's screen direction comes from projecting a point three radii sunward. The
        // default of 0° means the light comes from the right.
        double sunAngle = 0;
        if (project(center + toSun * radius * 3, out var pSun, out _))
        {
            var d = pSun - p;
            if (d.Length > 1e-3) sunAngle = Math.Atan2(pSun.Y - p.Y, pSun.X - p.X) * 180 / Math.PI;
        }
        // The lit shape is a circle of radius pr, while the disc may be flattened. Excluding it
        // from the disc keeps the night side within the outline either way.
        var litArc = LitGeometry(pr, elongation, sunAngle, p);
        var shadowed = Geometry.Combine(disc, litArc, GeometryCombineMode.Exclude, null);
        shadowed.Freeze();
        dc.DrawGeometry(Frozen(Color.FromArgb(238, 2, 2, 6)), null, shadowed);   // the night side is not fully black either
        // Soft terminator: a translucent stroke along the edge of the night side.
        if (elongation is > 3 and < 177)
        {
            // The stroke is 8% of the pixel radius wide, never under 1 px. It is skipped for
            // elongations within 3° of 0 or 180, when the terminator nearly coincides with the
            // limb or the night side is the whole disc.
            var term = new Pen(Frozen(Color.FromArgb(70, 0, 0, 0)), Math.Max(1.0, pr * 0.08));
            term.Freeze();
            dc.DrawGeometry(null, term, shadowed);
        }
        // Releases the disc clip pushed before the art.
        dc.Pop();

        // Only these bodies get a coloured rim. Any other id yields transparent, which skips the
        // halo.
        var glowColor = b.Id switch
        {
            "venus" => Color.FromRgb(255, 240, 200),
            "mars" => Color.FromRgb(255, 170, 130),
            "uranus" => Color.FromRgb(170, 235, 245),
            "neptune" => Color.FromRgb(110, 150, 255),
            "jupiter" or "saturn" => Color.FromRgb(255, 235, 200),
            _ => Colors.Transparent
        };
        if (glowColor.A > 0 && pr > 6)
        {
            // The halo ellipse is 1.08 pr. With the default relative radius, gradient offset 0.9
            // lands at 0.972 pr and the peak at 0.93 lands at about 1.004 pr, so a thin band
            // straddles the limb.
            var g = new RadialGradientBrush { RadiusX = 0.5, RadiusY = 0.5 };
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0, glowColor.R, glowColor.G, glowColor.B), 0.9));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(70, glowColor.R, glowColor.G, glowColor.B), 0.93));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0, glowColor.R, glowColor.G, glowColor.B), 1.0));
            g.Freeze();
            // Flattened by the same ov factor and transformed by the same tg as the disc, so the
            // halo hugs the oblate outline.
            var halo = new EllipseGeometry(new Point(0, 0), pr * 1.08, pr * ov * 1.08);
            halo.Transform = tg; halo.Freeze();
            dc.DrawGeometry(g, null, halo);
        }

        // Near half of the rings, drawn over the finished disc.
        if (texRings) DrawRings(dc, b.Id, center, radius, pole, toSun, project, back: false, p);
    }

    /// <summary>A faint atmospheric halo around the limb.</summary>
    public static void EarthGlow(DrawingContext dc, Point p, double pr)
    {
        // Same banding as the planet halo, but unflattened and bluer. Its peak at 0.925 falls at
        // about 0.999 pr.
        var g = new RadialGradientBrush { RadiusX = 0.5, RadiusY = 0.5 };
        g.GradientStops.Add(new GradientStop(Color.FromArgb(0, 120, 180, 255), 0.90));
        g.GradientStops.Add(new GradientStop(Color.FromArgb(110, 120, 180, 255), 0.925));
        g.GradientStops.Add(new GradientStop(Color.FromArgb(0, 120, 180, 255), 1.0));
        g.Freeze();
        dc.DrawEllipse(g, null, p, pr * 1.08, pr * 1.08);
    }

    /// <summary>The planet's moons: circular orbits in the equatorial plane (Galilean moons from an ephemeris), shaded toward the Sun. Draws either the moons behind the planet or those in front of it, by depth along the line of sight.</summary>
    public static void DrawMoons(DrawingContext dc, BodyInfo planet, Vec3 center, double worldPerKm,
        Vec3 pole, Vec3 sunPos, Projector project, Vec3 camPos, Vec3 camRight, Vec3 camUp, double focal,
        Point pc, double ppr, bool behind, double opacity, bool labels, Size view, double pixelsPerDip,
        double jdTt, Vec3 earthPos)
    {
        // Galilean positions are computed before the early return below, even when the body has no
        // moons to draw.
        var moons = Moons.Of(planet.Id);
        // Galilean moons: ephemeris positions in place of the circular orbit.
        Vec3[]? gal = planet.Id == "jupiter" ? Moons.Galilean(jdTt, earthPos - center, pole) : null;
        if (moons.Count == 0 || opacity <= 0) return;
        // Orbit plane perpendicular to the pole.
        var ax = pole.Cross(Math.Abs(pole.Z) < 0.9 ? new Vec3(0, 0, 1) : new Vec3(1, 0, 0)).Normalized();
        var ay = pole.Cross(ax);
        // Days since J2000.0 at the shown date.
        double nowDays = jdTt - 2451545.0;
        // The planet centre's depth is the reference for the behind/front split; if the centre
        // cannot be projected, no moons are drawn.
        if (!project(center, out var pcPlanet, out var planetDepth)) return;
        foreach (var m in moons)
        {
            // A fixed starting angle in [0, 2π) taken from the low 16 bits of the name's hash
            // code.
            double phase0 = ((m.Name.GetHashCode(StringComparison.Ordinal) & 0xFFFF) / 65536.0) * Math.PI * 2;
            // The angle advances with jdTt, so non-Galilean moons follow the simulated date.
            double ang = 2 * Math.PI * nowDays / m.PeriodDays + phase0;
            var world = center + (ax * Math.Cos(ang) + ay * Math.Sin(ang)) * (m.DistanceKm * worldPerKm);
            // gi stays -1 for every planet except Jupiter, and for Jupiter moons whose names are
            // not in GalileanNames; those keep the circular position.
            int gi = gal is null ? -1 : Array.IndexOf(Moons.GalileanNames, m.Name);
            // The ephemeris vector is an offset in km from the planet centre, so it is scaled by
            // worldPerKm just like the circular orbit.
            if (gi >= 0) world = center + gal![gi] * worldPerKm;
            if (!project(world, out var mp, out var depth)) continue;
            // On the behind pass only moons deeper than the planet centre are kept; on the front
            // pass only those at equal or lesser depth.
            if (depth > planetDepth != behind) continue;
            // Moons more than 40 px outside the view are culled.
            if (mp.X < -40 || mp.Y < -40 || mp.X > view.Width + 40 || mp.Y > view.Height + 40) continue;
            // A far moon whose centre falls inside the planet's pixel disc would be hidden, so it
            // is not drawn at all.
            if (behind && (mp - pc).Length < ppr) continue;
            // Pinhole size: focal × physical radius / distance, at least 1.8 px. The 1e-30 floor
            // avoids division by zero when the camera sits on the moon.
            double rPx = Math.Max(1.8, (focal * m.RadiusKm * worldPerKm) / Math.Max(1e-30, (world - camPos).Length));
            // Phase shading: the gradient's bright origin is shifted toward the Sun's direction on screen.
            var toS = (sunPos - world).Normalized();
            // The Sun direction is expressed in screen axes. y is negated because screen y grows
            // downward.
            double lx = toS.Dot(camRight), ly = -toS.Dot(camUp);
            double lm = Math.Sqrt(lx * lx + ly * ly);
            var shade = new RadialGradientBrush
            {
                GradientOrigin = lm > 1e-6 ? new Point(0.5 + 0.35 * lx / lm, 0.5 + 0.35 * ly / lm) : new Point(0.5, 0.5),
                RadiusX = 0.8, RadiusY = 0.8
            };
            // Every stop uses this alpha, so opacity fades the whole moon and its label.
            byte al = (byte)Math.Clamp(opacity * 255, 0, 255);
            // Linear RGB blend from a toward b by t, with the shared alpha. Mix(c, c, 0) is simply
            // c at that alpha.
            Color Mix(Color a, Color b, double t) => Color.FromArgb(al, (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
            shade.GradientStops.Add(new GradientStop(Mix(m.Color, Colors.White, 0.2), 0.0));   // lit side
            shade.GradientStops.Add(new GradientStop(Mix(m.Color, m.Color, 0.0), 0.5));
            shade.GradientStops.Add(new GradientStop(Mix(m.Color, Colors.Black, 0.85), 1.0));   // dark side
            shade.Freeze();
            dc.DrawEllipse(shade, null, mp, rPx, rPx);
            if (labels)
            {
                // No label when the moon sits within 4 px of the planet's edge. Since the label is
                // the last step, continue skips only the text.
                if ((mp - pc).Length <= ppr + 4) { continue; }
                var ft = new FormattedText(m.Name, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 12, Frozen(Color.FromArgb(al, 210, 220, 240)), pixelsPerDip);
                // The label is placed 4 px right of the moon's edge and centred vertically on it.
                dc.DrawText(ft, new Point(mp.X + rPx + 4, mp.Y - ft.Height / 2));
            }
        }
    }

    /// <summary>The lit half of the disc: a limb arc on the side facing the Sun closed by a terminator arc through the poles. sunAngle is the screen angle toward the Sun, phase the Sun-body-camera angle in degrees.</summary>
    static Geometry LitGeometry(double r, double phase, double sunAngle, Point p)
    {
        // The terminator ellipse's half-width: r at phase 0 (full), 0 at 90° (half), and r again
        // at 180°. Phase 60° gives 0.5 r.
        double ta = r * Math.Abs(Math.Cos(phase * Math.PI / 180)); // semi-axis of the terminator ellipse
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // Built in a local frame where the Sun lies along +X. Every size is scaled by 1.2 so
            // the shape overhangs the disc it is subtracted from.
            ctx.BeginFigure(new Point(0, -r * 1.2), true, true);
            // Going clockwise from top to bottom, with y downward, runs along the +X side, so this
            // is the sunward limb.
            ctx.ArcTo(new Point(0, r * 1.2), new Size(r * 1.2, r * 1.2), 0, false, SweepDirection.Clockwise, false, false); // the limb of the lit half
            // For phase below 90° the clockwise return arc bulges to −X, enlarging the lit area
            // into a gibbous shape. Otherwise it bulges toward +X, cutting it to a crescent. The
            // 0.01 floor keeps the arc size nonzero at phase 90.
            ctx.ArcTo(new Point(0, -r * 1.2), new Size(Math.Max(0.01, ta * 1.2), r * 1.2), 0, false, phase < 90d ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, false, false); // the terminator
        }
        var tg = new TransformGroup();
        // Rotation turns local +X onto the Sun's screen angle before the shape is moved to the
        // body's centre.
        tg.Children.Add(new RotateTransform(sunAngle));
        tg.Children.Add(new TranslateTransform(p.X, p.Y));
        geo.Transform = tg; geo.Freeze();
        return geo;
    }

    // ---------------- rings ----------------

    /// <summary>Draws the ring bands as quads in the ring plane, only the half behind (back) or in front of the planet center, then the shadow of the planet cast on the rings.</summary>
    static void DrawRings(DrawingContext dc, string id, Vec3 c, double radius, Vec3 pole, Vec3 toSun, Projector project, bool back, Point p)
    {
        // Orthonormal basis {a,b} in the ring plane
        var a = pole.Cross(Math.Abs(pole.Z) < 0.9 ? new Vec3(0, 0, 1) : new Vec3(1, 0, 0)).Normalized();
        // Same construction as the moon orbit plane in DrawMoons. a and b are orthonormal when
        // pole is a unit vector.
        var b = pole.Cross(a).Normalized();
        // Centre depth is the reference for splitting the rings into back and front halves.
        if (!project(c, out _, out var centerDepth)) return;

        // Ring bands (gaps are left out between them).
        var bands = id == "saturn" ? SaturnRingBands() : UranusRings;
        // Collects every band drawn on this pass, so the planet's shadow can be clipped to the
        // ring material of the same half.
        var shadowGeo = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var (y0, y1, col, alpha) in bands)
        {
            var sg = new StreamGeometry { FillRule = FillRule.Nonzero };
            using (var ctx = sg.Open())
                for (int k = 0; k < 360; k++)
                {
                    // Each band is cut into 360 one-degree quads, and each quad's side is decided
                    // by the depth of its midpoint at mid-band radius.
                    double t0 = 2 * Math.PI * k / 360, t1 = 2 * Math.PI * (k + 1) / 360;
                    Vec3 d0 = a * Math.Cos(t0) + b * Math.Sin(t0), d1 = a * Math.Cos(t1) + b * Math.Sin(t1);
                    // Keep only segments on the requested side of the planet center.
                    var mid = c + (d0 + d1).Normalized() * (radius * (y0 + y1) / 2);
                    if (!project(mid, out _, out var dm) || dm > centerDepth != back) continue;
                    // A quad is emitted only if all four corners project, from inner to outer
                    // radius at angle t0 and back at t1.
                    if (!project(c + d0 * radius * y0, out var p0, out _)
                     || !project(c + d0 * radius * y1, out var p1, out _)
                     || !project(c + d1 * radius * y1, out var p2, out _)
                     || !project(c + d1 * radius * y0, out var p3, out _)) continue;
                    // Filled, unstroked closed figures; the bands show only as fill.
                    ctx.BeginFigure(p0, true, true);
                    ctx.LineTo(p1, false, false); ctx.LineTo(p2, false, false); ctx.LineTo(p3, false, false);
                }
            sg.Freeze();
            shadowGeo.Children.Add(sg);
            // Band opacity 0..1 is converted to a byte alpha, so B ring's 0.85 becomes 216.
            dc.DrawGeometry(Frozen(Color.FromArgb((byte)(alpha * 255), col.R, col.G, col.B)), null, sg);
        }

        // Planet shadow on the rings: project the planet's silhouette along the Sun ray onto the ring plane.
        // With the Sun in the ring plane there is no shadow to draw.
        double n = toSun.Dot(pole);
        // When the Sun is in the ring plane the shadow projection below would divide by nearly
        // zero.
        if (Math.Abs(n) < 1e-5) return;
        // u and v span the plane perpendicular to toSun. The planet's silhouette is taken as a
        // circle of the body's radius in that plane, with no flattening. If toSun is parallel to
        // the pole, u falls back to a.
        var u = toSun.Cross(pole);
        u = u.Length < 1e-9 ? a : u.Normalized();
        var v = toSun.Cross(u).Normalized();
        const int N = 120;
        var hits = new (Vec3 pos, double z)[N];
        for (int k = 0; k < N; k++)
        {
            double t = 2 * Math.PI * k / N;
            var path = c + (u * Math.Cos(t) + v * Math.Sin(t)) * radius;
            // Moving a silhouette point by −toSun·z lands it on the ring plane, because (path −
            // c)·pole − z·n = 0. For example, n=0.5 with an offset of 0.2·radius along the pole
            // gives z=0.4·radius.
            double z = (path - c).Dot(pole) / n;
            // z ≥ 0 means the landing point lies on the far side of the silhouette from the Sun,
            // where the shadow actually falls.
            hits[k] = (path - toSun * z, z);
        }
        // If no silhouette point lands on the shadow side, there is nothing to draw.
        int start = Array.FindIndex(hits, q => q.z >= 0); // first point that falls away from the Sun
        if (start < 0) return;
        // Walk back to the beginning of that arc.
        while (hits[(start - 1 + N) % N].z >= 0 && (start - 1 + N) % N != start)
        {
            start = (start - 1 + N) % N;
            if (start == 0) break;
        }
        // A polygon through consecutive shadow-side points, stopping at the first point that falls
        // Sunward. Points that fail to project are skipped, and the closed figure joins the last
        // point back to the first with a chord.
        var shadow = new StreamGeometry();
        using (var ctx = shadow.Open())
        {
            bool open = false;
            for (int i = 0; i < N; i++)
            {
                var (pos, z) = hits[(start + i) % N];
                if (z < 0) break;
                if (project(pos, out var q, out _))
                {
                    if (!open) { ctx.BeginFigure(q, true, true); open = true; }
                    else ctx.LineTo(q, false, false);
                }
            }
        }
        shadow.Freeze();
        shadowGeo.Freeze();
        // Clipping to this pass's band quads keeps the shadow on ring material only, and limits
        // each pass to its own half.
        dc.PushClip(shadowGeo);
        dc.DrawGeometry(Frozen(Color.FromArgb(225, 4, 4, 6)), null, shadow);
        dc.Pop();
    }

    // ---------------- Procedural textures ----------------

    static Drawing GetArt(BodyInfo b)
    {
        // Each body's art is built once and reused on every later frame.
        if (Art.TryGetValue(b.Id, out var d)) return d;
        d = BuildArt(b);
        Art[b.Id] = d;
        return d;
    }

    /// <summary>
    /// Art is drawn in a unit frame where the disc spans −1..1 and filled areas extend to ±1.2.
    /// Children are layered in the order added, later ones on top. The seed is the id's hash masked
    /// to a nonnegative value, so one id gets one scatter pattern.
    /// </summary>
    static Drawing BuildArt(BodyInfo b)
    {
        var g = new DrawingGroup();
        var rnd = new Random(b.Id.GetHashCode(StringComparison.Ordinal) & 0x7FFFFFFF);

        // A full-width rectangle from y0 to y1; with −1.2..1.2 it fills the whole art area.
        void Band(Color c, double y0, double y1, double alpha = 1) =>
            g.Children.Add(new GeometryDrawing(Frozen(Color.FromArgb((byte)(alpha * 255), c.R, c.G, c.B)), null,
                new RectangleGeometry(new Rect(-1.2, y0, 2.4, y1 - y0))));
        // A band with soft edges (gradient across its height).
        void SoftBand(Color c, double y, double h, double alpha)
        {
            // Opaque across the middle 40% of the band and fading to zero at both edges. For y=0
            // and h=0.18 the band spans −0.09..0.09, with full alpha between about ±0.036.
            var gb = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            gb.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 0));
            gb.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(alpha * 255), c.R, c.G, c.B), 0.3));
            gb.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(alpha * 255), c.R, c.G, c.B), 0.7));
            gb.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
            gb.Freeze();
            g.Children.Add(new GeometryDrawing(gb, null, new RectangleGeometry(new Rect(-1.2, y - h / 2, 2.4, h))));
        }
        void Blob(Color c, double x, double y, double rx, double ry, double alpha)
        {
            // The blob fades from the given alpha at its centre to transparent at the ellipse
            // edge.
            var rg = new RadialGradientBrush(Color.FromArgb((byte)(alpha * 255), c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B));
            rg.Freeze();
            g.Children.Add(new GeometryDrawing(rg, null, new EllipseGeometry(new Point(x, y), rx, ry)));
        }
        // solid ellipse
        void Ellipse(Color c, double x, double y, double rx, double ry, double alpha, Pen? pen = null)
            => g.Children.Add(new GeometryDrawing(Frozen(Color.FromArgb((byte)(alpha * 255), c.R, c.G, c.B)), pen, new EllipseGeometry(new Point(x, y), rx, ry)));
        // random craters with a faint rim
        void Craters(int n, double maxR, Color dark, Color rim)
        {
            // One shared rim pen: alpha 70 and 0.008 wide in unit coordinates.
            var pen = new Pen(Frozen(Color.FromArgb(70, rim.R, rim.G, rim.B)), 0.008); pen.Freeze();
            for (int i = 0; i < n; i++)
            {
                double ang = rnd.NextDouble() * Math.PI * 2;
                // The square root of a uniform value spreads crater centres evenly over the unit
                // disc instead of crowding the centre.
                double rr = Math.Sqrt(rnd.NextDouble());
                // The 2.2 power skews crater sizes small. Radii run from 0.008 up to maxR + 0.008.
                double cr = maxR * Math.Pow(rnd.NextDouble(), 2.2) + 0.008;
                Ellipse(dark, rr * Math.Cos(ang), rr * Math.Sin(ang), cr, cr, 0.22, pen);
            }
        }

        // Any id not matched below gets a plain disc in the body's own colour.
        switch (b.Id)
        {
            case "jupiter":
                {
                    Band(Color.FromRgb(226, 210, 182), -1.2, 1.20);
                    SoftBand(Color.FromRgb(150, 140, 135), -0.92, 0.35, 0.8);
                    SoftBand(Color.FromRgb(150, 140, 135), 0.92, 0.35, 0.8);
                    SoftBand(Color.FromRgb(176, 132, 98), -0.56, 0.10, 0.55);
                    SoftBand(Color.FromRgb(160, 105, 72), -0.22, 0.20, 0.9);
                    SoftBand(Color.FromRgb(244, 234, 214), 0.0, 0.18, 0.7);
                    SoftBand(Color.FromRgb(165, 115, 80), 0.23, 0.20, 0.85);
                    SoftBand(Color.FromRgb(180, 140, 105), 0.52, 0.08, 0.5);
                    SoftBand(Color.FromRgb(195, 165, 135), 0.70, 0.08, 0.4);
                    // 26 thin dark ovals scattered along two narrow latitudes either side of the
                    // equator.
                    for (int i = 0; i < 26; i++)
                    {
                        double x = -1 + rnd.NextDouble() * 2;
                        double wob = (rnd.NextDouble() < 0.5 ? -0.13 : 0.14) + (rnd.NextDouble() - 0.5) * 0.06;
                        // x spreads the ovals along the band and wob sets a narrow latitude near
                        // ±0.13.
                        Blob(Color.FromRgb(120, 95, 80), x, wob, 0.06 + rnd.NextDouble() * 0.05, 0.015, 0.5);
                    }
                    // Ten small white ovals in a strip near y = 0.6 ± 0.06.
                    for (int i = 0; i < 10; i++)
                        Blob(Color.FromRgb(255, 255, 255), -1 + rnd.NextDouble() * 2, 0.6 + (rnd.NextDouble() - 0.5) * 0.12, 0.05, 0.03, 0.55);
                    // Great Red Spot: a pale oval with a reddish core.
                    Ellipse(Color.FromRgb(236, 220, 200), 0.28, 0.37, 0.2, 0.10, 0.9);
                    // The reddish core shares the pale oval's centre but is slightly smaller,
                    // leaving a pale rim.
                    Blob(Color.FromRgb(196, 100, 70), 0.28, 0.37, 0.17, 0.085, 1.0);
                    break;
                }
            case "saturn":
                {
                    Band(Color.FromRgb(224, 200, 148), -1.2, 1.20);
                    // Faint latitude bands.
                    SoftBand(Color.FromRgb(150, 160, 160), -0.9, 0.4, 0.75);
                    SoftBand(Color.FromRgb(196, 168, 115), -0.42, 0.16, 0.6);
                    SoftBand(Color.FromRgb(200, 172, 118), -0.15, 0.12, 0.5);
                    SoftBand(Color.FromRgb(240, 222, 178), 0.02, 0.18, 0.6);
                    SoftBand(Color.FromRgb(196, 168, 115), 0.22, 0.12, 0.5);
                    SoftBand(Color.FromRgb(185, 160, 115), 0.50, 0.20, 0.55);
                    SoftBand(Color.FromRgb(160, 150, 125), 0.88, 0.35, 0.6);
                    break;
                }
            case "uranus":
                {
                    Band(Color.FromRgb(168, 222, 230), -1.2, 1.20);
                    SoftBand(Color.FromRgb(200, 240, 245), -0.75, 0.6, 0.55);
                    SoftBand(Color.FromRgb(150, 205, 218), 0.25, 0.30, 0.3);
                    break;
                }
            case "neptune":
                {
                    Band(Color.FromRgb(70, 108, 214), -1.2, 1.20);
                    SoftBand(Color.FromRgb(52, 84, 186), -0.35, 0.25, 0.6);
                    SoftBand(Color.FromRgb(52, 84, 186), 0.45, 0.25, 0.6);
                    SoftBand(Color.FromRgb(110, 145, 235), 0.0, 0.20, 0.4);
                    // The Great Dark Spot + bright small clouds.
                    Blob(Color.FromRgb(25, 40, 110), 0.18, 0.32, 0.17, 0.09, 0.85);
                    // Seven thin bright streaks placed randomly within x −0.8..0.8 and y
                    // −0.5..0.6.
                    for (int i = 0; i < 7; i++)
                        Blob(Color.FromRgb(235, 242, 255), -0.8 + rnd.NextDouble() * 1.6, -0.5 + rnd.NextDouble() * 1.1, 0.12, 0.02, 0.7);
                    break;
                }
            case "venus":
                {
                    Band(Color.FromRgb(232, 216, 170), -1.2, 1.20);
                    Blob(Color.FromRgb(200, 175, 120), -0.1, -0.3, 0.9, 0.18, 0.35);
                    Blob(Color.FromRgb(200, 175, 120), -0.1, 0.3, 0.9, 0.18, 0.35);
                    Blob(Color.FromRgb(195, 168, 110), 0.3, 0.0, 0.6, 0.12, 0.3);
                    Blob(Color.FromRgb(250, 240, 210), -0.4, 0.0, 0.5, 0.25, 0.4);
                    break;
                }
            case "mars":
                {
                    Band(Color.FromRgb(188, 92, 56), -1.2, 1.20);
                    // Fourteen lighter patches break up the base colour before the dark markings
                    // are laid on top.
                    for (int i = 0; i < 14; i++)
                        Blob(Color.FromRgb(214, 128, 82), -1 + rnd.NextDouble() * 2, -0.8 + rnd.NextDouble() * 1.6, 0.25, 0.18, 0.5);
                    var dark = Color.FromRgb(105, 52, 38);
                    Blob(dark, 0.25, -0.05, 0.22, 0.32, 0.8);
                    Blob(dark, -0.35, -0.45, 0.35, 0.16, 0.6);
                    Blob(dark, -0.1, 0.38, 0.8, 0.14, 0.65);
                    Blob(dark, 0.55, 0.3, 0.3, 0.12, 0.5);
                    // The only line feature: a thin dark stroke drawn with a pen instead of a
                    // fill.
                    var eos = new Pen(Frozen(Color.FromArgb(150, 90, 40, 30)), 0.025); eos.Freeze();
                    g.Children.Add(new GeometryDrawing(null, eos, new LineGeometry(new Point(-0.75, 0.08), new Point(-0.20, 0.15))));
                    // White caps at both ends of the y axis, which Draw aligns with the pole. The
                    // cap at negative y is the larger.
                    Ellipse(Color.FromRgb(240, 232, 225), 0.0, -0.93, 0.42, 0.16, 0.95);
                    Ellipse(Color.FromRgb(240, 232, 225), 0.05, 0.96, 0.22, 0.07, 0.9);
                    break;
                }
            case "mercury":
                {
                    Band(Color.FromRgb(150, 144, 138), -1.2, 1.20);
                    Blob(Color.FromRgb(120, 116, 112), -0.3, 0.1, 0.5, 0.4, 0.5);
                    // Mercury gets the most craters of any body: 140 with radii up to about 0.128.
                    Craters(140, 0.12, Color.FromRgb(95, 92, 90), Colors.White);
                    Blob(Color.FromRgb(225, 220, 210), 0.35, -0.2, 0.06, 0.06, 0.8);
                    break;
                }
            case "moon":
                {
                    // Bright highlands, dark maria, craters and a ray system.
                    Band(Color.FromRgb(172, 170, 165), -1.2, 1.20);
                    var maria = Color.FromRgb(88, 88, 94);
                    Blob(maria, -0.55, -0.05, 0.36, 0.55, 0.85);   // Oceanus Procellarum
                    Blob(maria, -0.22, -0.45, 0.30, 0.24, 0.9);   // Mare Imbrium
                    Blob(maria, 0.2, -0.38, 0.17, 0.16, 0.9);
                    Blob(maria, 0.35, -0.05, 0.22, 0.20, 0.85);   // Mare Serenitatis/Tranquillitatis
                    Blob(maria, 0.72, -0.28, 0.12, 0.11, 0.9);   // Mare Crisium
                    Blob(maria, 0.62, 0.15, 0.14, 0.17, 0.8);   // Mare Fecunditatis/Nectaris
                    Blob(maria, 0.38, 0.30, 0.10, 0.10, 0.8);   // Mare Humorum
                    Blob(maria, -0.15, 0.32, 0.18, 0.15, 0.8);   // Mare Nubium
                    Blob(maria, -0.05, -0.75, 0.50, 0.07, 0.7);
                    Craters(120, 0.08, Color.FromRgb(120, 118, 115), Colors.White);
                    var rayPen = new Pen(Frozen(Color.FromArgb(55, 240, 240, 235)), 0.012); rayPen.Freeze();
                    // Fourteen rays of length 0.3 to 0.9 fan out at random angles from the single
                    // point (−0.12, 0.7).
                    for (int i = 0; i < 14; i++)
                    {
                        double ang = rnd.NextDouble() * Math.PI * 2, len = 0.3 + rnd.NextDouble() * 0.6;
                        g.Children.Add(new GeometryDrawing(null, rayPen, new LineGeometry(new Point(-0.12, 0.7), new Point(-0.12 + len * Math.Cos(ang), 0.7 + len * Math.Sin(ang)))));
                    }
                    // The bright crater is added after the rays so it covers the point they spread
                    // from.
                    Ellipse(Color.FromRgb(240, 240, 235), -0.12, 0.70, 0.035, 0.035, 0.95);
                    Ellipse(Color.FromRgb(235, 235, 230), -0.38, -0.25, 0.025, 0.025, 0.85);
                    break;
                }
            case "pluto":
                {
                    Band(Color.FromRgb(200, 175, 150), -1.2, 1.20);
                    Blob(Color.FromRgb(95, 50, 40), -0.45, 0.25, 0.55, 0.22, 0.85); // Cthulhu
                    Blob(Color.FromRgb(245, 238, 225), 0.25, 0.05, 0.32, 0.36, 0.95); // Sputnik Planitia
                    Blob(Color.FromRgb(245, 238, 225), 0.45, 0.20, 0.22, 0.25, 0.9);
                    Craters(30, 0.06, Color.FromRgb(150, 125, 105), Colors.White);
                    break;
                }
            case "ceres":
                {
                    Band(Color.FromRgb(120, 116, 112), -1.2, 1.20);
                    Craters(110, 0.10, Color.FromRgb(85, 82, 80), Colors.White);
                    // Bright spots of Occator.
                    Ellipse(Color.FromRgb(245, 245, 240), 0.10, -0.10, 0.030, 0.030, 0.95);
                    Ellipse(Color.FromRgb(235, 235, 230), 0.15, -0.08, 0.015, 0.015, 0.9);
                    break;
                }
            case "icy":
                {
                    Band(Color.FromRgb(225, 222, 218), -1.2, 1.20);
                    Blob(Color.FromRgb(200, 170, 150), -0.2, 0.3, 0.6, 0.3, 0.5);
                    Craters(40, 0.08, Color.FromRgb(190, 185, 180), Colors.White);
                    break;
                }
            case "asteroid":
                {
                    Band(Color.FromRgb(135, 128, 120), -1.2, 1.20);
                    Craters(90, 0.14, Color.FromRgb(95, 90, 85), Colors.White);
                    break;
                }
            default:
                Band(b.Color, -1.2, 1.20);
                break;
        }
        // Frozen so the cached drawing can be reused on every frame without being changed.
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Each call creates a new frozen brush; nothing is cached here.
    /// </summary>
    static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
}
