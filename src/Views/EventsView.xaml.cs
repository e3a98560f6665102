/*
 * Shows a list of computed astronomical events for the chosen city and period, grouped under month
 * headers, with a detail panel for the event the user clicks. Recompute works out the time window,
 * runs AstroEvents.Compute off the UI thread and stores the result in _events. BuildList then
 * filters that list by the category checkboxes and builds one clickable row per event with
 * MakeRow. Clicking a row marks it as selected and passes its event to ShowDetail. A generation
 * counter, _computeId, lets a newer computation override the progress text and results of one
 * still running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Astronomy.Astro;
using Astronomy.Infrastructure;
using Astronomy.Services;

namespace Astronomy.Views;

public partial class EventsView : UserControl
{
    public EventsView()
    {
        InitializeComponent();
        // Index 0 is a rolling window and indexes 1 to 4 are the current year and the next three.
        // Recompute relies on these index meanings.
        PeriodBox.Items.Add("Kommande 12 månader");
        var thisYear = DateTime.Now.Year;
        for (int y = thisYear; y <= thisYear + 3; y++) PeriodBox.Items.Add(y.ToString(CultureInfo.InvariantCulture));
        PeriodBox.SelectedIndex = 0;
        // This is set only after SelectedIndex is assigned. The SelectionChanged event raised by
        // that assignment is therefore ignored, and the first computation waits until the view
        // becomes visible.
        _ready = true;
        // Recompute stores the city it used in _city, so showing the view again only recomputes
        // after the city setting has changed.
        IsVisibleChanged += (_, _) => { if (IsVisible && _city != AppSettings.Current.City) Recompute(); };
        ShowEmptyDetail();
    }

    private AstroEvent? _selected;
    private List<AstroEvent> _events = new();
    private Border? _selectedRow;
    private bool _ready;
    private string _city = "";
    /// <summary>
    /// Each call to Recompute increments this counter. Progress messages and results from a run
    /// whose id is no longer current are dropped.
    /// </summary>
    private int _computeId;
    private static readonly CultureInfo Sv = new("sv-SE");

    private void PeriodBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (_ready) Recompute(); }

    // -------------------------------------------------------------------- beräkning

    private async void Recompute()
    {
        var city = Cities.Find(AppSettings.Current.City);
        _city = city.Name;
        DateTime from, to;
        // The rolling window runs from today's UTC date to 366 days later, so a full year is
        // covered even across a leap day.
        if (PeriodBox.SelectedIndex <= 0)
        {
            from = DateTime.UtcNow.Date;
            to = from.AddDays(366);
            SubText.Text = "Kommande 12 månader sett från " + city.Name + " – allt räknat i programmet";
        }
        else
        {
            int year = int.Parse((string)PeriodBox.SelectedItem!, CultureInfo.InvariantCulture);
            // The year is widened by one day at each end, so for 2025 the window runs from 31 Dec
            // 2024 to 2 Jan 2026 UTC. This catches events whose UTC time falls outside the year
            // but whose local time falls inside it. The filter on local year after the computation
            // trims the extra days.
            from = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(-1);
            to = new DateTime(year + 1, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(1);
            SubText.Text = $"Året {year} sett från {city.Name} – allt räknat i programmet";
        }

        // Clearing the list and showing the busy text right away keeps results from an earlier
        // period or city from staying on screen during the new run.
        int id = ++_computeId;
        BusyText.Visibility = Visibility.Visible;
        BusyText.Text = "Räknar fram händelserna …";
        EventList.Children.Clear();
        // Progress is created on the UI thread, so its callback can update BusyText even though it
        // is reported from the background task.
        var prog = new Progress<string>(msg => { if (id == _computeId) BusyText.Text = msg; });

        try
        {
            var events = await Task.Run(() => AstroEvents.Compute(from, to, city, prog));
            // A newer Recompute started while this one was awaiting, so its results take
            // precedence.
            if (id != _computeId) return;

            // När ett år är valt ska bara händelser inom det året stå kvar.
            if (PeriodBox.SelectedIndex > 0)
            {
                int year = int.Parse((string)PeriodBox.SelectedItem!, CultureInfo.InvariantCulture);
                events = events.Where(ev => ev.Local.Year == year).ToList();
            }

            _events = events;
            BusyText.Visibility = Visibility.Collapsed;
            BuildList();
        }
        catch (Exception ex)
        {
            // Errors are logged even for outdated runs, but only the current run replaces the
            // status text.
            Log.Error("Händelserna kunde inte räknas fram", ex);
            if (id != _computeId) return;
            BusyText.Text = "Händelserna kunde inte räknas fram. Se loggen under Om Astronomy.";
        }
    }

    // -------------------------------------------------------------------- lista

    private void Cat_Click(object sender, RoutedEventArgs e) => BuildList();

    /// <summary>
    /// Any category other than the four named ones follows the meteor checkbox.
    /// </summary>
    private bool Shown(EventCategory c) => c switch
    {
        EventCategory.Moon => CatMoon.IsChecked == true,
        EventCategory.Sun => CatSun.IsChecked == true,
        EventCategory.Planets => CatPlanets.IsChecked == true,
        EventCategory.Eclipse => CatEclipse.IsChecked == true,
        _ => CatMeteors.IsChecked == true,
    };

    /// <summary>
    /// Public and static because the list dot and the detail accent both take their colour from
    /// here.
    /// </summary>
    public static Color CategoryColor(EventCategory c) => c switch
    {
        EventCategory.Moon => Color.FromRgb(225, 225, 215),
        EventCategory.Sun => Color.FromRgb(255, 210, 100),
        EventCategory.Planets => Color.FromRgb(34, 211, 238),
        EventCategory.Eclipse => Color.FromRgb(248, 113, 113),
        _ => Color.FromRgb(167, 139, 250),
    };

    /// <summary>
    /// Month headers are inserted whenever the formatted month differs from the previous event's
    /// month. They therefore follow the order of _events, and a month that reappears after another
    /// month gets a second header.
    /// </summary>
    private void BuildList()
    {
        EventList.Children.Clear();
        _selectedRow = null;
        var now = DateTime.UtcNow;
        string? currentMonth = null;
        Border? firstFuture = null;

        foreach (var e in _events.Where(e => Shown(e.Category)))
        {
            var local = e.Local;
            string month = local.ToString("MMMM yyyy", Sv);
            if (month != currentMonth)
            {
                currentMonth = month;
                EventList.Children.Add(new TextBlock
                {
                    Text = char.ToUpper(month[0], Sv) + month[1..],
                    Style = (Style)FindResource("H2"),
                    FontSize = 15,
                    Margin = new Thickness(6, EventList.Children.Count == 0 ? 2 : 18, 0, 6),
                });
            }

            var row = MakeRow(e);
            // This is the first row, in list order, whose UTC time is now or later. Only shown
            // rows count.
            if (firstFuture == null && e.Utc >= now) firstFuture = row;
            EventList.Children.Add(row);
        }

        // A count of zero means no headers and no rows, because every header is followed by at
        // least one row.
        if (EventList.Children.Count == 0)
            EventList.Children.Add(new TextBlock
            { Text = "Inga händelser med de valda kategorierna.", Style = (Style)FindResource("Muted"), Margin = new Thickness(8) });

        // När ett år är valt: rulla fram till den första kommande händelsen.
        if (firstFuture != null && PeriodBox.SelectedIndex > 0)
            Dispatcher.BeginInvoke(new Action(() => firstFuture.BringIntoView()),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private Border MakeRow(AstroEvent ev)
    {
        var local = ev.Local;
        // Events that have already happened stay in the list but are dimmed.
        bool past = ev.Utc < DateTime.UtcNow;
        var row = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            Opacity = past ? 0.55 : 1,
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });   // datum
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });   // kategorifärg
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var date = new StackPanel();
        date.Children.Add(new TextBlock { Text = local.Day.ToString(CultureInfo.InvariantCulture), FontSize = 20, FontWeight = FontWeights.SemiBold });
        date.Children.Add(new TextBlock { Text = $"{local.ToString("ddd", Sv)} {local:HH:mm}", Style = (Style)FindResource("Muted"), FontSize = 11 });
        grid.Children.Add(date);

        var dot = new Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(CategoryColor(ev.Category)), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetColumn(dot, 1);
        grid.Children.Add(dot);

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = ev.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = ev.Visibility, Style = (Style)FindResource("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);

        row.Child = grid;

        var hover = (Brush)FindResource("HoverBrush");
        var selBrush = (Brush)FindResource("Surface2Brush");
        // Hover changes skip the selected row so that its selection background is not overwritten.
        row.MouseEnter += (_, _) => { if (!ReferenceEquals(row, _selectedRow)) row.Background = hover; };
        row.MouseLeave += (_, _) => { if (!ReferenceEquals(row, _selectedRow)) row.Background = Brushes.Transparent; };
        row.MouseLeftButtonUp += (_, _) =>
        {
            // BuildList sets _selectedRow to null, so after a rebuild a click never touches a row
            // from the old list.
            if (_selectedRow != null) _selectedRow.Background = Brushes.Transparent;
            _selectedRow = row;
            row.Background = selBrush;
            ShowDetail(ev);
        };
        return row;
    }

    // -------------------------------------------------------------------- detalj

    private void ShowEmptyDetail()
    {
        DetailHost.Children.Clear();
        DetailHost.Children.Add(new TextBlock { Text = "Välj en händelse", Style = (Style)FindResource("H2"), FontSize = 17 });
        DetailHost.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("Muted"),
            FontSize = 13,
            Margin = new Thickness(0, 8, 0, 0),
            Text = "Här visas månens faser, förmörkelser, dagjämningar och solstånd, när planeterna står som bäst, när de möts på himlen och meteorskurarnas maximum.\n\nAllt räknas fram i programmet med samma modeller som himlen. Tiderna gäller din tidszon, och synligheten gäller orten du har valt under Himlen nu.\n\nKlicka på en händelse och tryck Visa på himlen för att se den.",
        });
    }

    private void ShowDetail(AstroEvent ev)
    {
        _selected = ev;
        var local = ev.Local;
        // The subtitle is the full local date and time with its first letter capitalised, as in
        // the month headers.
        var info = new ObjectInfo
        {
            Title = ev.Title,
            Subtitle = char.ToUpper(local.ToString("dddd d MMMM yyyy 'kl.' HH:mm", Sv)[0], Sv) +
                       local.ToString("dddd d MMMM yyyy 'kl.' HH:mm", Sv)[1..],
            Accent = CategoryColor(ev.Category),
            Description = ev.Text,
        };
        info.Rows.Add(("Från din ort", ev.Visibility));
        // An empty key from AstroEvents.Deep means the event has no extra background section.
        var (dk, dv) = AstroEvents.Deep(ev.DeepKey);
        if (dk.Length > 0) info.Deep.Add((dk, dv));

        // Knapp för att visa händelsen på himlen.
        var actions = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The button label shows ViewUtc converted to local time, which is the moment the sky view
        // opens at. This can differ from the event's own listed time.
        if (ev.Target != null)
        {
            var showButton = new Button
            {
                Style = (Style)FindResource("PrimaryButton"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Content = "Visa på himlen ("
                    + TimeZoneInfo.ConvertTimeFromUtc(ev.ViewUtc, TimeZoneInfo.Local).ToString("d MMM HH:mm", Sv) + ")",
            };
            showButton.Click += (_, _) => MainWindow.Instance.ShowSkyAt(ev.ViewUtc, ev.Target);
            actions.Children.Add(showButton);
        }

        // Passing an empty actions callback means nothing in the rendered info panel reacts beyond
        // the supplied buttons.
        InfoRenderer.Render(DetailHost, info, true, _ => { }, actions);
    }
}
