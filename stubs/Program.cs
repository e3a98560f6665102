// Stand-in for the outside servers the program fetches from (CelesTrak, JPL's SBDB, the MPC's CometEls.txt,
// SMHI, MET Norway and the update check's version file), for tests and offline runs. Every answer is computed
// from the request, the clock and the small data files beside this one. Usage: Stubs <port> <version>
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Astronomy.Stubs;

public static class Server
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Main(string[] args)
    {
        using var listener = Start(int.Parse(args[0], Inv), args.Length > 1 ? args[1] : "1.0.0");
        Console.WriteLine($"Stand-in on http://127.0.0.1:{args[0]}/ – Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> and answers in the background until the listener is closed.</summary>
    public static HttpListener Start(int port, string version)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try { var c = await listener.GetContextAsync(); _ = Task.Run(() => Answer(c, version)); }
                catch (Exception) when (!listener.IsListening) { }
            }
        });
        return listener;
    }

    /// <summary>
    /// The request method and headers are never checked, so a request without an identifying
    /// User-Agent still gets an answer here, while the real MET Norway service refuses such
    /// requests.
    /// </summary>
    static void Answer(HttpListenerContext c, string version)
    {
        var q = c.Request.QueryString;
        var path = c.Request.Url!.AbsolutePath;
        var parts = path.Split('/');
        string? body = null;
        try
        {
            body = path switch
            {
                "/NORAD/elements/gp.php" => Tle(q["GROUP"] ?? ""),
                "/sbdb.api" => Sbdb(q["sstr"] ?? ""),
                "/iau/MPCORB/CometEls.txt" => Comets(),
                "/version.json" or "/program/astronomy/version.json" => JsonSerializer.Serialize(new
                {
                    version,
                    url = $"https://downloads.example/program/astronomy/Astronomy-Setup-{version}.exe",
                    notes = $"Version {version} (från den lokala ersättningsservern).",
                    page = "https://downloads.example/program/astronomy/",
                }),
                "/weatherapi/locationforecast/2.0/compact" => Met(D(q["lat"]), D(q["lon"])),
                _ when path.StartsWith("/api/category/snow1g/") => Smhi(D(parts[Array.IndexOf(parts, "lat") + 1]), D(parts[Array.IndexOf(parts, "lon") + 1])),
                _ => null,
            };
        }
        catch (Exception) { }  // a request that can't be read (e.g. no lat) gets 404 like an unknown path
        var bytes = Encoding.UTF8.GetBytes(body ?? "Not found");
        c.Response.StatusCode = body == null ? 404 : 200;
        c.Response.ContentType = (body?.StartsWith('{') == true ? "application/json" : "text/plain") + "; charset=utf-8";
        c.Response.OutputStream.Write(bytes);
        c.Response.Close();
    }

    static double D(string? s) => double.Parse(s!, Inv);
    static string I(FormattableString s) => s.ToString(Inv);
    static double Deg(double x) => (x % 360 + 360) % 360;

    static IEnumerable<string[]> Rows(string file)
    {
        using var r = new StreamReader(typeof(Server).Assembly.GetManifestResourceStream(file)!);
        while (r.ReadLine() is { } line)
            if (line.Length > 0 && line[0] != '#') yield return line.Split('\t');
    }

    // CelesTrak: three-line element sets for the group, the stored elements carried to today 00:00 UTC with the
    // mean motion (mean anomaly) and J2's secular drift (node and perigee).
    static string? Tle(string group)
    {
        var sb = new StringBuilder();
        var epoch = DateTime.UtcNow.Date;
        foreach (var f in Rows("satellites.tsv").Where(f => f[0].Split(',').Contains(group)))
        {
            double i = D(f[5]), e = D(f[7]), n = D(f[10]), b = D(f[11]);
            double dt = (epoch - DateTime.Parse(f[4], Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)).TotalDays;
            double nr = n * 2 * Math.PI / 86400, a = Math.Cbrt(398600.4418 / (nr * nr)), ci = Math.Cos(i * Math.PI / 180);
            double k = 1.5 * 1.08263e-3 * Math.Pow(6378.137 / (a * (1 - e * e)), 2) * n * 360;   // deg/day
            double raan = Deg(D(f[6]) - k * ci * dt), argp = Deg(D(f[8]) + k / 2 * (5 * ci * ci - 1) * dt), m = Deg(D(f[9]) + n * 360 * dt);
            int rev = (int)(Math.Abs(n * dt) % 100000);
            int ex = b == 0 ? 0 : (int)Math.Floor(Math.Log10(Math.Abs(b))) + 1;
            string bstar = I($"{(b < 0 ? '-' : ' ')}{Math.Round(Math.Abs(b) / Math.Pow(10, ex) * 1e5):00000}{(ex < 0 ? '-' : '+')}{Math.Abs(ex)}");
            // The first and second derivatives of mean motion are always written as zero and the
            // element set number is fixed at 999, whereas real CelesTrak elements carry the fitted
            // values for each satellite.
            sb.Append(f[1]).Append('\n')
              .Append(Sum(I($"1 {f[2].PadLeft(5, '0')}U {f[3],-8} {epoch:yy}{epoch.DayOfYear,3:000}.00000000  .00000000  00000-0 {bstar} 0  999"))).Append('\n')
              .Append(Sum(I($"2 {f[2].PadLeft(5, '0')} {i,8:0.0000} {raan,8:0.0000} {Math.Round(e * 1e7),7:0000000} {argp,8:0.0000} {m,8:0.0000} {n,11:0.00000000}{rev,5}"))).Append('\n');
        }
        return sb.Length == 0 ? null : sb.ToString();
    }

    static string Sum(string line) => line + line.Sum(ch => char.IsDigit(ch) ? ch - '0' : ch == '-' ? 1 : 0) % 10;

    // JPL SBDB: orbit and physical parameters as strings, q and tp worked out from a, e and the mean anomaly.
    static string? Sbdb(string sstr)
    {
        var f = Rows("sbdb.tsv").FirstOrDefault(f => f[0] == sstr);
        if (f == null) return null;
        double ep = D(f[2]), e = D(f[3]), a = D(f[4]), ma = D(f[8]), n = 0.9856076686 / Math.Pow(a, 1.5);
        double tp = ep - (ma < 180 ? ma : ma - 360) / n;
        object P(string name, string v) => new { name, value = v };
        var els = new[] { P("e", f[3]), P("a", f[4]), P("q", I($"{a * (1 - e):R}")), P("i", f[5]), P("om", f[6]), P("w", f[7]),
                          P("ma", f[8]), P("tp", I($"{tp:0.######}")), P("n", I($"{n:R}")) };
        var phys = new[] { ("H", 9), ("G", 10), ("diameter", 11) }.Where(p => f[p.Item2].Length > 0).Select(p => P(p.Item1, f[p.Item2]));
        return JsonSerializer.Serialize(new
        {
            signature = new { source = "NASA/JPL Small-Body Database (SBDB) API – stand-in", version = "1.3" },
            @object = new { fullname = f[1], des = sstr },
            orbit = new { epoch = f[2], elements = els },
            phys_par = phys,
        });
    }

    // MPC: CometEls.txt in its fixed columns (perihelion 15–29, q 31–39, e 42–49, angles 52–79, H/G 92–100, name 103–158).
    static string Comets()
    {
        var sb = new StringBuilder();
        foreach (var f in Rows("comets.tsv"))
        {
            var t = f[3].Split(' ');
            string num = f[0].Length > 0 ? I($"{int.Parse(f[0], Inv):0000}") : "    ";
            string H = f[10].Length > 0 ? I($"{D(f[10]),4:0.0}") : "    ", G = f[11].Length > 0 ? I($"{D(f[11]),4:0.0}") : "    ";
            sb.Append(I($"{num}{f[1]}{f[2],-7}  {t[0]} {int.Parse(t[1], Inv):00} {D(t[2]),7:0.0000} {D(f[4]),9:0.000000}  {D(f[5]),8:0.000000}  {D(f[6]),8:0.0000}  {D(f[7]),8:0.0000}  {D(f[8]),8:0.0000}  {f[9]}  {H} {G}  {f[12],-56} {f[13]}")).Append('\n');
        }
        return sb.ToString();
    }

    // Weather: hourly cloud cover (%) and temperature from this hour over two days, a smooth function of place and time.
    static IEnumerable<(string Time, double Cloud, double Temp)> Hours(double lat, double lon)
    {
        var now = DateTime.UtcNow;
        var t0 = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
        // Only 48 hourly steps are produced for both weather formats, while the real SMHI and MET
        // Norway forecasts reach several days further ahead, with coarser steps later on.
        for (int h = 0; h < 48; h++)
        {
            var t = t0.AddHours(h);
            double x = (t - DateTime.UnixEpoch).TotalHours, local = t.Hour + lon / 15;
            double cloud = Math.Clamp(50 + 60 * Math.Sin(x / 9 + lat * 0.3) * Math.Cos(x / 23 + lon * 0.2), 0, 100);
            double season = Math.Cos(2 * Math.PI * (t.DayOfYear - 200) / 365.25) * Math.Sign(lat) * Math.Abs(lat) / 60;
            double temp = 27 - 0.4 * Math.Abs(lat) + 10 * season + 4 * Math.Sin(2 * Math.PI * (local - 9) / 24) - cloud / 40;
            yield return (I($"{t:yyyy-MM-ddTHH:mm:ssZ}"), Math.Round(cloud), Math.Round(temp, 1));
        }
    }

    // SMHI snow1g: cloud_area_fraction in octas, as the real service gives it.
    static string Smhi(double lat, double lon) => JsonSerializer.Serialize(new
    {
        createdTime = I($"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}"),
        geometry = new { type = "Point", coordinates = new[] { new[] { lon, lat } } },
        timeSeries = Hours(lat, lon).Select(h => new { time = h.Time, data = new { air_temperature = h.Temp, cloud_area_fraction = Math.Round(h.Cloud / 12.5) } }),
    });

    static string Met(double lat, double lon) => JsonSerializer.Serialize(new
    {
        type = "Feature",
        geometry = new { type = "Point", coordinates = new[] { lon, lat, 0 } },
        properties = new
        {
            meta = new { updated_at = I($"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}"), units = new { air_temperature = "celsius", cloud_area_fraction = "%" } },
            timeseries = Hours(lat, lon).Select(h => new { time = h.Time, data = new { instant = new { details = new { air_temperature = h.Temp, cloud_area_fraction = h.Cloud } } } }),
        },
    });
}
