/*
 * Draws an interactive 3D solar system on a WPF element. Update computes heliocentric positions
 * for a time given in centuries and caches one sampled orbit per planet; OnRender then projects
 * the stars, reference rings, orbits, belt particles and bodies through a perspective camera and
 * paints them far to near. The blend factor _readable moves every distance and body radius between
 * true AU values and a compressed, enlarged view. It and the camera's follow target are eased by a
 * per-frame Rendering handler that detaches itself once nothing moves. Mouse input rotates, pans,
 * zooms and picks bodies using screen hit circles recorded during the last render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Astronomy.Astro;

namespace Astronomy.Controls;

/// <summary>3D view with an orbit camera: real orbits and rotating planets, lit toward the Sun.</summary>
public sealed class OrbitCanvas : FrameworkElement
{
    public bool ShowEarthLine { get; set; }
    public BodyInfo? Selected
    {
        get => _selected;
        // Raises SelectionChanged and repaints on every assignment, even when the value is
        // unchanged.
        set { _selected = value; SelectionChanged?.Invoke(value); InvalidateVisual(); }
    }
    public event Action<BodyInfo?>? SelectionChanged;
    /// <summary>
    /// Reads the target rather than the current blend, so it reports the new mode immediately while
    /// the animation is still running.
    /// </summary>
    public bool RealScale { get => _readableTarget < 0.5; set { _readableTarget = value ? 0 : 1; EnsureAnimation(); } }

    private static readonly Typeface Face = new(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface FaceN = new(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    private double _t;
    private BodyInfo? _selected;
    /// <summary>
    /// Filled by Update; OnRender draws nothing but the background until this holds at least one
    /// entry.
    /// </summary>
    private readonly Dictionary<BodyInfo, Vec3> _pos = new();           // AU, heliocentric ecliptic
    private readonly Dictionary<BodyInfo, Vec3[]> _orbits = new();
    /// <summary>
    /// NaN forces the first Update to build the orbits.
    /// </summary>
    private double _orbitsT = double.NaN;
    private Vec3 _moonGeo;                                              // AU around earth
    /// <summary>
    /// Every scene distance and radius is a linear mix of its real and readable value weighted by
    /// _readable, which eases toward _readableTarget.
    /// </summary>
    private double _readable = 1, _readableTarget = 1;                  // 0 = real scale, 1 = readable (√r distances, enlarged bodies)

    // camera (ecliptic world, z up)
    private double _yaw = -60, _pitch = 32, _dist = 16;
    private Vec3 _target;
    private const double FovDeg = 50;

    public bool ShowOrbits { get; set; } = true;
    public bool ShowNames { get; set; } = true;
    public bool ShowBelt { get; set; } = true;
    public bool Follow { get; set; } = true;

    /// <summary>
    /// Per particle: orbit radius in AU, starting angle in degrees, height above the ecliptic, and
    /// a 0–1 value that sets the dot size.
    /// </summary>
    private readonly List<(double r, double a0, double z, double ph)> _belt = new();
    private readonly List<(Vec3 dir, double mag, Color col)> _stars = new();
    /// <summary>
    /// Keyed by packed ARGB, so each colour gets one frozen brush that is reused across frames.
    /// </summary>
    private readonly Dictionary<uint, SolidColorBrush> _brushes = new();

    public OrbitCanvas()
    {
        ClipToBounds = true; Focusable = true;
        BuildBelt(); BuildStars();
    }

    public void Update(double t)
    {
        _t = t;
        // The Sun and Moon are set after the planets because the Moon's position is built from
        // Earth's entry.
        foreach (var b in SolarSystem.Planets) _pos[b] = b.Orbit.HeliocentricEcliptic(t);
        _pos[SolarSystem.Sun] = new Vec3(0, 0, 0);
        // The geocentric Moon vector is rotated into the ecliptic frame and rescaled to the AU
        // units used for _moonGeo.
        _moonGeo = AstroMath.EquatorialToEcliptic(SolarSystem.MoonGeocentric(t)) * 6.6845871222684464e-09;
        _pos[SolarSystem.Moon] = _pos[SolarSystem.Earth] + _moonGeo;
        // Orbits are resampled only when t moves more than 0.01 centuries (one year), since an
        // orbit barely changes between frames.
        if (double.IsNaN(_orbitsT) || Math.Abs(t - _orbitsT) > 0.01) BuildOrbits(t);
        InvalidateVisual();
    }

    /// <summary>
    /// Unknown bodies, or any body before the first Update, fall back to the origin.
    /// </summary>
    public Vec3 PositionOf(BodyInfo b) => _pos.TryGetValue(b, out var v) ? v : new Vec3(0, 0, 0);

    private void BuildOrbits(double t)
    {
        _orbitsT = t;
        _orbits.Clear();
        foreach (var b in SolarSystem.Planets)
        {
            var el = b.Orbit;
            // PeriodYears is divided by 100 because t is in centuries; for a 12-year period this
            // gives 0.12.
            double period = el.PeriodYears(t) / 100.0; // one full period, in centuries
            var pts = new Vec3[241];
            // 241 samples over one full period make point 240 land where point 0 is, so the
            // polyline closes on itself.
            for (int i = 0; i <= 240; i++) pts[i] = el.HeliocentricEcliptic(t + period * i / 240.0);
            _orbits[b] = pts;
        }
    }

    private void BuildBelt()
    {
        // The fixed seed gives the same belt on every run.
        var rnd = new Random(42);
        for (int i = 0; i < 1400; i++)
        {
            // The square root spreads particles evenly by area across the ring, with radii from
            // 2.1 to 3.3 AU.
            double r = 2.1 + 1.2 * Math.Sqrt(rnd.NextDouble());
            // Height is ±0.01875·r, for example ±0.056 AU at r = 3, so the belt thickens outward.
            _belt.Add((r, rnd.NextDouble() * 360, (rnd.NextDouble() - 0.5) * 0.25 * r * 0.15, rnd.NextDouble()));
        }
    }

    private void BuildStars()
    {
        foreach (var s in StarCatalog.Instance.Stars)
        {
            // The loop stops at the first star fainter than 5.2, so it relies on the catalog being
            // ordered from bright to faint.
            if (s.Mag > 5.2) break;
            var c = StarPhysics.ColorFromTemperature(StarPhysics.TemperatureFromBV(s.BV));
            _stars.Add((AstroMath.EquatorialToEcliptic(s.Dir), s.Mag, c));
        }
    }

    // ---------------- projection ----------------

    private Vec3 ScenePos(Vec3 au)
    {
        double d = au.Length;
        // The origin is returned as is, because scaling it would divide by zero.
        if (d < 1e-12) return au;
        double rc = 2.2 * Math.Sqrt(d);
        // With d = 4 AU: fully readable gives 2.2·√4 = 4.4; real gives 4; halfway at d = 30 gives
        // 30 + (12.05 − 30)·0.5 ≈ 21.
        double dr = d + (rc - d) * _readable;
        return au * (dr / d);
    }

    private double SceneRadius(BodyInfo b)
    {
        double bodyAU = b.RadiusKm / Journey.KmPerAu;
        // Readable planet radii grow with the 0.45 power of the real radius, so an Earth-sized
        // body (6371 km) gets 0.07 and giants do not dwarf the scene.
        double planetAU = b.Kind == BodyKind.Sun ? 0.42 : b.Kind == BodyKind.Moon ? 0.025 : 0.07 * Math.Pow(b.RadiusKm / 6371.0, 0.45);
        return bodyAU + (planetAU - bodyAU) * _readable;
    }

    private Vec3 MoonScene()
    {
        var ec = ScenePos(_pos[SolarSystem.Earth]);
        double d = _moonGeo.Length, @fixed = 0.2;
        // The Moon keeps its true direction from Earth, but in readable mode its offset becomes a
        // fixed 0.2 so it stays clear of the enlarged Earth.
        double r = d + (@fixed - d) * _readable;
        return ec + _moonGeo.Normalized() * r;
    }

    private Vec3 SceneOf(BodyInfo b) => b == SolarSystem.Moon ? MoonScene() : ScenePos(PositionOf(b));

    private void SetupCamera()
    {
        if (Follow && _selected != null)
        {
            var goal = SceneOf(_selected);
            // The target closes 25% of the gap each render; while the gap exceeds 1e-4, the frame
            // loop is kept alive to continue the easing.
            _target += (goal - _target) * 0.25;
            if ((goal - _target).Length > 1e-4) EnsureAnimation();
        }
        double yaw = _yaw * AstroMath.Deg, pitch = _pitch * AstroMath.Deg;
        // The camera sits on a sphere of radius _dist around the target. Yaw and pitch are its
        // longitude and latitude in the ecliptic, with z up.
        var dir = new Vec3(Math.Cos(pitch) * Math.Cos(yaw), Math.Cos(pitch) * Math.Sin(yaw), Math.Sin(pitch));
        _cam = _target + dir * _dist;
        _f = (-dir).Normalized();
        // The pitch limit of ±89° keeps the forward vector away from the z axis, so this cross
        // product never collapses to zero.
        _r = _f.Cross(new Vec3(0, 0, 1)).Normalized();
        _u = _r.Cross(_f);
        _cx = ActualWidth / 2; _cy = ActualHeight / 2;
        // This gives a 50° vertical field of view; an 800-pixel-high view gets 400 / tan 25° ≈ 858
        // pixels.
        _focal = ActualHeight / 2 / Math.Tan(FovDeg / 2 * AstroMath.Deg);
    }

    private Vec3 _cam, _f, _r, _u;
    private double _focal, _cx, _cy;
    private bool _animating;

    private bool Project(Vec3 world, out Point p, out double depth)
    {
        var v = world - _cam;
        depth = v.Dot(_f);
        // Points at or behind the camera plane are rejected, so callers must skip or break lines
        // at them.
        if (depth < 1e-6) { p = default; return false; }
        // The screen y axis points down, hence the subtraction.
        p = new Point(_cx + _focal * v.Dot(_r) / depth, _cy - _focal * v.Dot(_u) / depth);
        return true;
    }

    private void EnsureAnimation()
    {
        if (_animating) return;
        _animating = true;
        // Only one handler is ever attached; _animating guards against stacking it.
        CompositionTarget.Rendering += OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        bool busy = false;
        // Each frame closes 12% of the gap to the target scale; once within 0.001, it snaps to the
        // target so the loop can end.
        if (Math.Abs(_readable - _readableTarget) > 0.001) { _readable += (_readableTarget - _readable) * 0.12; busy = true; }
        else _readable = _readableTarget;
        // The follow easing runs in OnRender, so a hidden or collapsed canvas stops the loop here;
        // its next render starts it again.
        if (Follow && _selected != null && IsVisible && ActualWidth >= 2 && ActualHeight >= 2
            && (SceneOf(_selected) - _target).Length > 1e-4) busy = true;
        // Repainting here runs SetupCamera, which also advances the follow easing.
        InvalidateVisual();
        if (!busy)
        {
            // The handler detaches itself once neither the scale nor the follow target is still
            // moving.
            CompositionTarget.Rendering -= OnFrame;
            _animating = false;
        }
    }

    private FormattedText Text(string s, double size, Color c, bool bold = true) =>
        new(s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, bold ? Face : FaceN,
            size, Frozen(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);

    private SolidColorBrush Frozen(Color c)
    {
        // For example, opaque white packs to 0xFFFFFFFF.
        uint key = (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;
        if (!_brushes.TryGetValue(key, out var b)) { b = new SolidColorBrush(c); b.Freeze(); _brushes[key] = b; }
        return b;
    }

    /// <summary>
    /// Alpha is given as 0–1 and clamped before conversion to a byte.
    /// </summary>
    private static Color A(Color c, double a) => Color.FromArgb((byte)Math.Clamp(a * 255, 0, 255), c.R, c.G, c.B);

    // ---------------- rendering ----------------

    protected override void OnRender(DrawingContext dc)
    {
        var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
        if (bounds.Width < 2 || bounds.Height < 2) return;
        dc.DrawRectangle(Frozen(Color.FromRgb(3, 5, 12)), null, bounds);
        // Nothing but the background is drawn until Update has run.
        if (_pos.Count == 0) return;
        SetupCamera();
        // Hit circles are rebuilt on each render, so Pick always tests the last drawn frame.
        _hits.Clear();
        foreach (var (dir, mag, col) in _stars)
        {
            // Stars are direction vectors at infinity, so only the camera's rotation affects them,
            // not its position.
            double depth = dir.Dot(_f);
            if (depth <= 0.05) continue;
            var p = new Point(_cx + _focal * dir.Dot(_r) / depth, _cy - _focal * dir.Dot(_u) / depth);
            if (!bounds.Contains(p)) continue;
            // Brighter stars are bigger and more opaque: magnitude 0 gives radius 1.9 and alpha
            // 0.95, while magnitude 5 gives 0.5 and 0.30.
            double s = Math.Max(0.5, 1.9 - 0.3 * mag);
            dc.DrawEllipse(Frozen(A(col, Math.Clamp(0.95 - mag * 0.13, 0.25, 0.95))), null, p, s, s);
        }
        var ringPen = new Pen(Frozen(A(Color.FromRgb(70, 90, 140), 0.18)), 1); ringPen.Freeze();
        foreach (double au in new[] { 1.0, 5, 10, 20, 30 })
            DrawRing(dc, au, ringPen);
        if (ShowOrbits)
            foreach (var b in SolarSystem.Planets)
            {
                bool sel = b == _selected;
                var pen = new Pen(Frozen(A(b.Color, sel ? 0.85 : 0.38)), sel ? 1.8 : 1.1); pen.Freeze();
                // Cached orbit points are in AU and pass through ScenePos on every frame, so they
                // follow the scale blend without being rebuilt.
                DrawPolyline(dc, _orbits[b].Select(ScenePos), pen);
            }
        if (ShowBelt)
        {
            double years = _t * 100; // years since epoch
            var col = Frozen(A(Color.FromRgb(170, 160, 140), 0.55));
            foreach (var (r, a0, z, ph) in _belt)
            {
                // Each particle circles at Keplerian speed: its period in years is r^1.5, so at r
                // = 2.25 it takes 3.375 years and moves about 107° per year.
                double a = (a0 + 360 * years / Math.Pow(r, 1.5)) * AstroMath.Deg;
                var wpos = ScenePos(new Vec3(r * Math.Cos(a), r * Math.Sin(a), z));
                if (!Project(wpos, out var p, out _) || !bounds.Contains(p)) continue;
                double s = 0.6 + ph * 0.7;
                dc.DrawEllipse(col, null, p, s, s);
            }
        }
        if (ShowEarthLine && _selected is not null && _selected != SolarSystem.Earth && _selected != SolarSystem.Sun)
        {
            var eP = SceneOf(SolarSystem.Earth); var sP = SceneOf(_selected);
            if (Project(eP, out var pe, out _) && Project(sP, out var ps, out _))
            {
                var pen = new Pen(Frozen(A(Color.FromRgb(34, 211, 238), 0.8)), 1.4) { DashStyle = new DashStyle(new double[] { 5, 4 }, 0) };
                pen.Freeze();
                // The line runs 400 scene units from Earth through the selection. If that far
                // point cannot be projected, only the Earth-to-target segment is drawn.
                var end = eP + (sP - eP).Normalized() * 400; // keep going past the target
                if (Project(end, out var pend, out _)) dc.DrawLine(pen, pe, pend); else dc.DrawLine(pen, pe, ps);
            }
        }
        // bodies, far-to-near occlusion order
        var sunPos = new Vec3(0, 0, 0);
        // Holds the world position, screen point, depth and projected radius in pixels. Bodies
        // that fail projection are left out of both drawing and labels.
        var all = new List<(BodyInfo b, Vec3 w, Point p, double depth, double pr)>();
        foreach (var b in SolarSystem.Planets.Append(SolarSystem.Sun).Append(SolarSystem.Moon))
        {
            var w = SceneOf(b);
            if (!Project(w, out var p, out double depth)) continue;
            double px = _focal * SceneRadius(b) / depth;
            all.Add((b, w, p, depth, px));
        }
        // Painter's order: the deepest bodies are drawn first, so nearer ones cover them.
        foreach (var (bi, w, p, depth, pr) in all.OrderByDescending(x => x.depth))
        {
            if (bi == SolarSystem.Sun)
            {
                // Minimum pixel radii keep bodies visible at real scale, where they would
                // otherwise be smaller than a pixel.
                double rr = Math.Max(4, pr);
                var halo = new RadialGradientBrush(A(Color.FromRgb(255, 220, 130), 0.55), A(Color.FromRgb(255, 170, 60), 0.0));
                halo.Freeze();
                // The halo spans five times the disc radius and fades to fully transparent.
                dc.DrawEllipse(halo, null, p, rr * 5, rr * 5);
                var sun = new RadialGradientBrush(Color.FromRgb(255, 252, 230), Color.FromRgb(255, 200, 90))
                    { GradientOrigin = new Point(0.45, 0.4) };
                sun.Freeze();
                // The plain gradient disc is used when the Sun is under 6 pixels or DrawStar
                // returns false.
                if (rr < 6 || !SphereTextures.DrawStar(dc, p, rr, Color.FromRgb(255, 226, 170), 1.0, 1, true))
                    dc.DrawEllipse(sun, null, p, rr, rr);
                // Hit radii have a floor (8 pixels for the Sun, 7 for other bodies) so tiny bodies
                // can still be clicked.
                _hits.Add((p, Math.Max(rr, 8), bi));
            }
            else
            {
                double rr = Math.Max(bi == SolarSystem.Moon ? 1.5 : 2.2, pr);
                DrawPlanet(dc, bi, w, p, rr, sunPos);
                if (bi == _selected)
                {
                    var pen = new Pen(Frozen(Color.FromRgb(34, 211, 238)), 1.6); pen.Freeze();
                    dc.DrawEllipse(null, pen, p, rr + 7, rr + 7);
                }
                _hits.Add((p, Math.Max(rr, 7), bi));
            }
        }
        if (ShowNames)
            foreach (var (bi, w, p, depth, pr) in all)
            {
                // At real scale the Moon's label would sit on Earth's, so it is shown only when
                // the Moon is selected.
                if (bi == SolarSystem.Moon && _readable < 0.5 && bi != _selected) continue;
                // Label colours are the body colour mixed halfway to white; a red channel of 100
                // becomes 177.
                var color = bi == SolarSystem.Sun ? Color.FromRgb(255, 230, 160) : Color.FromRgb((byte)((bi.Color.R + 255) / 2), (byte)((bi.Color.G + 255) / 2), (byte)((bi.Color.B + 255) / 2));
                var text = Text(bi.Name, bi == _selected ? 14 : 12, color);
                double rr = Math.Max(bi == SolarSystem.Sun ? 4 : 2.2, pr);
                dc.DrawText(text, new Point(p.X + rr + 5, p.Y - text.Height / 2));
            }
        string mode = _readable > 0.5
            ? "Läsbar skala: avstånden är hoptryckta (√r) och planeterna kraftigt förstorade"
            : "Verklig skala: avstånd och storlekar stämmer – planeterna är mindre än en pixel";
        var info = Text(mode + "  ·  Dra för att vrida · högerklick-dra för att flytta · rulla för att zooma", 11.5, A(Color.FromRgb(200, 210, 235), 0.75), false);
        dc.DrawText(info, new Point(12, ActualHeight - info.Height - 10));
    }

    /// <summary>Draw one planet, with its moons behind and in front of it when it is large enough on screen.</summary>
    private void DrawPlanet(DrawingContext dc, BodyInfo b, Vec3 w, Point p, double r, Vec3 sun)
    {
        var pole = AstroMath.EquatorialToEcliptic(PlanetRenderer.PoleEquatorial(b.Id));
        var toSun = (sun - w).Normalized();
        var toCam = (_cam - w).Normalized();
        // Moons appear only once the planet is over 12 pixels wide and has moons listed.
        bool moons = r > 12 && Moons.Of(b.Id).Count > 0;
        // This ratio turns the planet's kilometres into scene units, so moon placement follows the
        // same scale as the planet.
        double auPerKm = SceneRadius(b) / b.RadiusKm;
        var board = new Size(ActualWidth, ActualHeight);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Opacity rises linearly from 0 at 12 pixels to 1 at 30; at 21 pixels it is 0.5.
        double fade = Math.Clamp((r - 12) / 18, 0, 1);            // moons ease in as the parent grows
        // Moons behind the planet are drawn before the disc and nearer ones after it. The argument
        // 2451545.0 + _t·36525 turns Julian centuries from J2000 into a Julian day.
        if (moons) PlanetRenderer.DrawMoons(dc, b, w, auPerKm, pole, sun, Project, _cam, _r, _u, _focal, p, r, true, fade, r > 25, board, dpi, 2451545.0 + _t * 36525.0, ScenePos(_pos[SolarSystem.Earth])); // far side
        PlanetRenderer.Draw(dc, b, p, r, w, SceneRadius(b), pole, toSun, toCam, Project, _r, _u);
        if (moons) PlanetRenderer.DrawMoons(dc, b, w, auPerKm, pole, sun, Project, _cam, _r, _u, _focal, p, r, false, fade, r > 25, board, dpi, 2451545.0 + _t * 36525.0, ScenePos(_pos[SolarSystem.Earth])); // near side
    }

    /// <summary>Saturn's rings around center, far or near half.</summary>
    private void DrawSaturnRings(DrawingContext dc, Vec3 center, double planetR, double centerDepth, bool back)
    {
        var pole = AstroMath.EquatorialToEcliptic(Vec3.FromSpherical(40.589, 83.537));
        var e1 = pole.Cross(new Vec3(0, 0, 1)).Normalized();
        var e2 = pole.Cross(e1).Normalized();
        double inner = planetR * 1.24, outer = planetR * 2.27;
        var brush = Frozen(A(Color.FromRgb(225, 205, 160), 0.55));
        const int segs = 72;
        for (int i = 0; i < segs; i++)
        {
            double a1 = 2 * Math.PI * i / segs, a2 = 2 * Math.PI * (i + 1) / segs;
            var d1 = e1 * Math.Cos(a1) + e2 * Math.Sin(a1);
            var d2 = e1 * Math.Cos(a2) + e2 * Math.Sin(a2);
            var mid = center + (d1 + d2) * (0.5 * (inner + outer) / 2);
            if ((mid - _cam).Dot(_f) > centerDepth != back) continue; // depth sorting around the body centre
            if (!Project(center + d1 * inner, out var p1, out _) || !Project(center + d1 * outer, out var p2, out _) ||
                !Project(center + d2 * outer, out var p3, out _) || !Project(center + d2 * inner, out var p4, out _)) continue;
            var g = new StreamGeometry();
            using (var ct = g.Open())
            {
                ct.BeginFigure(p1, true, true);
                ct.LineTo(p2, false, false);
                ct.LineTo(p3, false, false);
                ct.LineTo(p4, false, false);
            }
            g.Freeze();
            dc.DrawGeometry(brush, null, g);
        }
    }

    /// <summary>Reference circle of the given radius around the Sun in the ecliptic plane.</summary>
    private void DrawRing(DrawingContext dc, double au, Pen pen)
    {
        const int segs = 120;
        DrawPolyline(dc, Enumerable.Range(0, segs + 1).Select(i =>
        {
            double a = 2 * Math.PI * i / segs;
            // Rings go through ScenePos, so they compress along with the orbits in readable mode.
            return ScenePos(new Vec3(au * Math.Cos(a), au * Math.Sin(a), 0));
        }), pen);
    }

    /// <summary>Worldspace polyline; breaks where points fall behind the camera.</summary>
    private void DrawPolyline(DrawingContext dc, IEnumerable<Vec3> pts, Pen pen)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            bool open = false;
            foreach (var w in pts)
            {
                // A point behind the camera ends the current figure, and the next visible point
                // starts a new one, so no line crosses the camera.
                if (!Project(w, out var p, out _)) { open = false; continue; }
                if (!open) { ctx.BeginFigure(p, false, false); open = true; }
                else ctx.LineTo(p, true, false);
            }
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }

    // ---------------- navigation ----------------

    /// <summary>Overview centred on the Sun: inner = inner Solar System, otherwise the whole system.</summary>
    public void Overview(bool inner)
    {
        Selected = null; _target = new Vec3(0, 0, 0);
        // Distances depend on the target scale, because in readable mode the system is spread over
        // fewer scene units.
        _dist = inner ? (_readableTarget > 0.5 ? 7 : 4) : (_readableTarget > 0.5 ? 18 : 70);
        _pitch = 35;
        InvalidateVisual();
    }

    public void FocusOn(BodyInfo b)
    {
        Selected = b; Follow = true;
        // _readable is briefly set to the target and then restored, so the zoom distance fits the
        // final scale rather than the scale mid-animation.
        double save = _readable; _readable = _readableTarget;
        double rs = SceneRadius(b);
        _readable = save;
        // Fourteen radii away frames the body; for Earth in readable mode, 0.07·14 = 0.98 beats
        // the 0.9 floor.
        _dist = b == SolarSystem.Sun ? (_readableTarget > 0.5 ? 6 : 0.1) : Math.Max(rs * 14, (_readableTarget > 0.5 ? 0.9 : 0.002));
        EnsureAnimation();
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        // The drag origin and the camera state are saved so that moves are applied relative to the
        // press rather than accumulated.
        _down = e.GetPosition(this); _downYaw = _yaw; _downPitch = _pitch; _downTarget = _target;
        _dragging = false;
        _left = e.ChangedButton == MouseButton.Left; _right = e.ChangedButton == MouseButton.Right;
        CaptureMouse();
        if (_left && e.ClickCount == 2)
        {
            var hit = Pick(_down);
            if (hit != null) FocusOn(hit);
        }
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_left && !_right) return;
        var d = e.GetPosition(this) - _down;
        // Movement under 4 pixels still counts as a click, so selecting does not rotate the view.
        if (!_dragging && d.Length > 4) _dragging = true;
        if (!_dragging) return;
        if (_left)
        {
            // Each pixel of drag turns the view by 0.35°.
            _yaw = _downYaw - d.X * 0.35;
            _pitch = Math.Clamp(_downPitch + d.Y * 0.35, -89, 89);
        }
        else
        {
            // Panning turns off follow, since it would otherwise pull the target back to the
            // selection.
            Follow = false;
            // This is scene units per pixel at the target's distance, so the grabbed point stays
            // under the cursor.
            double scale = _dist / _focal;
            _target = _downTarget - _r * (d.X * scale) + _u * (d.Y * scale);
        }
        InvalidateVisual();
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        ReleaseMouseCapture();
        // A click selects only on a plain left release with no drag; double clicks are handled in
        // OnMouseDown.
        if (_left && !_dragging && e.ChangedButton == MouseButton.Left && e.ClickCount == 1)
        {
            var hit = Pick(e.GetPosition(this));
            if (hit != null) { Selected = hit; Follow = true; EnsureAnimation(); }
        }
        _left = _right = false; _dragging = false;
        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each notch scales the distance by 0.85 or its inverse, so zooming in and out by the same
        // amount returns to the start.
        _dist = Math.Clamp(_dist * (e.Delta > 0 ? 0.85 : 1.0 / 0.85), 1e-4, 400);
        InvalidateVisual();
        e.Handled = true;
    }

    private readonly List<(Point pos, double pr, BodyInfo b)> _hits = new();
    private Point _down;
    private double _downYaw, _downPitch;
    private Vec3 _downTarget;
    private bool _dragging, _left, _right;

    private BodyInfo? Pick(Point pos)
    {
        BodyInfo? best = null;
        double bestDist = double.MaxValue;
        foreach (var (p, pr, b) in _hits)
        {
            double d = (p - pos).Length;
            // A hit must fall within its circle plus a 6-pixel margin; when circles overlap, the
            // centre nearest the cursor wins.
            if (d <= pr + 6 && d < bestDist) { bestDist = d; best = b; }
        }
        return best;
    }
}
