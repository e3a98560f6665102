using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Astronomy.Astro;

namespace Astronomy.Controls;

/// <summary>Banans läge i ett ögonblick: avstånd och fart, flykthastighet och banelement.</summary>
public sealed record OrbitState(double R, double V, double EscapeV, double Ecc, double A, double PeriodYears,
    double SectorArea1, double SectorArea2, bool Bound, bool Crashed);

/// <summary>
/// Gravitationslabbet: en planet kring en stjärna enligt Newtons gravitationslag, i AU, år och
/// solmassor (G = 4π²). Spår, kraft- och hastighetspil samt Keplers lika ytor per 1/12 år.
/// </summary>
public sealed class GravityCanvas : FrameworkElement
{
    private const double Eta = 0.002;          // substep as a fraction of the local orbital time scale √(r³/GM)
    private const double SectorYears = 1 / 12.0;
    private const double MaxView = 40;         // AU; beyond this the view stops zooming out
    private const int MaxTrail = 4000;

    private Vector _p = new(1, 0), _v = new(0, 2 * Math.PI);
    private double _t, _nextCut = SectorYears, _curArea, _mass = 1;
    private bool _crashed, _showSectors, _animating;
    private long _lastTick;
    private readonly List<Point> _trail = [new(1, 0)];
    private readonly List<(List<Point> Pts, double Area, int No)> _sectors = [];
    private List<Point> _cur = [new(1, 0)];
    private int _sectorNo;

    public event Action<OrbitState>? StateChanged;

    /// <summary>Stjärnans massa i solmassor.</summary>
    public double StarMass
    {
        get => _mass;
        set { _mass = value; Publish(); InvalidateVisual(); }
    }

    /// <summary>Simulerade år per sekund verklig tid.</summary>
    public double YearsPerSecond { get; set; } = 1;

    public bool ShowSectors
    {
        get => _showSectors;
        set { _showSectors = value; InvalidateVisual(); }
    }

    public bool Running { get; set; } = true;

    private double GM => 4 * Math.PI * Math.PI * _mass;
    /// <summary>Stjärnans radie i AU; den ritas i samma skala, och planeten störtar innanför den.</summary>
    private double StarRadius => 0.035 * Math.Pow(_mass, 0.3);

    public GravityCanvas()
    {
        ClipToBounds = true;
        // The clock runs only while the control is shown, so a hidden lab costs nothing.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && !_animating) { _lastTick = Stopwatch.GetTimestamp(); CompositionTarget.Rendering += OnFrame; _animating = true; }
            else if (!IsVisible && _animating) { CompositionTarget.Rendering -= OnFrame; _animating = false; }
        };
    }

    /// <summary>Startar planeten på avståndet r (AU) med farten v (AU/år) vinkelrätt mot stjärnan.</summary>
    public void Launch(double rAu, double vAuPerYear)
    {
        _p = new Vector(rAu, 0);
        _v = new Vector(0, vAuPerYear);
        _crashed = false;
        _t = 0; _nextCut = SectorYears; _curArea = 0; _sectorNo = 0;
        _sectors.Clear();
        _cur = [(Point)_p];
        ClearTrail();
        Publish();
    }

    public void ClearTrail()
    {
        _trail.Clear();
        _trail.Add((Point)_p);
        InvalidateVisual();
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        long now = Stopwatch.GetTimestamp();
        // Real elapsed time, capped so a stalled frame doesn't make the planet jump.
        double sec = Math.Min(Stopwatch.GetElapsedTime(_lastTick, now).TotalSeconds, 0.1);
        _lastTick = now;
        if (!Running || _crashed || sec <= 0) return;
        Step(sec * YearsPerSecond);
        Publish();
        InvalidateVisual();
    }

    /// <summary>Leapfrog (kick–drift–kick) i delsteg som krymper nära stjärnan.</summary>
    private void Step(double years)
    {
        double gm = GM, rStar = StarRadius;
        for (int n = 0; years > 0 && n < 50_000; n++)
        {
            double r = _p.Length;
            double h = Math.Min(Math.Min(years, Eta * Math.Sqrt(r * r * r / gm)), _nextCut - _t);
            var old = _p;
            _v += Acc(_p, gm) * (h / 2);
            _p += _v * h;
            _v += Acc(_p, gm) * (h / 2);
            _t += h; years -= h;
            // Area swept by the radius vector: half the cross product of successive positions.
            _curArea += Math.Abs(Vector.CrossProduct(old, _p)) / 2;
            r = _p.Length;
            if (r < rStar) { _crashed = true; _p *= rStar / r; break; }
            var pt = (Point)_p;
            if ((pt - _trail[^1]).Length > 0.01 * r)
            {
                _trail.Add(pt);
                if (_trail.Count > MaxTrail) _trail.RemoveRange(0, MaxTrail / 4);
            }
            if ((pt - _cur[^1]).Length > 0.01 * r) _cur.Add(pt);
            if (_t >= _nextCut - 1e-12)
            {
                _cur.Add(pt);
                _sectors.Add((_cur, _curArea, _sectorNo++));
                _cur = [pt]; _curArea = 0; _nextCut += SectorYears;
                // Keep about one orbit's worth of wedges so they don't pile on top of each other.
                var s = State();
                int keep = s.Bound ? Math.Clamp((int)(s.PeriodYears / SectorYears), 1, 12) : 12;
                if (_sectors.Count > keep) _sectors.RemoveRange(0, _sectors.Count - keep);
            }
        }
    }

    private static Vector Acc(Vector p, double gm)
    {
        double r = p.Length;
        return p * (-gm / (r * r * r));
    }

    private void Publish() => StateChanged?.Invoke(State());

    /// <summary>Banelementen ur energi och rörelsemängdsmoment.</summary>
    private OrbitState State()
    {
        double gm = GM, r = _p.Length, v = _v.Length;
        double energy = v * v / 2 - gm / r;
        double hMom = Vector.CrossProduct(_p, _v);
        double ecc = Math.Sqrt(Math.Max(0, 1 + 2 * energy * hMom * hMom / (gm * gm)));
        double a = -gm / (2 * energy);
        bool bound = energy < 0;
        int n = _sectors.Count;
        return new OrbitState(r, v, Math.Sqrt(2 * gm / r), ecc, a, bound ? Math.Sqrt(a * a * a / _mass) : double.NaN,
            n >= 2 ? _sectors[n - 2].Area : double.NaN, n >= 2 ? _sectors[n - 1].Area : double.NaN, bound, _crashed);
    }

    private static Color A(Color c, double a) =>
        Color.FromArgb((byte)Math.Clamp(a * 255, 0, 255), c.R, c.G, c.B);
    private static SolidColorBrush S(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Pen Pn(Color c, double w) { var p = new Pen(S(c), w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; p.Freeze(); return p; }
    private FormattedText T(string s, double size, Color c, bool bold = false)
        => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"),
                FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, S(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);

    private static readonly Color Force = Color.FromRgb(0xF5, 0x9E, 0x0B), Velocity = Color.FromRgb(0x3B, 0x82, 0xF6),
        Accent = Color.FromRgb(0x22, 0xD3, 0xEE), Muted = Color.FromRgb(0x8E, 0x99, 0xB8);

    protected override void OnRender(DrawingContext dc)
    {
        var rect = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(S(Color.FromRgb(4, 6, 14)), null, rect);
        if (rect.Width < 200 || rect.Height < 200) return;

        // The view fits the whole ellipse, or for an open orbit the star, periapsis, start of the
        // trail and the planet.
        var st = State();
        var eVec = (_v.LengthSquared / GM - 1 / _p.Length) * _p - (_p * _v / GM) * _v;
        var dir = eVec.Length > 1e-9 ? eVec / eVec.Length : new Vector(1, 0);
        double minX, maxX, minY, maxY;
        if (st.Bound && st.A * (1 + st.Ecc) < MaxView)
        {
            double b = st.A * Math.Sqrt(1 - st.Ecc * st.Ecc);
            var c = -st.A * st.Ecc * dir;
            double ex = Math.Sqrt(st.A * st.A * dir.X * dir.X + b * b * dir.Y * dir.Y);
            double ey = Math.Sqrt(st.A * st.A * dir.Y * dir.Y + b * b * dir.X * dir.X);
            (minX, maxX, minY, maxY) = (c.X - ex, c.X + ex, c.Y - ey, c.Y + ey);
        }
        else
        {
            double hm = Vector.CrossProduct(_p, _v);
            var pts = new[] { new Point(0, 0), (Point)(hm * hm / (GM * (1 + st.Ecc)) * dir), _trail[0], (Point)_p };
            (minX, maxX, minY, maxY) = (pts.Min(p => p.X), pts.Max(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.Y));
        }
        double hx = Math.Max((maxX - minX) / 2, 0.5), hy = Math.Max((maxY - minY) / 2, 0.5);
        var mid = new Point((minX + maxX) / 2, (minY + maxY) / 2);
        if (Math.Max(hx, hy) > MaxView) { hx = hy = MaxView; mid = new Point(0, 0); }
        double half = Math.Max(hx, hy), scale = Math.Min(rect.Width * 0.45 / hx, rect.Height * 0.45 / hy);
        Point P(Point au) => new(rect.Width / 2 + (au.X - mid.X) * scale, rect.Height / 2 - (au.Y - mid.Y) * scale);

        if (_showSectors)
        {
            foreach (var (pts, _, no) in _sectors.Append((_cur, 0.0, _sectorNo)))
            {
                if (pts.Count < 2) continue;
                var g = new StreamGeometry();
                using (var ctx = g.Open())
                {
                    ctx.BeginFigure(P(new Point(0, 0)), true, true);
                    ctx.PolyLineTo(pts.Select(P).ToList(), true, true);
                }
                g.Freeze();
                var col = no % 2 == 0 ? Accent : Color.FromRgb(0xA7, 0x8B, 0xFA);
                dc.DrawGeometry(S(A(col, no == _sectorNo ? 0.12 : 0.22)), Pn(A(col, 0.4), 0.8), g);
            }
        }

        // The trail fades towards its old end, drawn in eight pieces.
        int chunk = Math.Max(2, _trail.Count / 8 + 1);
        for (int i = 0; i < _trail.Count - 1; i += chunk - 1)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(P(_trail[i]), false, false);
                ctx.PolyLineTo(_trail.Skip(i + 1).Take(chunk - 1).Select(P).ToList(), true, true);
            }
            g.Freeze();
            dc.DrawGeometry(null, Pn(A(Accent, 0.2 + 0.6 * (i + chunk) / _trail.Count), 1.5), g);
        }

        var star = P(new Point(0, 0));
        var sc = StarPhysics.ColorFromTemperature(StarPhysics.SunTemperature * Math.Pow(_mass, 0.5));
        double sr = Math.Max(4, StarRadius * scale);
        var glow = new RadialGradientBrush(A(sc, 0.45), A(sc, 0));
        glow.Freeze();
        dc.DrawEllipse(glow, null, star, sr * 3, sr * 3);
        dc.DrawEllipse(S(sc), null, star, sr, sr);

        // Arrows: velocity as the way travelled in a time τ, force as the fall in τ, with τ tied to
        // the view so a circular orbit gets arrows about a third of the radius long.
        var pl = P((Point)_p);
        double tau = 0.35 * Math.Sqrt(half * half * half / GM);
        double r = _p.Length, cap = 0.45 * half * scale;
        if (!_crashed)
        {
            Arrow(dc, pl, new Vector(_v.X, -_v.Y), Math.Min(cap, _v.Length * tau * scale), Velocity);
            Arrow(dc, pl, new Vector(-_p.X, _p.Y), Math.Min(Math.Min(cap, 0.7 * r * scale), 2 * GM / (r * r) * tau * tau * scale), Force);
        }
        dc.DrawEllipse(S(_crashed ? Force : Color.FromRgb(0x9F, 0xD8, 0xFF)), null, pl, 5, 5);

        var sv = CultureInfo.GetCultureInfo("sv-SE");
        Arrow(dc, new Point(12, 19), new Vector(1, 0), 20, Force);
        Arrow(dc, new Point(12, 37), new Vector(1, 0), 20, Velocity);
        dc.DrawText(T("Gravitationskraft", 12, Force, true), new Point(38, 10));
        dc.DrawText(T("Hastighet", 12, Velocity, true), new Point(38, 28));
        dc.DrawText(T("t = " + _t.ToString("0.00", sv) + " år", 12, Muted), new Point(12, 46));
        if (_showSectors) dc.DrawText(T("Varje färgad yta sveps på 1/12 år", 12, Accent), new Point(12, 64));
        if (_crashed)
        {
            var ft = T("Planeten störtade in i stjärnan", 14, Force, true);
            dc.DrawText(ft, new Point(star.X - ft.Width / 2, star.Y + sr + 10));
        }

        // Scale bar: a round number of AU about a fifth of the width.
        double au = Math.Pow(10, Math.Floor(Math.Log10(rect.Width / 5 / scale)));
        foreach (var m in new[] { 5.0, 2.0 }) if (au * m * scale <= rect.Width / 5) { au *= m; break; }
        double x0 = 14, y0 = rect.Height - 16;
        dc.DrawLine(Pn(Muted, 1.5), new Point(x0, y0), new Point(x0 + au * scale, y0));
        dc.DrawText(T(au.ToString("0.###", sv) + " AU", 11, Muted), new Point(x0, y0 - 18));
    }

    private static void Arrow(DrawingContext dc, Point from, Vector dir, double len, Color c)
    {
        if (len < 4 || dir.Length == 0) return;
        dir.Normalize();
        var to = from + dir * len;
        var side = new Vector(-dir.Y, dir.X);
        var pen = Pn(c, 2.5);
        dc.DrawLine(pen, from, to);
        dc.DrawLine(pen, to, to - dir * 9 + side * 5);
        dc.DrawLine(pen, to, to - dir * 9 - side * 5);
    }
}
