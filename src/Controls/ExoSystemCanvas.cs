using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Astronomy.Astro;
using Astronomy.Views;

namespace Astronomy.Controls;

/// <summary>
/// Den valda exoplanetens system sett uppifrån: stjärnan i sin färg, alla kända planeter i sina
/// banor i skala, den beboeliga zonen och solsystemets banor streckade som jämförelse.
/// </summary>
public sealed class ExoSystemCanvas : FrameworkElement
{
    private static readonly CultureInfo Sv = new("sv-SE");
    private static readonly Color Accent = Color.FromRgb(0x22, 0xD3, 0xEE), Muted = Color.FromRgb(0x8E, 0x99, 0xB8);
    private static readonly (string Name, double Au)[] Solar =
    {
        ("Merkurius", 0.387), ("Venus", 0.723), ("Jorden", 1.0), ("Mars", 1.524),
        ("Jupiter", 5.203), ("Saturnus", 9.537), ("Uranus", 19.19), ("Neptunus", 30.07),
    };

    private Exoplanet? _p;
    private List<Exoplanet> _system = [];

    public ExoSystemCanvas() => ClipToBounds = true;

    /// <summary>Visar planetens system, med planeten markerad.</summary>
    public void Show(Exoplanet p)
    {
        _p = p;
        _system = ExoplanetCatalog.SystemOf(p).OrderBy(x => double.IsNaN(x.A) ? double.MaxValue : x.A).ToList();
        InvalidateVisual();
    }

    private static Color A(Color c, double a) => Color.FromArgb((byte)(Math.Clamp(a, 0, 1) * 255), c.R, c.G, c.B);
    private static Brush S(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Pen Pn(Color c, double w, bool dash = false) { var p = new Pen(S(c), w); if (dash) p.DashStyle = DashStyles.Dash; p.Freeze(); return p; }
    private FormattedText T(string s, double size, Color c, bool bold = false)
        => new(s, Sv, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
               size, S(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);

    private static string Au(double a) => a.ToString(a < 0.1 ? "0.###" : a < 10 ? "0.##" : "N0", Sv) + " AU";

    protected override void OnRender(DrawingContext dc)
    {
        var b = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(S(Color.FromRgb(0x03, 0x05, 0x0C)), null, b);
        if (_p == null || b.Width < 150 || b.Height < 150) return;

        var star = _p;
        var known = _system.Where(x => !double.IsNaN(x.A) && x.A > 0).ToList();
        var (hzIn, hzOut) = star.HabitableZone;
        var head = $"{star.Star} · {(star.StarSpect.Length > 0 ? star.StarSpect + " · " : "")}" +
                   (double.IsNaN(star.StarTeff) ? "" : star.StarTeff.ToString("N0", Sv) + " K · ") +
                   (_system.Count == 1 ? "1 känd planet" : $"{_system.Count} kända planeter");
        dc.DrawText(T(head, 14, Colors.White, true), new Point(12, 10));
        dc.DrawText(T(_p.Name + " · " + _p.Summary, 11.5, Muted), new Point(12, 32));

        var c = new Point(b.Width / 2, b.Height / 2 + 16);
        double R = Math.Min(b.Width, b.Height - 80) / 2 - 14;

        // The view spans the planets and, when known, the habitable zone. A spread of more than
        // 20× between the innermost orbit and the edge switches to a log scale, or the inner
        // planets would vanish into the star.
        double hi = known.Count > 0 ? known.Max(x => x.A) : 1;
        if (!double.IsNaN(hzOut)) hi = Math.Max(hi, hzOut);
        hi *= 1.1;
        double lo = known.Count > 0 ? known.Min(x => x.A) : hi / 10;
        if (!double.IsNaN(hzIn)) lo = Math.Min(lo, hzIn);
        bool log = hi / lo > 20;
        double starAu = (double.IsNaN(star.StarRadius) ? 1 : star.StarRadius) * 0.00465;
        double lo0 = lo / 2, r0 = 16;
        double Rp(double a) => log ? r0 + Math.Max(0, Math.Log10(a / lo0)) / Math.Log10(hi / lo0) * (R - r0) : a / hi * R;

        // Beboelig zon
        if (!double.IsNaN(hzIn))
        {
            double ri = Rp(hzIn), ro = Rp(hzOut);
            dc.DrawEllipse(null, Pn(A(Color.FromRgb(0x3C, 0xC8, 0x6E), 0.22), ro - ri), c, (ri + ro) / 2, (ri + ro) / 2);
            var t = T("Beboelig zon", 11, A(Color.FromRgb(0x7C, 0xE8, 0x9E), 0.9));
            dc.DrawText(t, new Point(c.X - t.Width / 2, c.Y + (ri + ro) / 2 - t.Height / 2));
        }

        // Solsystemets banor som jämförelse
        int shown = 0;
        foreach (var (name, au) in Solar)
        {
            if (au > hi || (log && au < lo0)) continue;
            double r = Rp(au);
            dc.DrawEllipse(null, Pn(A(Color.FromRgb(0xFA, 0xCC, 0x15), 0.45), 1, true), c, r, r);
            var t = T(name, 10.5, A(Color.FromRgb(0xFA, 0xCC, 0x15), 0.7));
            dc.DrawText(t, new Point(c.X + r * 0.707 + 3, c.Y - r * 0.707 - t.Height));
            shown++;
        }

        // Stjärnan: i skala när den syns, annars en liten skiva
        var sc = StarPhysics.ColorFromTemperature(double.IsNaN(star.StarTeff) ? StarPhysics.SunTemperature : star.StarTeff);
        double rs = log ? 9 : Math.Clamp(starAu / hi * R, 6, R * 0.6);
        var glow = new RadialGradientBrush(A(sc, 0.5), A(sc, 0));
        glow.Freeze();
        dc.DrawEllipse(glow, null, c, rs * 2.4, rs * 2.4);
        var disc = new RadialGradientBrush(Colors.White, sc) { GradientOrigin = new Point(0.45, 0.45) };
        disc.Freeze();
        dc.DrawEllipse(disc, null, c, rs, rs);

        // Planeterna, spridda med gyllene vinkeln så att etiketterna inte hamnar på varandra
        for (int i = 0; i < known.Count; i++)
        {
            var p = known[i];
            bool sel = p == _p;
            double e = double.IsNaN(p.Ecc) || log ? 0 : Math.Min(p.Ecc, 0.95);
            double ra = Rp(p.A), rb = ra * Math.Sqrt(1 - e * e), ang = 0.6 + i * 2.39996;
            dc.DrawEllipse(null, Pn(sel ? A(Accent, 0.9) : A(Colors.White, 0.3), sel ? 1.6 : 1), new Point(c.X - ra * e, c.Y), ra, rb);
            var pos = new Point(c.X + ra * (Math.Cos(ang) - e), c.Y - rb * Math.Sin(ang));
            double lr = ExoplanetsView.LabelRadius(p);
            double size = double.IsNaN(lr) ? 3.5 : Math.Clamp(2.5 + 1.6 * Math.Sqrt(lr), 3, 11);
            dc.DrawEllipse(p.KindBrush, Pn(Colors.Black, 1), pos, size, size);
            string label = p.Name.StartsWith(p.Star, StringComparison.Ordinal) && p.Name.Length > p.Star.Length ? p.Name[p.Star.Length..].Trim() : p.Name;
            if (sel)
            {
                dc.DrawEllipse(null, Pn(Accent, 2), pos, size + 5, size + 5);
                var t = T($"{p.Name} · {Au(p.A)}", 12.5, Colors.White, true);
                dc.DrawText(t, new Point(Math.Min(pos.X + size + 8, b.Width - t.Width - 4), pos.Y - t.Height / 2));
            }
            else
                dc.DrawText(T(label, 11, A(Colors.White, 0.75)), new Point(pos.X + size + 3, pos.Y - size - 8));
        }

        // Skalanteckning
        var notes = new List<string>();
        if (log)
        {
            notes.Add("Logaritmisk skala: avståndet till stjärnan växer tiofalt för varje steg utåt.");
            for (double d = Math.Pow(10, Math.Ceiling(Math.Log10(lo0))); d < hi; d *= 10)
            {
                double x = c.X + Rp(d);
                dc.DrawLine(Pn(A(Muted, 0.7), 1), new Point(x, c.Y - 4), new Point(x, c.Y + 4));
                var t = T(Au(d), 10, Muted);
                dc.DrawText(t, new Point(x - t.Width / 2, c.Y + 6));
            }
        }
        else
        {
            // Scale bar: the largest 1-2-5 step that is at most a quarter of the view.
            double step = new[] { 1.0, 2, 5 }.SelectMany(m => Enumerable.Range(-4, 8).Select(k => m * Math.Pow(10, k)))
                                             .Where(v => v <= hi / 4).DefaultIfEmpty(hi / 4).Max();
            double w = Rp(step), y = b.Height - 36;
            dc.DrawLine(Pn(Colors.White, 2), new Point(12, y), new Point(12 + w, y));
            dc.DrawText(T(Au(step), 11, Colors.White, true), new Point(18 + w, y - 8));
        }
        if (shown == 0 && hi < Solar[0].Au) notes.Add($"Hela bilden ryms innanför Merkurius bana ({Au(Solar[0].Au)}).");
        notes.Add("Streckat: solsystemets banor. Planeterna är förstorade.");
        if (known.Count < _system.Count) notes.Add($"{_system.Count - known.Count} planet(er) med okänd bana visas inte.");
        var note = T(string.Join("\n", notes), 11, Muted);
        note.MaxTextWidth = b.Width - 24;
        dc.DrawText(note, new Point(12, b.Height - 12 - note.Height - (log ? 0 : 34)));
    }
}
