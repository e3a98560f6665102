using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Astronomy.Controls;

/// <summary>
/// Big Bang-tidslinjen: universums epoker på en logaritmisk tidsaxel från Planck-tiden till
/// i dag. Ett klick väljer en epok.
/// </summary>
public sealed class TimelineCanvas : CosmosCanvasBase
{
    private const double Year = 3.156e7;   // s, samma år som CosmosView.FormatTime räknar med
    // Log10 of the axis ends in seconds: 10^-44 s to 10^18 s (today is 4.4·10^17 s).
    private const double LogMin = -44, LogMax = 18;
    private const double Left = 50;

    /// <summary>Epokerna i tidsordning. CosmosView känner igen fyra av namnen exakt.</summary>
    public static IReadOnlyList<CosmicEpoch> Epochs { get; } =
    [
        new(1e-43, "Planck-tiden", "≈ 10³² K",
            "Så tidigt som dagens fysik når. Alla fyra naturkrafter kan ha varit en enda, och det saknas en teori som förenar gravitationen med kvantmekaniken."),
        new(1e-32, "Inflationen", "≈ 10²⁷ K",
            "På en bråkdel av en sekund växte rymden minst 10²⁶ gånger. Små kvantskakningar blåstes upp till de ojämnheter som senare blev galaxer."),
        new(1e-5, "Protoner och neutroner bildas", "≈ 2 · 10¹² K",
            "Kvarkar och gluoner hade flutit fritt i en het soppa. När temperaturen sjönk låstes kvarkarna ihop tre och tre till protoner och neutroner."),
        new(10, "Materien blir kvar", "≈ 3 · 10⁹ K",
            "Elektroner och positroner förintade varandra och fyllde rymden med ljus. Ett litet överskott av materia blev kvar – av det består allt vi ser i dag."),
        new(180, "De första atomkärnorna", "≈ 10⁹ K",
            "Protoner och neutroner slogs ihop till helium och lite deuterium och litium. Efter ungefär 20 minuter var det för kallt och glest för fler kärnreaktioner: en fjärdedel av massan var helium, resten väte."),
        new(380_000 * Year, "Universum blir genomskinligt", "≈ 3 000 K",
            "Elektronerna fångades in av kärnorna till neutrala atomer, och ljuset kunde för första gången färdas fritt. Det ljuset ser vi i dag som den kosmiska bakgrundsstrålningen."),
        new(180e6 * Year, "De första stjärnorna", "≈ 60 K",
            "Efter de mörka tidsåldrarna hade gravitationen samlat gasen i klumpar av mörk materia. De första stjärnorna var jättar av rent väte och helium, och deras supernovor skapade de första tyngre grundämnena."),
        new(500e6 * Year, "Galaxerna tar form", "≈ 30 K",
            "Stjärnor samlades i små galaxer som krockade och växte. Deras ultravioletta ljus joniserade gasen mellan galaxerna igen. James Webb-teleskopet ser galaxer från bara 300 miljoner år efter Big Bang."),
        new(7.7e9 * Year, "Expansionen börjar accelerera", "≈ 4,4 K",
            "Materien har glesnat så mycket att den mörka energin tar över, och expansionen går från att bromsas till att accelerera."),
        new(9.2e9 * Year, "Solsystemet bildas", "≈ 3,9 K",
            "Ett gasmoln i Vintergatans skiva, berikat av tidigare stjärngenerationer, föll ihop till solen och planeterna för 4,6 miljarder år sedan."),
        new(13.8e9 * Year, "I dag", "2,725 K",
            "Universum är 13,8 miljarder år gammalt och bakgrundsstrålningen har svalnat till 2,725 K. Expansionen fortsätter och blir allt snabbare."),
    ];

    private int _selected;
    private readonly Rect[] _hit = new Rect[Epochs.Count];

    /// <summary>Vald epok, ett index i Epochs. Börjar på den första.</summary>
    public int Selected => _selected;
    public event Action<int>? SelectionChanged;

    private static double Frac(double seconds) => (Math.Log10(seconds) - LogMin) / (LogMax - LogMin);

    protected override void OnRender(DrawingContext dc)
    {
        var b = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(Back, null, b);
        if (b.Width < 200 || b.Height < 200) return;

        double left = Left, width = b.Width - Left - 30, axisY = b.Height * 0.5;
        double X(double s) => left + Frac(s) * width;

        dc.DrawText(T("Från Big Bang till i dag", 18, Colors.White, true), new Point(left, 16));
        dc.DrawText(T("Logaritmisk tidsaxel: varje streck är tio gånger längre tid än det förra. Klicka på en epok.", 12, Muted), new Point(left, 42));

        // Temperaturkurvan: T = 1,5·10¹⁰ K / √(t/s) while radiation dominates, then T ∝ t^(-2/3).
        // The switch at 1.3·10¹² s (≈ 41 000 years) makes the curve end at 2.725 K today.
        double top = 80, bottom = b.Height - 30;
        double TY(double logT) => bottom - logT / 33 * (bottom - top);
        var curve = new StreamGeometry();
        using (var g = curve.Open())
            for (double lt = LogMin + 1; lt <= Math.Log10(Epochs[^1].Seconds); lt += 0.25)
            {
                double logT = lt < 12.11 ? 10.18 - lt / 2 : 4.12 - (lt - 12.11) * 2 / 3;
                var p = new Point(left + (lt - LogMin) / (LogMax - LogMin) * width, TY(logT));
                if (lt == LogMin + 1) g.BeginFigure(p, false, false); else g.LineTo(p, true, false);
            }
        curve.Freeze();
        var warm = Color.FromRgb(0xFF, 0x9A, 0x50);
        dc.DrawGeometry(null, Pn(A(warm, 0.3), 1.5), curve);
        foreach (var (lg, label) in new[] { (30, "10³⁰ K"), (20, "10²⁰ K"), (10, "10¹⁰ K"), (0, "1 K") })
            dc.DrawText(T(label, 10.5, A(warm, 0.6)), new Point(4, TY(lg) - 7));
        dc.DrawText(T("Temperatur", 11, A(warm, 0.7)), new Point(left + 8, TY(31) - 18));

        // The band cools from white-hot through red to the dark ages after the universe turned
        // transparent, then lights up faintly with the first stars.
        double fRec = Frac(Epochs[5].Seconds);
        var band = new LinearGradientBrush(new GradientStopCollection
        {
            new(Colors.White, 0), new(Color.FromRgb(0xFF, 0xE0, 0x8A), 0.45), new(Color.FromRgb(0xFF, 0x8C, 0x3C), 0.8),
            new(Color.FromRgb(0xB4, 0x32, 0x1E), fRec), new(Color.FromRgb(0x0A, 0x0F, 0x28), fRec + 0.01),
            new(Color.FromRgb(0x28, 0x3C, 0x78), 1),
        }, 0);
        band.Freeze();
        dc.DrawRoundedRectangle(band, null, new Rect(left, axisY - 7, width, 14), 7, 7);

        // Tidsmarkeringar
        foreach (var (s, label) in new (double, string)[] { (1e-40, "10⁻⁴⁰ s"), (1e-30, "10⁻³⁰ s"), (1e-20, "10⁻²⁰ s"),
                     (1e-10, "10⁻¹⁰ s"), (1, "1 s"), (Year, "1 år"), (1e6 * Year, "1 miljon år"), (1e9 * Year, "1 miljard år") })
        {
            double x = X(s);
            dc.DrawLine(Pn(A(Muted, 0.6), 1), new Point(x, axisY + 9), new Point(x, axisY + 15));
            var t = T(label, 10.5, Muted);
            // The last two ticks sit close together, so "1 miljard år" goes on a second row.
            dc.DrawText(t, new Point(x - t.Width / 2, axisY + (s > 1e15 ? 30 : 16)));
        }

        // Labels are spread evenly over the width and alternate above and below the axis; a
        // leader line joins each to its true place on the log axis.
        int n = Epochs.Count;
        double slot = width / n;
        for (int i = 0; i < n; i++)
        {
            var ep = Epochs[i];
            bool sel = i == _selected, above = i % 2 == 0;
            double x = X(ep.Seconds), lx = left + slot * (i + 0.5);
            var t = T(ep.Name, 12.5, sel ? Colors.White : A(Colors.White, 0.7), sel);
            t.MaxTextWidth = slot * 1.9;
            t.TextAlignment = TextAlignment.Center;
            double ly = above ? axisY - 58 - t.Height : axisY + 62;
            var anchor = new Point(lx, above ? ly + t.Height + 2 : ly - 2);
            dc.DrawLine(Pn(sel ? Accent : A(Muted, 0.5), sel ? 1.5 : 1), new Point(x, axisY + (above ? -8 : 8)), anchor);
            dc.DrawText(t, new Point(lx - t.MaxTextWidth / 2, ly));
            dc.DrawEllipse(S(sel ? Accent : Colors.White), Pn(Colors.Black, 1.5), new Point(x, axisY), sel ? 7 : 4.5, sel ? 7 : 4.5);
            _hit[i] = new Rect(lx - t.Width / 2 - 4, ly - 4, t.Width + 8, t.Height + 8);
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        double left = Left, width = ActualWidth - Left - 30, axisY = ActualHeight * 0.5;
        // On the axis band the nearest epoch is taken; elsewhere the click must hit a label.
        int i = Math.Abs(p.Y - axisY) < 12
            ? Enumerable.Range(0, Epochs.Count).MinBy(k => Math.Abs(left + Frac(Epochs[k].Seconds) * width - p.X))
            : Array.FindIndex(_hit, r => r.Contains(p));
        if (i < 0 || i == _selected) return;
        _selected = i;
        InvalidateVisual();
        SelectionChanged?.Invoke(i);
    }
}
