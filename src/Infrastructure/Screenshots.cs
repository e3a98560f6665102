/*
 * Produces a fixed sequence of screenshots by driving a MainWindow: the sky at set local times,
 * the sky seen through instruments, a tour and the other views, the 3D solar system, and
 * borderless fly windows for chosen targets and small bodies. Most captures go through Shot or
 * Fly. These apply a setup, call Wait until the dispatcher is idle, and then let Save render an
 * element to a JPEG in _dir. Every saved image and every failure adds a line to the shared
 * LogText, which is written to logg.txt only at the end, before the application shuts down.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Astronomy.Astro;
using Astronomy.Controls;
using Astronomy.Views;
using JourneyTarget = Astronomy.Astro.JourneyTarget;

namespace Astronomy.Infrastructure;

/// <summary>
/// Rendrar programmet till jpg-filer i en mapp: himlen vid satta tidpunkter,
/// teleskop- och kikarbilder, programmets övriga vyer och till sist
/// Flyg-vyerna mot utvalda mål. Resultatet loggas i logg.txt.
/// </summary>
public static class Screenshots
{
    /// <summary>
    /// Shared by all methods; it gathers the log for the whole run and is written to disk only
    /// once, at the end of RunAsync.
    /// </summary>
    static readonly StringBuilder LogText = new();
    /// <summary>
    /// Set by RunAsync before any capture, because Save builds every file path from it.
    /// </summary>
    static string _dir = "";

    /// <summary>Första instrumentet vars namn börjar med <paramref name="start"/>.</summary>
    internal static Instrument? InstrumentStartingWith(string start) => Instrument.All
        .FirstOrDefault(i => i is not null && i.Name.StartsWith(start, StringComparison.Ordinal));

    /// <summary>
    /// Captures run strictly in order, each awaited. A failing capture is logged and skipped, while
    /// an exception outside Shot and Fly lands in the outer catch and ends the sequence early.
    /// </summary>
    public static async Task RunAsync(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(dir);
        try
        {
            var main = new MainWindow
            {
                WindowStartupLocation = WindowStartupLocation.Manual, Left = 0, Top = 0
            };
            Application.Current.MainWindow = main;
            main.Show();
            // Size and position are set again after Show, and Save later reads the content's
            // ActualWidth and ActualHeight that result from this size.
            main.Width = 1600;
            main.Height = 1000;
            main.Left = 0;
            main.Top = 0;
            await Wait(2500); // så fönstret hinner laddas innan första bilden

            // Tiderna anges i lokal tid och räknas om till UTC.
            var localTz = TimeZoneInfo.Local;
            // The wall-clock hour is interpreted in the machine's own time zone. For example,
            // 2027-01-15 22:00 becomes 21:00 UTC where the offset is +1 and 22:00 UTC where it is
            // 0, so the sky shown depends on the machine's time zone.
            DateTime localToUtc(int y, int mo, int d, int h)
                => TimeZoneInfo.ConvertTimeToUtc(new DateTime(y, mo, d, h, 0, 0, DateTimeKind.Unspecified), localTz);

            await Shot(main, "01_himlen_kvall",
                () => main.ShowSkyAt(localToUtc(2027, 1, 15, 22), null));

            // Matches Proper exactly and returns null when no star matches, so each caller checks
            // for null before building a selection.
            Func<string, Star?> star = name => StarCatalog.Instance.Stars
                .FirstOrDefault(s => s.Proper == name);
            await Shot(main, "02_himlen_orion", () =>
            {
                main.ShowSkyAt(localToUtc(2027, 1, 15, 22), star("Betelgeuse") is { } b ? new SkySelection(b) : null);
                var c = SkyCanvasOf(main);
                // The field of view is set only when the current view is a SkyView; otherwise the
                // shot is still taken with the default zoom.
                if (c is not null) c.Fov = 60;
            });

            await Shot(main, "03_himlen_hela", () =>
            {
                main.ShowSkyAt(localToUtc(2027, 8, 15, 23), null);
                var c = SkyCanvasOf(main);
                // Raising the view centre to altitude 35 with a 170-degree field shows almost the
                // whole sky in one image.
                if (c is not null) { c.ViewAlt = 35; c.Fov = 170; }
            });

            var m31 = DeepSky.All.FirstOrDefault(d => d.M == 31);
            await Shot(main, "04_himlen_andromeda", () =>
            {
                main.ShowSkyAt(localToUtc(2027, 10, 15, 22), m31 is null ? null : new SkySelection(Dso: m31));
                var c = SkyCanvasOf(main);
                if (c is not null) c.Fov = 12;
            });

            // Orionnebulosan i närbild.
            var m42 = DeepSky.All.FirstOrDefault(d => d.M == 42);
            await Shot(main, "05_himlen_orionnebulosan", () =>
            {
                main.ShowSkyAt(localToUtc(2027, 1, 15, 22), m42 is null ? null : new SkySelection(Dso: m42));
                var c = SkyCanvasOf(main);
                if (c is not null) c.Fov = 8;
            });

            // Jupiter i närbild.
            await Shot(main, "05b_himlen_jupiter", () =>
            {
                main.ShowSkyAt(localToUtc(2027, 1, 15, 23), new SkySelection(Body: SolarSystem.Jupiter));
                var c = SkyCanvasOf(main);
                // A 1-degree field zooms in far enough to show the planet as a disc rather than a
                // point.
                if (c is not null) c.Fov = 1.0;
            });

            // ---- teleskop- och kikarbilder: himlen sedd genom ett instrument.
            async Task teleskop(string name, DateTime utc, SkySelection? sel, Instrument? ocular)
                => await Shot(main, name, () =>
                {
                    main.ShowSkyAt(utc, sel);
                    var c = SkyCanvasOf(main);
                    // When InstrumentStartingWith finds no matching instrument, ocular is null and
                    // the sky is captured without an eyepiece at the selection's normal zoom.
                    if (c is not null && ocular is not null) { c.Eyepiece = ocular; c.Fov = c.EyepieceFov(ocular); }
                });

            await teleskop("05c_teleskop_jupiter", localToUtc(2027, 1, 15, 23),
                new SkySelection(Body: SolarSystem.Jupiter), InstrumentStartingWith("Teleskop 200 mm, 10"));
            await teleskop("05d_teleskop_saturnus", localToUtc(2026, 11, 15, 19),
                new SkySelection(Body: SolarSystem.Saturn), InstrumentStartingWith("Teleskop 200 mm, 10"));
            await teleskop("05e_teleskop_manen", localToUtc(2026, 11, 26, 18),
                new SkySelection(Body: SolarSystem.Moon), InstrumentStartingWith("Teleskop 114"));
            var plejader = DeepSky.All.FirstOrDefault(d => d.M == 45);
            if (plejader is not null)
                await teleskop("05f_kikare_plejaderna", localToUtc(2026, 12, 1, 22),
                    new SkySelection(Dso: plejader), InstrumentStartingWith("Kikare 10"));

            // Dagtid: Jupiter på dagshimlen genom 114 mm-teleskopet.
            await teleskop("05g_teleskop_dagtid", localToUtc(2026, 11, 15, 8),
                new SkySelection(Body: SolarSystem.Jupiter), InstrumentStartingWith("Teleskop 114"));
            // Clears the instrument left on the sky canvas by the last telescope shot, so that
            // later sky-based views do not show it.
            if (SkyCanvasOf(main) is { } sk) sk.Eyepiece = null;

            // Tours.All[0] throws if there are no tours; Shot catches this and logs it as a failed
            // capture.
            await Shot(main, "06_tur_stjarnas_liv", () => main.StartTour(Tours.All[0]));
            await Shot(main, "07_tour_ui", () => main.ShowView("Tours"));

            // Händelser/Satelliter/Kometer/I kväll räknar längre än de övriga
            // vyerna och får därför mer tid innan bilden tas.
            foreach (var (key, file) in new[] {
                ("Events", "10_handelser"), ("Sats", "11_satelliter"),
                ("Small", "11b_kometer"), ("Tonight", "09_i_kvall"),
                ("Solar", "12_solsystemet"), ("Stars", "13_stjarnors_liv"),
                ("Exo", "14_exoplaneter"), ("Cosmos", "15_kosmologi"),
                ("Lab", "16_fysiklabb"), ("Quiz", "17_quiz"),
                ("Chart", "18_stjarnkarta"), ("About", "19_om")})
            {
                // The four slower views wait 12000 ms before capture, and every other view waits
                // the default 2500 ms.
                await Shot(main, file, () => main.ShowView(key),
                    key is "Sats" or "Events" or "Small" or "Tonight" ? 12000 : 2500);
            }
            // 3D-solsystemet med fokus på Saturnus respektive Jupiter.
            foreach (var (body, file) in new[] {
                (SolarSystem.Saturn, "20_solsystemet_saturnus"),
                (SolarSystem.Jupiter, "21_solsystemet_jupiter")})
            {
                // FocusOn is called only if ShowView has made a SolarSystemView current; otherwise
                // the plain solar view is saved.
                await Shot(main, file, () =>
                { main.ShowView("Solar"); if (main.CurrentView is SolarSystemView sv) sv.Scene.FocusOn(body); },
                    5000);
            }

            // ---- Flyg-vyerna (rymdfärd): en målbild per kategori -------------
            var bodies = SolarSystem.Compute(new SkyFrame(DateTime.UtcNow, 59.33, 18.07).T);

            // Rymdresan till en målbild och fotot därifrån. Fönstret (1600×900,
            // utan ram) visas innan målet byggs och hoppet görs.
            async Task Fly(string name, SkySelection sel, double yaw = 0, double pitch = 0,
                double dist = 1.0, double u = 1.0)
            {
                // Declared outside the try so that the catch can close a window that was already
                // shown.
                Window? w = null;
                try
                {
                    var target = Journey.Create(sel, bodies);
                    // A selection that Journey.Create cannot turn into a target is logged by name,
                    // and no image is written for it.
                    if (target is null) { LogText.AppendLine($"{name}: inget resmål"); return; }
                    var canvas = new FlyCanvas();
                    w = new Window
                    {
                        Width = 1600, Height = 900, Left = 0, Top = 0,
                        WindowStyle = WindowStyle.None,
                        ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.Manual,
                        Background = Brushes.Black, Content = canvas, ShowInTaskbar = false
                    };
                    w.Show();   // måste visas före målbytet
                    canvas.Setup(target, bodies);
                    // u is passed through to JumpTo; 1.0 by default, while the Sirius shot passes
                    // 0.5. yaw, pitch and dist default to 0, 0 and 1.0, and only the oblique
                    // Saturn shot changes yaw and pitch.
                    canvas.JumpTo(u, yaw, pitch, dist);
                    await Wait(1200);
                    // Only the canvas is saved, not the window, so the image has the canvas's own
                    // rendered size.
                    Save(canvas, name);
                    w.Close();
                }
                catch (Exception e) { w?.Close(); LogText.AppendLine($"{name}: FEL {e}"); }
            }

            await Fly("30_flyg_jupiter", new SkySelection(Body: SolarSystem.Jupiter));
            await Fly("31_flyg_saturnus", new SkySelection(Body: SolarSystem.Saturn));
            await Fly("32_flyg_saturnus_snett", new SkySelection(Body: SolarSystem.Saturn),
                yaw: 2.4, pitch: 0.45);
            await Fly("33_flyg_mars", new SkySelection(Body: SolarSystem.Mars));
            await Fly("34_flyg_manen", new SkySelection(Body: SolarSystem.Moon));
            await Fly("35_flyg_venus", new SkySelection(Body: SolarSystem.Venus));
            await Fly("36_flyg_solen", new SkySelection(Body: SolarSystem.Sun));
            if (star("Betelgeuse") is { } be)
                await Fly("37_flyg_betelgeuse", new SkySelection(Star: be));
            if (star("Vega") is { } vega)
                await Fly("38_flyg_vega", new SkySelection(Star: vega));
            if (star("Rigel") is { } rigel)
                await Fly("39_flyg_rigel", new SkySelection(Star: rigel));
            if (m31 is not null)
                await Fly("40_flyg_andromeda", new SkySelection(Dso: m31));
            if (m42 is not null)
                await Fly("41_flyg_orionnebulosan", new SkySelection(Dso: m42));
            // ett klotformat stjärnsamhälle
            var m13 = DeepSky.All.FirstOrDefault(d => d.M == 13);
            if (m13 is not null)
                await Fly("42_flyg_m13", new SkySelection(Dso: m13));
            if (star("Sirius") is { } sirius)   // halvvägs
                await Fly("43_flyg_halvvags_sirius", new SkySelection(Star: sirius), u: 0.5);
            // Exoplanetsystem: alla systemets planeter i bild
            foreach (var exoStar in new[] { "TRAPPIST-1", "Kepler-90" })
            {
                var exo = ExoplanetCatalog.All.FirstOrDefault(x => x.Star == exoStar);
                // A system missing from the catalogue, and one for which ForExoSystem returns
                // null, get the same log line and are skipped.
                if (exo is null) { LogText.AppendLine($"{exoStar}: saknas i katalogen"); continue; }
                var target = Journey.ForExoSystem(exo);
                if (target is null) { LogText.AppendLine($"{exoStar}: saknas i katalogen"); continue; }
                Window? w = null;
                try
                {
                    var canvas = new FlyCanvas();
                    // Builds the same kind of borderless 1600×900 window as Fly, but inline,
                    // because the target comes from ForExoSystem instead of Journey.Create.
                    w = new Window
                    {
                        Width = 1600, Height = 900, Left = 0, Top = 0,
                        WindowStyle = WindowStyle.None,
                        WindowStartupLocation = WindowStartupLocation.Manual,
                        Background = Brushes.Black, Content = canvas, ShowInTaskbar = false
                    };
                    w.Show();
                    canvas.Setup(target, bodies);
                    canvas.JumpTo(1.0, 0.0, 0.0, 1.0);   // alla systemets planeter i bild
                    await Wait(1500);
                    // The file name uses the lower-cased star name, e.g. "TRAPPIST-1" gives
                    // 47_flyg_trappist-1.jpg.
                    Save(canvas, "47_flyg_" + exoStar.ToLowerInvariant());
                    w.Close();
                }
                catch (Exception e) { w?.Close(); LogText.AppendLine($"{exoStar}: FEL {e}"); }
            }
            // Dvärgplaneter och kometer ur småkroppstjänsten
            await Astronomy.Services.SmallBodyService.Instance.EnsureLoadedAsync(false);
            var smalls = Astronomy.Services.SmallBodyService.Instance;
            // The service's status is logged first, so the log shows whether the dwarf and comet
            // lists below had data.
            LogText.AppendLine(smalls.Status);
            var pluto = smalls.Dwarfs.FirstOrDefault(b => b.Name == "Pluto");
            // The small body is passed as the sixth positional argument of SkySelection, with the
            // five earlier slots left null.
            if (pluto is not null) await Fly("44_flyg_pluto", new SkySelection(null, null, null, null, null, pluto));
            var ceres = smalls.Dwarfs.FirstOrDefault(b => b.Name == "Ceres");
            if (ceres is not null) await Fly("45_flyg_ceres", new SkySelection(null, null, null, null, null, ceres));
            var frame0 = new SkyFrame(DateTime.UtcNow, 59.33, 18.07);
            // Each comet's state is computed at the same moment, comets whose magnitude is NaN are
            // dropped, and the lowest magnitude (the brightest comet) is chosen. With no usable
            // comet, nothing is logged and no fly image is made.
            var comet = smalls.Comets.Select(c => c.State(frame0)).Where(s => !double.IsNaN(s.Magnitude))
                              .OrderBy(s => s.Magnitude).FirstOrDefault();
            if (comet is not null)
            {
                LogText.AppendLine($"Ljusaste kometen: {comet.Body.Name} mag {comet.Magnitude:0.0}, "
                    + $"r {comet.SunDistance:0.00}, Δ {comet.EarthDistance:0.00}");
                await Fly("46_flyg_komet", new SkySelection(null, null, null, null, null, comet.Body));
            }
            // Ceres is looked up only for the log line below, and the whole line is skipped when
            // Ceres was not found.
            var ceresState = ceres?.State(frame0);
            if (ceresState is not null)
                LogText.AppendLine($"Ceres: mag {ceresState.Magnitude:0.0}, "
                    + $"r {ceresState.SunDistance:0.000}, Δ {ceresState.EarthDistance:0.000}, "
                    + $"RA/Dek {AstroMath.Norm360(Math.Atan2(ceresState.Dir.Y, ceresState.Dir.X) * 180 / Math.PI) / 15:0.000} h / "
                    + $"{Math.Asin(ceresState.Dir.Z) * 180 / Math.PI:0.00}°");
            LogText.AppendLine("Klart.");
        }
        catch (Exception e) { LogText.AppendLine("FEL: " + e); }
        // This runs after the outer try whether the sequence finished or stopped on an exception,
        // so the log covers both cases.
        File.WriteAllText(Path.Combine(dir, "logg.txt"), LogText.ToString());
        // Shutting down here ends the program as soon as the log is written.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Returns null whenever the current view is not a SkyView, so callers must check before
    /// setting zoom or eyepiece.
    /// </summary>
    static SkyCanvas? SkyCanvasOf(MainWindow main)
        => (main.CurrentView as SkyView)?.Sky;

    /// <summary>
    /// Setup, waiting and saving all share one try, so a failure in any of them is logged under the
    /// image name, and the run goes on with the next capture.
    /// </summary>
    static async Task Shot(MainWindow main, string name, Action setup, int waitMs = 2500)
    {
        try
        {
            setup();
            await Wait(waitMs);
            Save((FrameworkElement)main.Content!, name);
        }
        catch (Exception e)
        {
            LogText.AppendLine($"{name}: FEL {e}");
        }
    }

    /// <summary>
    /// The delay gives animations and loading time to progress. The empty call at ApplicationIdle
    /// priority then completes only after the dispatcher has handled higher-priority work such as
    /// layout and rendering.
    /// </summary>
    static async Task Wait(int ms)
    {
        await Task.Delay(ms);
        await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    static void Save(FrameworkElement e, string name)
    {
        // Sizes are truncated to whole pixels and kept at least 1, because RenderTargetBitmap does
        // not accept a zero width or height; for example, an ActualWidth of 1584.6 gives 1584.
        var w = (int)Math.Max(1, e.ActualWidth);
        var h = (int)Math.Max(1, e.ActualHeight);
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Black is painted first so that transparent areas of the element come out black,
            // since JPEG stores no alpha.
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, w, h));
            // The element is drawn through a VisualBrush into a fresh DrawingVisual. At 96 dpi,
            // one device-independent unit maps to one pixel.
            dc.DrawRectangle(new VisualBrush(e), null, new Rect(0, 0, w, h));
        }
        rtb.Render(dv);
        var enc = new JpegBitmapEncoder { QualityLevel = 88 };
        enc.Frames.Add(BitmapFrame.Create(rtb));
        // File.Create overwrites any image with the same name left from an earlier run.
        using var fs = File.Create(Path.Combine(_dir, name + ".jpg"));
        enc.Save(fs);
        // Logs the pixel size of each saved image, so the log shows any capture that came out at
        // the 1×1 minimum.
        LogText.AppendLine($"{name}: {w}×{h}");
    }
}
