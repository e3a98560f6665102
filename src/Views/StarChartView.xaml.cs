/*
 * Builds a star chart of the evening sky that can be previewed, printed on a landscape A4 page or
 * saved as a PNG. The constructor fills the city, date, time and magnitude lists, then picks a
 * dark time. Date and city changes rerun that search, which sets the time and redraws, while other
 * option changes only redraw. Options() gathers every choice into ChartOptions with the time
 * converted to UTC, and the preview, printing and PNG export all start from it. The _ready flag
 * keeps handlers quiet while the lists are filled and while the code itself selects a time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Astronomy.Astro;
using Astronomy.Controls;
using Astronomy.Services;

namespace Astronomy.Views;

/// <summary>Utskriftsfärdig stjärnkarta, utskrivbar liggande A4 eller sparad som PNG-bild.</summary>
public partial class StarChartView : UserControl
{
    private static readonly CultureInfo Sv = new("sv-SE");
    /// <summary>
    /// False while the constructor fills the lists and while SelectDarkTime sets TimeBox, so
    /// handlers fired by those selections return early. Without it, DateBox.SelectedIndex = 0 would
    /// start a dark-time search before TimeBox has any items.
    /// </summary>
    private bool _ready;

    public StarChartView()
    {
        InitializeComponent();

        foreach (var c in Cities.All) CityBox.Items.Add(c);
        CityBox.SelectedItem = Cities.Find(AppSettings.Current.City);

        // Datum: de närmaste 60 dagarna
        var today = DateTime.Now.Date;
        for (var i = 0; i < 60; i++)
        {
            var d = today.AddDays(i);
            var label = i switch { 0 => "I kväll", 1 => "I morgon kväll", _ => d.ToString("ddd d MMM", Sv) };
            // Tonight and tomorrow also show the date after the word label. Tag carries the
            // DateTime that SelectedDay reads.
            DateBox.Items.Add(new ComboBoxItem { Content = i < 2 ? label + " (" + d.ToString("d MMM", Sv) + ")" : label, Tag = d });
        }
        DateBox.SelectedIndex = 0;

        // 17*60 = 1020 up to 28*60 = 1680 in steps of 30 gives 23 entries, from 17:00 to 04:00.
        // The TimeSpan keeps hours past 24, so day + Tag falls on the next calendar day. Only the
        // label wraps through % 24, so 26 h is shown as "02:00".
        for (var m = 17 * 60; m <= 28 * 60; m += 30)             // kvällens tider från 17.00 och klart in på natten
        {
            var ts = TimeSpan.FromMinutes(m);
            TimeBox.Items.Add(new ComboBoxItem { Content = $"{(int)(ts.TotalHours % 24):00}:{ts.Minutes:00}", Tag = ts });
        }

        foreach (var (mag, note) in new[] { (4.0, " – stadsljus"), (4.5, ""), (5.0, " – förort"), (5.5, ""), (6.0, " – mörk landsbygd") })
            MagBox.Items.Add(new ComboBoxItem { Content = "Magnitud " + mag.ToString("0.0", Sv) + note, Tag = mag });
        // Index 2 is magnitude 5.0, the same value Options() falls back to.
        MagBox.SelectedIndex = 2;

        _ready = true;
        // Chooses the starting time and draws the first preview.
        SelectDarkTime();

        // Orten kan bytas i himlavyn utan att den här vyn byggs om
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) return;
            // Only resets the box when the settings name a different city than the one selected
            // here.
            if (CityBox.SelectedItem is City c && c.Name != AppSettings.Current.City)
                CityBox.SelectedItem = Cities.Find(AppSettings.Current.City);
        };
    }

    /// <summary>
    /// Falls back to today when no date is selected.
    /// </summary>
    private DateTime SelectedDay => (DateBox.SelectedItem as ComboBoxItem)?.Tag is DateTime d ? d : DateTime.Now.Date;
    private City SelectedCity => CityBox.SelectedItem as City ?? Cities.Default;

    /// <summary>Lokal tid till UTC; en tid som inte finns (vid byte till sommartid) flyttas en timme fram.</summary>
    private static DateTime LocalToUtc(DateTime local)
    {
        // ConvertTimeToUtc throws ArgumentException for a local time that falls in the
        // spring-forward gap. The retry moves it one hour later, so 02:30 on that night becomes
        // 03:30.
        try { return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.Local); }
        catch (ArgumentException) { return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local.AddHours(1), DateTimeKind.Unspecified), TimeZoneInfo.Local); }
    }

    /// <summary>Solens höjd över horisonten i grader.</summary>
    private static double SunAltitude(DateTime utc, City city)
    {
        var f = new SkyFrame(utc, city.Lat, city.Lon);
        var sun = Topocentric.Horizon(SolarSystem.ComputeBody(SolarSystem.All.First(b => b.Kind == BodyKind.Sun), f.T), f);
        // Z is taken as the sine of the altitude. The clamp stops rounding just past ±1 from
        // making Asin return NaN.
        return Math.Asin(Math.Clamp(sun.Z, -1, 1)) * 180 / Math.PI;
    }

    /// <summary>Väljer första tiden med solen 12° under horisonten, annars den mörkaste tiden under natten.</summary>
    private void SelectDarkTime()
    {
        var city = SelectedCity;
        var day = SelectedDay;

        int firstDark = -1;                 // första tiden då solen gått 12° ned
        // Starting at 90° means any real altitude below the zenith replaces it on the first
        // sample.
        double deepest = 90d;
        int deepestAt = 0;                  // annars den mörkaste tiden under natten
        for (var i = 0; i < TimeBox.Items.Count; i++)
        {
            var utc = LocalToUtc(day + (TimeSpan)((ComboBoxItem)TimeBox.Items[i]).Tag!);
            var alt = SunAltitude(utc, city);
            if (alt < deepest) { deepest = alt; deepestAt = i; }
            // Stores only the first index below -12°, but the loop continues so the darkest time
            // is still found.
            if (firstDark < 0 && alt < -12) firstDark = i;
        }

        if (firstDark >= 0)
        {
            DarkText.Text = $"Mörkt nog för stjärnorna från ungefär kl. {((ComboBoxItem)TimeBox.Items[firstDark]).Content} (solen 12° under horisonten).";
        }
        else
        {
            // No time reaches -12°, so the darkest sample is used instead. A minimum below -6°
            // gives the bright-summer-night text, and anything higher gives the barely-sets text.
            firstDark = deepestAt;
            DarkText.Text = deepest < -6
                ? "Det blir aldrig riktigt mörkt den här natten – ljusa sommarnätter. Kartan visar den mörkaste tiden."
                : "Solen går knappt ned den här natten, så bara de ljusaste stjärnorna och planeterna syns.";
        }

        // A handler fired by this selection sees _ready false and returns, so the chart is redrawn
        // only once, by the Redraw call below.
        _ready = false;
        TimeBox.SelectedIndex = firstDark;
        _ready = true;
        Redraw();
    }

    private ChartOptions? Options()
    {
        // Returns null when no time is selected, and printing and saving then do nothing.
        if ((TimeBox.SelectedItem as ComboBoxItem)?.Tag is not TimeSpan t) return null;
        var mag = (MagBox.SelectedItem as ComboBoxItem)?.Tag is double m ? m : 5.0;
        return new ChartOptions(
            LocalToUtc(SelectedDay + t), SelectedCity,
            StyleDark.IsChecked == true, ShowLines.IsChecked == true, ShowConNames.IsChecked == true,
            ShowStarNames.IsChecked == true, ShowMessier.IsChecked == true, ShowPlanets.IsChecked == true, mag);
    }

    private void Redraw()
    {
        if (!_ready) return;
        // Any error from building or drawing the chart is shown in the status line instead of
        // being thrown.
        try { Preview.Options = Options(); StatusText.Text = ""; }
        catch (Exception ex) { StatusText.Text = "Kunde inte rita kartan: " + ex.Message; }
    }

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // A new city moves sunset, so the time is chosen again. Other options keep the current
        // time.
        if (sender == CityBox) { SelectDarkTime(); return; }
        Redraw();
    }

    private void Date_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_ready) SelectDarkTime();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var options = Options();
        if (options is null) return;
        try
        {
            var pd = new PrintDialog();
            if (pd.ShowDialog() != true) return;
            // A4 liggande; skalas till den utskrivbara ytan så den syns helt och hållet
            var a4 = ChartRenderer.A4;
            // Taking the smaller ratio fits the whole page while keeping its shape. If the
            // printable width is 1.1 times the page width and the height 1.05 times, the scale is
            // 1.05.
            double scale = Math.Min(pd.PrintableAreaWidth / a4.Width, pd.PrintableAreaHeight / a4.Height);
            var page = new DrawingVisual();
            using (var dc = page.RenderOpen())
            {
                // The translation is pushed before the scale, so these centring offsets are in
                // printer units.
                dc.PushTransform(new TranslateTransform((pd.PrintableAreaWidth - a4.Width * scale) / 2,
                                                        (pd.PrintableAreaHeight - a4.Height * scale) / 2));
                dc.PushTransform(new ScaleTransform(scale, scale));
                ChartRenderer.Render(dc, a4, options);
                // Pops the scale and then the translation, in reverse order of the pushes.
                dc.Pop();
                dc.Pop();
            }
            pd.PrintVisual(page, "Stjärnkarta " + options.City.Name + " " + SelectedDay.ToString("yyyy-MM-dd", Sv));
            StatusText.Text = "Kartan skickades till skrivaren.";
        }
        catch (Exception ex) { StatusText.Text = "Utskriften misslyckades: " + ex.Message; }
    }

    private void SavePng_Click(object sender, RoutedEventArgs e)
    {
        var options = Options();
        if (options is null) return;
        var dlg = new SaveFileDialog
        {
            Filter = "PNG-bild (*.png)|*.png",
            FileName = "Stjärnkarta " + options.City.Name + " " + SelectedDay.ToString("yyyy-MM-dd", Sv) + ".png",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var a4 = ChartRenderer.A4;
            const double dpi = 200;                  // A4 liggande i 200 dpi
            var page = ChartRenderer.CreatePage(options, a4);
            // The page size is in 1/96-inch units, so the pixel size is units * 200 / 96. A width
            // of 960 units gives 2000 pixels.
            var bmp = new RenderTargetBitmap((int)(a4.Width * dpi / 96), (int)(a4.Height * dpi / 96), dpi, dpi, PixelFormats.Pbgra32);
            bmp.Render(page);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create replaces an existing file. The status text is set only after Save has
            // finished without an exception.
            using (var fs = File.Create(dlg.FileName))
            {
                enc.Save(fs);
                StatusText.Text = "Sparad: " + dlg.FileName;
            }
        }
        catch (Exception ex) { StatusText.Text = "Kunde inte spara bilden: " + ex.Message; }
    }
}
