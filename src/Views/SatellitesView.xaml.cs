/*
 * Shows where the selected space station (ISS or Tiangong) is right now, and lists its passes over
 * the user's city for the next ten days. A one-second timer runs only while the view is visible
 * and calls UpdateNow, which redraws the map and the current-position table. UpdateAll also
 * refreshes the status text, the stations on the map and the pass list. It runs when the view is
 * shown, when the station changes, and each time SatelliteService raises Updated. Passes are
 * computed on a background task, and a counter drops results from runs that a newer run has
 * replaced.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Astronomy.Astro;
using Astronomy.Controls;
using Astronomy.Infrastructure;
using Astronomy.Services;

namespace Astronomy.Views;

/// <summary>
/// Satelliterna ISS och Tiangong: var de är nu, och om och när de syns just dit du bor. Sanningen
/// kommer från banelementen på CelesTrak (TLE), som räknas om varje gång du öppnar sidan – gamla
/// banor kan inte länge i förväg.
/// </summary>
public partial class SatellitesView : UserControl
{
    private static readonly CultureInfo Sv = new("sv-SE");

    /// <summary>
    /// Stays false until the constructor has finished wiring, so the SelectionChanged raised by
    /// setting SelectedIndex at construction does not trigger UpdateAll.
    /// </summary>
    private bool _ready;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Time of the last deep-info render; MinValue forces a render on the next UpdateNow.
    /// </summary>
    private DateTime _lastInfo = DateTime.MinValue;
    /// <summary>
    /// Remembers whether the deep-info section is expanded across re-renders; the renderer reports
    /// changes back through a callback.
    /// </summary>
    private bool _deepExpanded;
    /// <summary>
    /// Generation counter for ComputePasses; only the newest run may write to PassList.
    /// </summary>
    private int _passId;

    public SatellitesView()
    {
        InitializeComponent();
        StationBox.Items.Add("ISS");
        StationBox.Items.Add("Tiangong");
        StationBox.SelectedIndex = 0;
        _timer.Tick += (_, _) => UpdateNow();
        // BeginInvoke queues UpdateAll on this view's dispatcher, so the UI is touched from its
        // own thread whichever thread raises Updated.
        SatelliteService.Instance.Updated += () => Dispatcher.BeginInvoke(UpdateAll);
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                _timer.Start();
                // Not awaited; UpdateAll below shows whatever data exists now, and a later Updated
                // event redraws.
                SatelliteService.Instance.EnsureLoadedAsync();
                UpdateAll();
            }
            else
            {
                _timer.Stop();
            }
        };
        _ready = true;
    }

    /// <summary>
    /// Index 1 maps to Tiangong; every other index, including -1, falls back to ISS. The result is
    /// null while no data is loaded.
    /// </summary>
    private Sgp4? Selected => StationBox.SelectedIndex switch
    {
        1 => SatelliteService.Instance.Tiangong,
        _ => SatelliteService.Instance.Iss,
    };

    private City City => Cities.Find(AppSettings.Current.City);

    private void StationBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_ready) UpdateAll();
    }

    /// <summary>
    /// Forces a fresh download; the view picks up the new data through the Updated handler.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e) => SatelliteService.Instance.EnsureLoadedAsync(forceDownload: true);

    private void UpdateAll()
    {
        var svc = SatelliteService.Instance;
        StatusText.Text = svc.Status;
        // The map gets every loaded station, not only the selected one; null stations are filtered
        // out before the cast.
        Map.Stations = [.. new[] { svc.Iss, svc.Tiangong }.Where(s => s != null).Cast<Sgp4>()];
        Map.City = City;
        UpdateNow();
        ComputePasses();
    }

    private void UpdateNow()
    {
        Map.Utc = DateTime.UtcNow;
        Map.InvalidateVisual();
        var sat = Selected;
        // The table is rebuilt from scratch on every tick.
        NowHost.Children.Clear();
        if (sat == null)
        {
            NowHost.Children.Add(new TextBlock
            {
                Text = SatelliteService.Instance.Loading
                    ? "Hämtar satellitdata …"
                    : "Ingen satellitdata ännu. Programmet behöver internet första gången för att hämta banelementen från CelesTrak.",
                Style = (Style)FindResource("Muted"), FontSize = 13,
            });
            return;
        }
        var city = City;
        var look = SatelliteService.Look(sat, DateTime.UtcNow, city.Lat, city.Lon);
        if (look == null) return;
        // Values use Swedish formatting, e.g. SubLatDeg -12.34 becomes "12,3° S" with a comma
        // decimal and the hemisphere from the sign.
        var table = InfoRenderer.Table(new List<(string Label, string Value)>
        {
            ("Just nu över", $"{Math.Abs(look.SubLatDeg).ToString("0.0", Sv)}° {(look.SubLatDeg >= 0 ? "N" : "S")}, {Math.Abs(look.SubLonDeg).ToString("0.0", Sv)}° {(look.SubLonDeg >= 0 ? "O" : "V")}"),
            ("Höjd över jorden", $"{look.HeightKm.ToString("N0", Sv)} km"),
            ("Fart", $"{look.SpeedKmS.ToString("0.00", Sv)} km/s – ett varv på {sat.Tle.PeriodMinutes.ToString("0.0", Sv)} minuter"),
            ("Från " + city.Name, look.AltDeg > 0
                ? "över horisonten! " + look.AltDeg.ToString("0", Sv) + "° högt i " + AstroMath.CompassName(look.AzDeg)
                  + (look.Sunlit ? "" : " (i jordens skugga)")
                : "under horisonten (" + look.RangeKm.ToString("N0", Sv) + " km bort)"),
        });
        NowHost.Children.Add(table);
        // Den djupa informationen räknas om bara sällan.
        if ((DateTime.UtcNow - _lastInfo).TotalSeconds > 10)
        {
            // Deep info is rebuilt at most about every ten seconds. ComputePasses resets this
            // timestamp, so a new station or city shows on the next tick.
            _lastInfo = DateTime.UtcNow;
            var info = ObjectInfoBuilder.ForSatellite(look, city);
            // Rows are emptied before rendering, so InfoHost shows only the remaining parts of the
            // info.
            info.Rows.Clear();
            InfoRenderer.Render(InfoHost, info, _deepExpanded, v => _deepExpanded = v, null);
        }
    }

    /// <summary>
    /// async void, so every exception after the await is caught below rather than escaping to the
    /// dispatcher.
    /// </summary>
    private async void ComputePasses()
    {
        var sat = Selected;
        var city = City;
        // Example: switching station twice quickly starts runs 1 and 2. When run 1 finishes, 1 !=
        // 2, and its result is discarded.
        var id = ++_passId;
        PassList.Children.Clear();
        _lastInfo = DateTime.MinValue;
        PassesTitle.Text = "ÖVERFLYGNINGAR ÖVER " + city.Name.ToUpper(Sv) + " – 10 DYGN";
        if (sat == null) return;
        PassList.Children.Add(new TextBlock { Text = "Räknar …", Style = (Style)FindResource("Muted"), Margin = new Thickness(6) });
        try
        {
            // The window starts ten minutes in the past so a pass already in progress is still
            // listed. The ten days match the title above. Satellite and city are captured before
            // the task starts.
            var passes = await Task.Run(() => SatelliteService.Passes(sat, DateTime.UtcNow.AddMinutes(-10), 10, city));
            if (id != _passId) return;
            PassList.Children.Clear();
            if (passes.Count == 0)
            {
                PassList.Children.Add(new TextBlock
                {
                    Text = "Inga överflygningar högre än 10° de närmaste tio dygnen.",
                    Style = (Style)FindResource("Muted"), Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap,
                });
                return;
            }
            PassList.Children.Add(new TextBlock
            {
                Text = "Gröna syns med blotta ögat: mörk himmel och satelliten belyst av solen.",
                Style = (Style)FindResource("Muted"), FontSize = 11.5, Margin = new Thickness(6, 2, 6, 8), TextWrapping = TextWrapping.Wrap,
            });
            foreach (var p in passes) PassList.Children.Add(PassRow(p));
        }
        catch (Exception ex)
        {
            Log.Error("Överflygningar kunde inte räknas", ex);
            // Checked after logging, so a failed stale run cannot wipe a newer list.
            if (id != _passId) return;
            PassList.Children.Clear();
            PassList.Children.Add(new TextBlock { Text = "Överflygningarna kunde inte räknas ut.", Style = (Style)FindResource("Muted"), Margin = new Thickness(6) });
        }
    }

    private Border PassRow(SatPass p)
    {
        // Pass times are stored in UTC and shown in local time.
        var local = p.StartUtc.ToLocalTime();
        var row = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6, 8, 6),
            Cursor = Cursors.Hand, Background = Brushes.Transparent,
        };
        var panel = new StackPanel();
        var head = new DockPanel();
        var badge = new Border
        {
            CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Background = (Brush)FindResource(p.Visible ? "GoodBrush" : "Surface2Brush"),
            Child = new TextBlock
            {
                Text = p.Visible ? "syns" : "syns inte", FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                Foreground = p.Visible ? Brushes.Black : (Brush)FindResource("MutedBrush"),
            },
        };
        DockPanel.SetDock(badge, Dock.Right);
        head.Children.Add(badge);
        head.Children.Add(new TextBlock
        {
            Text = $"{local.ToString("ddd d MMM", Sv)}  {local:HH:mm}–{p.EndUtc.ToLocalTime():HH:mm}",
            FontWeight = FontWeights.SemiBold, FontSize = 13.5,
        });
        panel.Children.Add(head);
        var detail = $"Från {AstroMath.CompassName(p.StartAz)} till {AstroMath.CompassName(p.EndAz)}, högst {p.MaxAlt.ToString("0", Sv)}° kl. {p.MaxUtc.ToLocalTime():HH:mm}";
        // Magnitude is shown only for visible passes; the others get an explanation instead.
        if (p.Visible) detail += " · magnitud " + p.BestMagnitude.ToString("0.0", Sv);
        else detail += " · i dagsljus eller jordens skugga";
        panel.Children.Add(new TextBlock
        {
            Text = detail, Style = (Style)FindResource("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
        });
        row.Child = panel;
        var hover = (Brush)FindResource("HoverBrush");
        row.MouseEnter += (_, _) => row.Background = hover;
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        row.ToolTip = "Klicka för att se överflygningen på himlen";
        // Fliken Himlen visar stråket från när det börjar synas – då kan man följa det över stjärnorna.
        row.MouseLeftButtonUp += (_, _) => MainWindow.Instance.ShowSkyAt(p.VisibleFromUtc ?? p.MaxUtc, new SkySelection(null, null, null, null, p.Sat, null));
        return row;
    }
}
