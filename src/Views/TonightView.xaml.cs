/*
 * Builds the "tonight" sky summary for the city in the app settings, as a stack of cards and rows
 * inside Host. Build does the work: it computes a TonightPlan and the visible ISS passes off the
 * UI thread, then fills cards for darkness and the moon, then one section per object group. The
 * cloud card is added empty and filled later by FillWeatherAsync. Every asynchronous continuation
 * compares its captured run number with _runId, so only the newest run writes to the view. Each
 * row has a button that hands its time and target to MainWindow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Astronomy.Astro;
using Astronomy.Services;

namespace Astronomy.Views;

public partial class TonightView : UserControl
{
    static readonly CultureInfo Sv = new CultureInfo("sv-SE");

    /// <summary>
    /// Run counter. Build increments it on each call, and any awaited work whose captured id no
    /// longer matches drops its result.
    /// </summary>
    int _runId = 0;
    /// <summary>
    /// Key of the last build, in the form city|local hour. Showing the view again rebuilds only
    /// when the city or the hour has changed since then.
    /// </summary>
    private string _builtFor = "";

    public TonightView()
    {
        InitializeComponent();
        // The first build happens on Loaded. Later builds come from the visibility handler or the
        // refresh button.
        Loaded += (_, _) => Build();
        IsVisibleChanged += (_, _) =>
        {
            // Beräkningarna (och nätförfrågan efter molnen) ska bara göras om när
            // vyn ska visas – inte när appen startar.
            if (IsVisible &&
                _builtFor != $"{AppSettings.Current.City}|{DateTime.Now:yyyyMMddHH}")
            {
                Build();
            }
        };
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Build();

    /// <summary>
    /// Expects a UTC time and shows it as a local 24-hour clock time with the Swedish culture, e.g.
    /// 21:05.
    /// </summary>
    static string LocalTime(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.Local).ToString("HH:mm", Sv);

    async void Build()
    {
        // Claiming the id before the first await lets later checks tell whether a newer Build has
        // started in the meantime.
        int id = ++_runId;
        var city = Cities.Find(AppSettings.Current.City);
        // The key is recorded at the start, not on success, so a failed run is not retried by
        // visibility changes within the same hour.
        _builtFor = $"{city.Name}|{DateTime.Now:yyyyMMddHH}";
        TitleText.Text = "I kväll i " + city.Name;
        SubText.Text = "Räknar fram kvällens himmel …";
        // Clearing Host here means a superseded run's cards are already detached, even if its
        // weather fill finishes later.
        Host.Children.Clear();

        // Hämtningarna görs i bakgrunden och väntas inte in här.
        SmallBodyService.Instance.EnsureLoadedAsync();
        SatelliteService.Instance.EnsureLoadedAsync();

        DateTime now = DateTime.UtcNow;

        List<SatPass> iss = new List<SatPass>();
        TonightPlan plan;
        try
        {
            var frame = new SkyFrame(now, city.Lat, city.Lon);
            // Comet states use whatever SmallBodyService holds at this moment, because the load
            // started just above is not awaited.
            var comets = SmallBodyService.Instance.All.Select(b => b.State(frame)).ToList();
            plan = await Task.Run(() => TonightPlanner.Compute(city, now, comets));

            // Synliga ISS-passager från två timmar före mörkret till en timme efter det,
            // sökt ett dygn framåt eftersom kvällens sista passage ofta infaller efter midnatt.
            var issSat = SatelliteService.Instance.Iss;
            if (issSat != null)
            {
                // The pass search starts two hours before dark and spans one day. Only passes that
                // are visible and whose highest point comes before an hour after dark's end are
                // kept.
                iss = await Task.Run(() =>
                    SatelliteService.Passes(issSat, plan.DarkStartUtc.AddHours(-2), 1, city)
                        .Where(p => p.Visible && p.MaxUtc < plan.DarkEndUtc.AddHours(1)).ToList());
            }
        }
        catch (Exception ex)
        {
            // Errors from the planner or the pass search end the run. The message is shown only if
            // this run is still the current one.
            if (id == _runId) SubText.Text = "Kvällen kunde inte räknas ut: " + ex.Message;
            return;
        }
        // Checked only after both awaits, so a superseded run leaves the panel to the newer run;
        // the exception path above checks it too.
        if (id != _runId) return;

        var dark0 = TimeZoneInfo.ConvertTimeFromUtc(plan.DarkStartUtc, TimeZoneInfo.Local);
        // The sv-SE day name is formatted in lowercase, so its first character is upper-cased and
        // the rest appended.
        SubText.Text = $"{char.ToUpper(dark0.ToString("dddd d MMMM", Sv)[0])}" +
                       $"{dark0.ToString("dddd d MMMM", Sv).Substring(1)} · mörkt {LocalTime(plan.DarkStartUtc)}–{LocalTime(plan.DarkEndUtc)} ({plan.DarkKind})";

        // Mörkret och månen
        var top = new WrapPanel();
        top.Children.Add(Card("MÖRKER", LocalTime(plan.DarkStartUtc) + " – " + LocalTime(plan.DarkEndUtc), plan.DarkKind, 260));

        // The checks run in order and the first match wins. For example, a 70 % lit moon that
        // stays below the horizon all through the dark hours gets the "under the horizon" text,
        // not the bright-moon one.
        string moonText = plan.MoonMaxAltInDark < 0 ? "Månen är under horisonten hela natten – perfekt för svaga objekt." :
            plan.MoonUpFraction < 0.25 ? "Månen står uppe bara en kort stund när det är mörkt – resten av natten är himlen mörk." :
            plan.MoonIllum > 0.6 ? "Ljus måne som bleker svaga nebulosor och galaxer. Planeter, månen själv och ljusa stjärnhopar går bra." :
            plan.MoonIllum > 0.25 ? "Halvmåne – svaga galaxer blir svåra medan den står uppe." : "Smal måne som stör lite.";
        // Either moon time can be null, and then its part is left out. The card may then show only
        // rise, only set, or neither.
        string rise = plan.MoonUpUtc is { } mu ? "upp " + LocalTime(mu) + " " : "";
        string set = plan.MoonDownUtc is { } md ? "ned " + LocalTime(md) : "";
        top.Children.Add(Card("MÅNEN", (plan.MoonIllum * 100).ToString("0", Sv) + " % belyst " + rise + set, moonText, 340));

        // Vädret kommer i ett eget spår – molnen är det som oftast avgör om det
        // lönar sig att gå ut, men det får inte fördröja planerna.
        var weatherCard = Card("MOLN", "Hämtar prognos …", "", 520);
        top.Children.Add(weatherCard);
        Host.Children.Add(top);
        // Not awaited, so the sections below are laid out while the forecast loads. The run id
        // lets it skip filling a card that has been discarded.
        FillWeatherAsync(weatherCard, city, plan, id);

        Section("PLANETER", "Planeterna som står över horisonten när det är mörkt.", plan.Planets);

        // ISS – en enstaka, snabbrörlig sak som alltid är värd att visa.
        Section("ISS", "", new List<TonightItem>());
        if (iss.Count == 0)
        {
            // A null ISS satellite means the data is not loaded yet. That is a different message
            // from "loaded, but no visible pass".
            Host.Children.Add(Muted(SatelliteService.Instance.Iss == null
                ? "Satellitdata har inte hämtats ännu."
                : "Ingen synlig passage av ISS i kväll."));
        }
        foreach (SatPass p in iss)
        {
            // When the pass has no visible-from or visible-to time, the pass start and end are
            // shown instead.
            Host.Children.Add(Row("Rymdstationen ISS",
                $"syns {LocalTime(p.VisibleFromUtc ?? p.StartUtc)}–{LocalTime(p.VisibleToUtc ?? p.EndUtc)}, högst {p.MaxAlt.ToString("0", Sv)}° kl. {LocalTime(p.MaxUtc)}",
                $"från {TonightPlanner.Direction(p.StartAz)} mot {TonightPlanner.Direction(p.EndAz)} · ljusstyrka {p.BestMagnitude.ToString("0.0", Sv)}",
                p.MaxUtc, new SkySelection(null, null, null, null, p.Sat, null)));
        }

        // The comet section appears only when the plan has comets. The other sections always
        // appear, with "Inget i kväll." when empty.
        if (plan.Comets.Count > 0)
        Section("KOMETER OCH DVÄRGPLANETER", "Ljusare än magnitud 11 och högt nog på himlen.", plan.Comets);
        Section("LJUSA STJÄRNOR", "Lätta att hitta – bra att börja med.", plan.Stars);
        Section("I KIKARE OCH TELESKOP", "Messierobjekt som står högt i kväll, ljusast först.", plan.DeepSky);
    }

    /// <summary>Hämtar molnprognosen och skriver in den i Moln-kortet.</summary>
    private async Task FillWeatherAsync(Border card, City city, TonightPlan plan, int id)
    {
        var (clouds, source) = await WeatherService.GetCloudsAsync(city);
        if (id != _runId) return;

        // The card is rebuilt in place. This relies on Card making a Border whose child is a
        // StackPanel.
        var cardPanel = (StackPanel)card.Child;
        cardPanel.Children.Clear();
        cardPanel.Children.Add(new TextBlock
        { Text = "MOLN", Style = (Style)FindResource("Label"), Margin = new Thickness(0, 0, 0, 6) });

        // The same window as the ISS search, two hours before dark to one hour after, so the bars
        // also show the evening lead-in.
        var window = clouds.Where(h => h.Utc >= plan.DarkStartUtc.AddHours(-2) &&
                                       h.Utc <= plan.DarkEndUtc.AddHours(1)).ToList();
        // An empty forecast means the fetch failed. A non-empty forecast with no hours in the
        // window means it does not reach tonight.
        if (window.Count == 0)
        {
            cardPanel.Children.Add(new TextBlock
            {
                Text = clouds.Count == 0
                    ? "Prognosen kunde inte hämtas (kräver internet)."
                    : "Prognosen räcker inte till i kväll.",
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        var dark = window.Where(h => h.Utc >= plan.DarkStartUtc && h.Utc <= plan.DarkEndUtc).ToList();
        // The average uses only dark hours when there are any, and otherwise falls back to the
        // whole window.
        double avg = dark.Count > 0 ? dark.Average(h => h.CloudPct) : window.Average(h => h.CloudPct);

        // Längsta sammanhängande klara stund under mörkret.
        DateTime? best = null, bestEnd = null, cur = null;
        TimeSpan bestLength = TimeSpan.Zero;
        // Each hour under 30 % cloud extends the current run, which counts its start hour plus
        // one, and any other hour ends it. Example: 20, 21, 22, 23 UTC at 20, 10, 50, 5 % gives a
        // run of 20–22 (two hours), which beats the one-hour run at 23.
        foreach (var h in dark)
        {
            if (h.CloudPct < 30)
            {
                cur ??= h.Utc;
                if (h.Utc - cur.Value + TimeSpan.FromHours(1) > bestLength)
                {
                    bestLength = h.Utc - cur.Value + TimeSpan.FromHours(1);
                    best = cur; bestEnd = h.Utc + TimeSpan.FromHours(1);
                }
            }
            else cur = null;
        }

        // A clear stretch counts only if it lasts at least two hours. Otherwise the dark-hour
        // average picks the text, with thresholds at 40 and 75 %.
        string verdict = best != null && bestLength >= TimeSpan.FromHours(2)
            ? "Klart " + LocalTime(best.Value) + "–" + LocalTime(bestEnd!.Value)
            : avg < 40 ? "Växlande molnighet"
            : avg < 75 ? "Mest molnigt – kanske glimtar"
            : "Mulet – en kväll för Flyg dit";

        cardPanel.Children.Add(new TextBlock
        {
            Text = verdict, FontSize = 17, FontWeight = FontWeights.SemiBold
        });

        var bars = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0), Height = 70 };
        foreach (var h in window)
        {
            bool inDark = h.Utc >= plan.DarkStartUtc && h.Utc <= plan.DarkEndUtc;
            var col = new StackPanel { Width = 26, Margin = new Thickness(0, 0, 2, 0) };
            // Bars share a 50 px column, with a spacer above so they line up at the bottom. 100 %
            // fills the column, and very low cover is held at a minimum of 2 px so the hour stays
            // visible.
            double barH = Math.Max(2, h.CloudPct / 100 * 50);
            // Green under 30 %, amber under 70 %, grey above. Hours outside the dark span use
            // alpha 110 instead of full opacity.
            var c = h.CloudPct < 30 ? Color.FromRgb(52, 211, 153) : h.CloudPct < 70 ? Color.FromRgb(251, 191, 36) : Color.FromRgb(148, 163, 184);
            col.Children.Add(new Border { Height = 50 - barH });
            col.Children.Add(new Border
            {
                Height = barH,
                Background = new SolidColorBrush(Color.FromArgb(inDark ? (byte)255 : (byte)110, c.R, c.G, c.B)),
                CornerRadius = new CornerRadius(3, 3, 0, 0),
                ToolTip = $"{LocalTime(h.Utc)}: {h.CloudPct.ToString("0", Sv)} % moln" + (h.TempC is { } tc ? $", {tc.ToString("0", Sv)} °C" : "")
            });
            col.Children.Add(new TextBlock
            {
                Text = TimeZoneInfo.ConvertTimeFromUtc(h.Utc, TimeZoneInfo.Local).ToString("HH", Sv),
                FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = (Brush)FindResource("MutedBrush")
            });
            bars.Children.Add(col);
        }
        cardPanel.Children.Add(bars);

        // The temperature is taken from the first hour at or after dark starts. It may be null,
        // and then the temperature note is left out.
        double? temp = window.FirstOrDefault(h => h.Utc >= plan.DarkStartUtc)?.TempC;
        cardPanel.Children.Add(new TextBlock
        {
            Text = "Moln timme för timme (mörkare staplar = när det är mörkt). Prognos: " + source +
                   (temp is { } tt ? " · " + tt.ToString("0", Sv) + " °C när det blir mörkt – klä dig varmt" : ""),
            Style = (Style)FindResource("Muted"), FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
        });
    }

    private Border Card(string label, string big, string text, double width)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("Label"), Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(new TextBlock { Text = big, FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        // An empty third text adds no line, as with the cloud card before the forecast arrives.
        if (text.Length > 0)
            panel.Children.Add(new TextBlock { Text = text, Style = (Style)FindResource("Muted"), TextWrapping = TextWrapping.Wrap,
                                               Margin = new Thickness(0, 6, 0, 0), FontSize = 12.5 });
        return new Border
        {
            Style = (Style)FindResource("Card"), Child = panel, Width = width,
            Margin = new Thickness(0, 0, 14, 14), VerticalAlignment = VerticalAlignment.Stretch
        };
    }

    private TextBlock Muted(string text) =>
        new TextBlock { Text = text, Style = (Style)FindResource("Muted"),
                        Margin = new Thickness(4, 0, 0, 6), TextWrapping = TextWrapping.Wrap };

    private void Section(string label, string sub, List<TonightItem> items)
    {
        Host.Children.Add(new TextBlock
        {
            Text = label, Style = (Style)FindResource("Label"),
            Margin = new Thickness(4, 14, 0, 4)
        });
        if (sub.Length > 0) Host.Children.Add(Muted(sub));

        // "Inget i kväll." is shown for every empty section except the ISS heading.
        if (items.Count == 0 && label != "ISS") Host.Children.Add(Muted("Inget i kväll."));
        foreach (TonightItem it in items)
        {
            string when = $"bäst kl. {LocalTime(it.BestUtc)}, {it.BestAlt.ToString("0", Sv)}° högt i {TonightPlanner.Direction(it.BestAz)}";
            // Rise and set are appended only when the item has them.
            string extra = $"{it.Kind} · magnitud {it.Magnitude.ToString("0.0", Sv)} · syns med {it.See}" +
                           (it.RiseUtc is { } r ? " · går upp " + LocalTime(r) : "") +
                           (it.SetUtc is { } s ? " · går ned " + LocalTime(s) : "");
            Host.Children.Add(Row(it.Name, when, extra, it.BestUtc, it.Target));
        }
    }

    private Border Row(string name, string when, string extra, DateTime viewUtc, SkySelection target)
    {
        var panel = new DockPanel();

        var btn = new Button
        {
            Content = "Visa på himlen", Style = (Style)FindResource("ToolButton"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0)
        };
        // The row captures its own time and target, so the button opens the sky view at that
        // moment with that object selected.
        btn.Click += (_, _) => MainWindow.Instance.ShowSkyAt(viewUtc, target);
        // The button is docked right and added first, so the text panel added last fills the rest
        // of the DockPanel.
        DockPanel.SetDock(btn, Dock.Right);
        panel.Children.Add(btn);

        var inner = new StackPanel();
        var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
        line.Inlines.Add(new Run(name) { FontWeight = FontWeights.SemiBold });
        line.Inlines.Add(new Run("  " + when) { Foreground = (Brush)FindResource("GoodBrush") });
        inner.Children.Add(line);
        inner.Children.Add(new TextBlock { Text = extra, Style = (Style)FindResource("Muted"),
                                           FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        panel.Children.Add(inner);

        var border = new Border { Style = (Style)FindResource("Card"), Child = panel, Padding = new Thickness(14, 10, 14, 10),
                                  Margin = new Thickness(0, 0, 0, 8) };
        return border;
    }
}
