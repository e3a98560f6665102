/*
 * Lists comets and dwarf planets or asteroids from SmallBodyService with their current magnitude,
 * altitude and distance from Earth for the configured city, and shows details for the selected
 * body. Build recreates the whole list on load, whenever the view becomes visible, and whenever
 * the service raises Updated. Clicking a row stores the body in _selected and calls Build again,
 * which moves the highlight and refreshes the info panel. ShowInfo asks ObjectInfoBuilder for the
 * details and adds buttons that open the sky view or a flight.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Astronomy.Astro;
using Astronomy.Services;

namespace Astronomy.Views
{
    /// <summary>Kometer, dvärgplaneter och några asteroider med magnituder.</summary>
    public partial class SmallBodiesView : UserControl
    {
        /// <summary>
        /// Swedish formatting gives decimal commas, so a magnitude of 7.24 with format "0.0" is
        /// shown as "7,2".
        /// </summary>
        private static readonly System.Globalization.CultureInfo Sv = new("sv-SE");
        /// <summary>
        /// Rows compare against this with ReferenceEquals, so the highlight only survives a rebuild
        /// if the service still holds the same SmallBody instance.
        /// </summary>
        private SmallBody? _selected;
        private bool _deepExpanded;

        public SmallBodiesView()
        {
            InitializeComponent();
            // BeginInvoke queues Build on the view's dispatcher, so the list is only touched on
            // the UI thread whichever thread raises Updated.
            SmallBodyService.Instance.Updated += () => Dispatcher.BeginInvoke(Build);
            // The load is not awaited, so Build first shows whatever data is present, and the
            // Updated event rebuilds once loading finishes.
            Loaded += (_, _) => { SmallBodyService.Instance.EnsureLoadedAsync(); Build(); };
            // Rebuilding on show recomputes altitudes for the current time.
            IsVisibleChanged += (_, _) => { if (IsVisible) Build(); };
        }

        /// <summary>
        /// The city is looked up on every access, so a changed setting applies at the next Build.
        /// </summary>
        private static City CityNow => Cities.Find(AppSettings.Current.City);

        /// <summary>
        /// New orbits arrive through the Updated event, which triggers Build.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e) =>
            SmallBodyService.Instance.EnsureLoadedAsync(force: true);

        /// <summary>
        /// Every state is recomputed for the present UTC instant, so the list is only as fresh as
        /// the last call.
        /// </summary>
        private void Build()
        {
            var svc = SmallBodyService.Instance;
            StatusText.Text = svc.Status;
            ListHost.Children.Clear();

            var city = CityNow;
            var frame = new SkyFrame(DateTime.UtcNow, city.Lat, city.Lon);

            // Kometer: de ljusaste först.
            var comets = svc.Comets.Select(c => c.State(frame))
                .Where(s => !double.IsNaN(s.Magnitude) && s.Magnitude < 15)
                .OrderBy(s => s.Magnitude).Take(40).ToList();
            // Comets with a NaN magnitude or magnitude 15 or fainter are dropped and at most 40
            // are kept; an empty list reads "Hämtar …" while loading and a no-comets message
            // otherwise.
            AddHeading("KOMETER JUST NU", comets.Count == 0
                ? (svc.Loading ? "Hämtar …" : "Inga kometer är ljusare än magnitud 15 just nu.")
                : "Ljusast först. Kometers ljusstyrka är svår att förutsäga – de kan blossa upp eller falla sönder.");
            foreach (var s in comets) AddRow(s, frame);

            // Dvärgplaneter och några asteroider.
            var dwarfs = svc.Dwarfs.Select(d => d.State(frame)).ToList();
            // An empty subtitle makes AddHeading add no subtitle line.
            AddHeading("DVÄRGPLANETER OCH ASTEROIDER", dwarfs.Count == 0
                ? (svc.Loading ? "Hämtar …" : "Inga banor – kontrollera internetanslutningen.")
                : "");
            // Dwarf planets keep the service's order, then asteroids follow brightest first;
            // bodies of any other kind are not listed.
            foreach (var s in dwarfs.Where(x => x.Body.Kind == SmallKind.Dwarf)) AddRow(s, frame);
            foreach (var s in dwarfs.Where(x => x.Body.Kind == SmallKind.Asteroid).OrderBy(x => x.Magnitude)) AddRow(s, frame);

            // The info panel is rebuilt on every Build, so its values follow the current time as
            // well.
            if (_selected == null) ShowEmpty();
            else ShowInfo(_selected);
        }

        private void AddHeading(string text, string sub)
        {
            // The first heading gets a top margin of 4 and later headings 18, which separates the
            // sections.
            ListHost.Children.Add(new TextBlock { Text = text, Style = (Style)FindResource("Label"),
                Margin = new Thickness(6, ListHost.Children.Count == 0 ? 4 : 18, 0, 4) });
            if (sub.Length > 0)
                ListHost.Children.Add(new TextBlock { Text = sub, Style = (Style)FindResource("Muted"), FontSize = 12, Margin = new Thickness(6, 0, 0, 6), TextWrapping = TextWrapping.Wrap });
        }

        private void AddRow(SmallState s, SkyFrame f)
        {
            var body = s.Body;
            // Only the altitude is used; the azimuth is discarded.
            var (alt, _) = SkyFrame.AltAz(f.ToHorizon(s.Dir));
            var magText = double.IsNaN(s.Magnitude) ? "" : $"mag {s.Magnitude.ToString("0.0", Sv)}";
            // Magnitude 7.5 is not below 6 but is below 9, so the hint is "kikare".
            var hint = double.IsNaN(s.Magnitude) ? "" : s.Magnitude < 6 ? "blotta ögat" : s.Magnitude < 9 ? "kikare" : s.Magnitude < 12 ? "litet teleskop" : "stort teleskop";

            var stack = new StackPanel();
            var top = new DockPanel();
            var mag = new TextBlock { Text = magText, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(mag, Dock.Right);
            top.Children.Add(mag);
            top.Children.Add(new TextBlock { Text = body.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            stack.Children.Add(top);
            var line = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            line.Inlines.Add(new Run(hint.Length > 0 ? hint + " · " : "") { Foreground = (Brush)FindResource("MutedBrush") });
            // An altitude of 23.4 reads "23° över horisonten"; zero or below reads "under
            // horisonten".
            line.Inlines.Add(new Run(alt > 0 ? alt.ToString("0", Sv) + "° över horisonten" : "under horisonten")
            { Foreground = alt > 0 ? (Brush)FindResource("GoodBrush") : (Brush)FindResource("MutedBrush") });
            line.Inlines.Add(new Run(" · " + s.EarthDistance.ToString("0.00", Sv) + " AU från jorden") { Foreground = (Brush)FindResource("MutedBrush") });
            stack.Children.Add(line);
            var row = new Border { Child = stack, Padding = new Thickness(10, 7, 10, 7), CornerRadius = new CornerRadius(8), Cursor = System.Windows.Input.Cursors.Hand,
                Background = ReferenceEquals(body, _selected) ? (Brush)FindResource("Surface2Brush") : Brushes.Transparent };
            // Selecting rebuilds the whole list, which is how the highlight moves to the clicked
            // row.
            row.MouseLeftButtonUp += (_, _) => { _selected = body; Build(); };
            // The selected row skips hover colouring so its highlight stays.
            row.MouseEnter += (_, _) => { if (!ReferenceEquals(body, _selected)) row.Background = (Brush)FindResource("HoverBrush"); };
            row.MouseLeave += (_, _) => { if (!ReferenceEquals(body, _selected)) row.Background = Brushes.Transparent; };
            ListHost.Children.Add(row);
        }

        private void ShowEmpty()
        {
            InfoHost.Children.Clear();
            InfoHost.Children.Add(new TextBlock { Text = "Välj en komet eller dvärgplanet", Style = (Style)FindResource("H2"), FontSize = 17 });
            InfoHost.Children.Add(new TextBlock { Style = (Style)FindResource("Muted"), Margin = new Thickness(0, 8, 0, 0), FontSize = 13, TextWrapping = TextWrapping.Wrap,
                Text = "Banorna hämtas från NASA/JPL:s småkroppsdatabas och IAU:s Minor Planet Center, och lägena räknas ut i programmet med Keplers lagar. Kometerna listas efter hur ljusa de är just nu – de flesta kräver teleskop, men ibland dyker det upp en som syns med blotta ögat." });
        }

        /// <summary>
        /// A fresh frame is built here, so the details use the moment of this call.
        /// </summary>
        private void ShowInfo(SmallBody b)
        {
            var city = CityNow;
            var frame = new SkyFrame(DateTime.UtcNow, city.Lat, city.Lon);
            var info = ObjectInfoBuilder.ForSmallBody(b, frame, city);

            var extra = new WrapPanel { Margin = new Thickness(0, 12, 0, 4) };
            var showBtn = new Button { Content = "Visa på himlen", Style = (Style)FindResource("ToolButton"), Margin = new Thickness(0, 0, 6, 6) };
            showBtn.Click += (_, _) => MainWindow.Instance.ShowSkyAt(DateTime.UtcNow, new SkySelection(Small: b));
            extra.Children.Add(showBtn);

            // Journey.Create can return null, in which case no "Flyg dit" button is added.
            var trip = Journey.Create(new SkySelection(Small: b), SolarSystem.Compute(frame.T), info);
            if (trip != null)
            {
                var fly = new Button { Content = "Flyg dit", Style = (Style)FindResource("PrimaryButton"), Margin = new Thickness(0, 0, 6, 6) };
                // The solar system is computed at the captured frame.T, the same instant as the
                // info, not at the time of the click.
                fly.Click += (_, _) => FlyWindow.Open(trip, SolarSystem.Compute(frame.T), Window.GetWindow(this));
                extra.Children.Add(fly);
            }

            // _deepExpanded is kept in this view so the expanded or collapsed detail level survives
            // rebuilds.
            InfoRenderer.Render(InfoHost, info, _deepExpanded, v => _deepExpanded = v, extra);
        }
    }
}
