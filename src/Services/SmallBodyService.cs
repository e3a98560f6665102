/*
 * Loads orbital elements for a fixed list of dwarf planets and asteroids from the JPL Small-Body
 * Database and for all comets from the Minor Planet Center. Each download is cached as a file in
 * the app's data folder and fetched again only when forced or when the cache is older than 30 days
 * for the bodies or 2 days for the comets. EnsureLoadedAsync hands every caller one shared
 * background LoadAsync run. That run checks each download with the same parser before caching it,
 * then reads the bodies back from the cached files, so a failed download falls back to older data.
 * Finally it replaces both lists, sets Status and raises Updated, and StatesNow turns the loaded
 * elements into positions and magnitudes with no network access.
 */
using System.Globalization;
using System.Net.Http;
using Astronomy.Astro;

namespace Astronomy.Services;

/// <summary>Banelement för kometer (Minor Planet Center, CometEls) och dvärgplaneter/asteroider (JPL Small-Body Database).</summary>
public sealed class SmallBodyService
{
    /// <summary>
    /// Single shared instance, so the lists, the status and the running load task are common to all
    /// callers.
    /// </summary>
    public static SmallBodyService Instance { get; } = new();

    /// <summary>
    /// Replaced as a whole new list at the end of each load and not changed in place afterwards.
    /// </summary>
    public IReadOnlyList<SmallBody> Comets { get; private set; } = Array.Empty<SmallBody>();
    public IReadOnlyList<SmallBody> Dwarfs { get; private set; } = Array.Empty<SmallBody>();
    /// <summary>
    /// Dwarf planets and asteroids come first, then comets.
    /// </summary>
    public IEnumerable<SmallBody> All => Dwarfs.Concat(Comets);
    public string Status { get; private set; } = "Banor för kometer och dvärgplaneter har inte lästs in ännu.";
    /// <summary>
    /// Set at the start of LoadAsync and cleared just before its final Updated event.
    /// </summary>
    public bool Loading { get; private set; }
    /// <summary>
    /// Raised twice per load, once when it starts and once when the lists and Status are final, on
    /// the thread-pool thread running LoadAsync.
    /// </summary>
    public event Action? Updated;

    // Kända dvärgplaneter och asteroider med en kort beskrivning.
    static readonly (string Sstr, string Name, SmallKind Kind, string About)[] Known =
    {
        ("1", "Ceres", SmallKind.Dwarf, "Den största kroppen i asteroidbältet och den enda dvärgplaneten där. Sonden Dawn kretsade runt den 2015–2018 och såg ljusa saltfläckar i kratern Occator – rester av saltvatten från djupet."),
        ("134340", "Pluto", SmallKind.Dwarf, "Räknades som planet 1930–2006. New Horizons flög förbi 2015 och såg glaciärer av kväveis, berg av vattenis och en tunn, blåaktig atmosfär. Har fem månar; den största, Charon, är halva Plutos storlek."),
        ("136199", "Eris", SmallKind.Dwarf, "Nästan lika stor som Pluto men lite tyngre – upptäckten 2005 var orsaken till att Pluto blev dvärgplanet. Ligger i dag omkring 96 AU från solen."),
        ("136108", "Haumea", SmallKind.Dwarf, "Snurrar ett varv på under fyra timmar och har därför formen av en avlång rugbyboll. Har en ring och två månar."),
        ("136472", "Makemake", SmallKind.Dwarf, "En av de ljusaste kropparna i Kuiperbältet, täckt av metanis."),
        ("4", "Vesta", SmallKind.Asteroid, "Den ljusaste asteroiden – ibland synlig för blotta ögat. Dawn kretsade runt den 2011–2012. Ett jättenedslag vid sydpolen skickade ut bitar som har landat på jorden som meteoriter."),
        ("2", "Pallas", SmallKind.Asteroid, "Den näst största asteroiden, med en starkt lutande bana."),
        ("10", "Hygiea", SmallKind.Asteroid, "Den fjärde största kroppen i asteroidbältet – nästan rund, så kanske en dvärgplanet."),
        ("3", "Juno", SmallKind.Asteroid, "En av de första fyra asteroiderna som upptäcktes (1804)."),
        ("433", "Eros", SmallKind.Asteroid, "Jordnära asteroid som sonden NEAR Shoemaker landade på år 2001."),
        ("99942", "Apophis", SmallKind.Asteroid, "En 340 m stor asteroid som passerar bara 32 000 km från jorden den 13 april 2029 – närmare än de geostationära satelliterna. Den syns då med blotta ögat från Europa och Afrika. Ingen risk för nedslag."),
        ("101955", "Bennu", SmallKind.Asteroid, "OSIRIS-REx hämtade prover från Bennu som landade på jorden 2023. De innehåller aminosyror och salter från solsystemets barndom."),
    };

    /// <summary>
    /// The latest load, kept so that repeated calls await the same run instead of starting new
    /// downloads.
    /// </summary>
    Task? _task;

    /// <summary>Hämtar dvärgplaneternas banor från JPL (30 d giltighet) och kometbanorna från <c>CometEls.txt</c> (2 d). Fel hanteras i <see cref="Status"/>.</summary>
    public Task EnsureLoadedAsync(bool force = false)
    {
        // A new load starts when forced, on the first call, or when a finished load produced no
        // bodies at all, for example on a first start without a connection, so a later call
        // retries; otherwise the existing task, running or finished, is returned.
        if (force || _task == null || (_task.IsCompleted && !Dwarfs.Any() && !Comets.Any()))
            _task = Task.Run(() => LoadAsync(force));
        return _task;
    }

    static string PathOf(string file) => Path.Combine(AppInfo.DataFolder, file);

    async Task LoadAsync(bool force)
    {
        Loading = true;
        Status = "Hämtar banor från JPL och Minor Planet Center …";
        Updated?.Invoke();
        bool failed = false;
        // Every request in this load shares this client and its 25-second timeout, and the client
        // is disposed when the load ends.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Astronomy/{AppInfo.Version} (+https://github.com/example-user/Astronomy)");

        // Dvärgplaneter och asteroider: en JSON-fil per kropp i datamappen.
        var dwarfs = new List<SmallBody>();
        // Each body has its own try blocks, so one failing download or unreadable file does not
        // stop the others.
        foreach (var (sstr, name, kind, about) in Known)
        {
            var file = PathOf("sbdb-" + sstr + ".json");
            // The cache counts as fresh when its UTC write time is less than 30 days old.
            bool fresh = File.Exists(file) && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromDays(30);
            if (force || !fresh)
            {
                try
                {
                    // phys-par asks for the physical parameters that ParseSbdb reads for H, G and
                    // the diameter.
                    string url = "https://ssd-api.jpl.nasa.gov/sbdb.api?sstr=" + sstr + "&phys-par=1&full-prec=1";
                    string json = await http.GetStringAsync(AppSettings.Current.Route(url)).ConfigureAwait(false);
                    // Only a reply that yields a body with q, e and tp overwrites the cache, so an
                    // error reply cannot replace a good file; invalid JSON throws and is logged as
                    // a failure.
                    if (ParseSbdb(json, name, kind, about) != null)
                        await File.WriteAllTextAsync(file, json).ConfigureAwait(false);
                }
                catch (Exception ex) { failed = true; Infrastructure.Log.Error("Banan för " + name + " kunde inte hämtas", ex); }
            }
            // The file is read back even right after a download, so fresh, stale and
            // failed-download cases take one path; a body with no cache file at all is left out.
            if (File.Exists(file))
                try { var b = ParseSbdb(await File.ReadAllTextAsync(file).ConfigureAwait(false), name, kind, about); if (b != null) dwarfs.Add(b); }
                catch (Exception ex) { Infrastructure.Log.Error("Sparad bana för " + name + " kunde inte läsas", ex); }
        }

        // Kometerna: hela CometEls.txt i en fil.
        var comets = new List<SmallBody>();
        var cfile = PathOf("CometEls.txt");
        // The same freshness test as for the bodies, with a limit of 2 days.
        bool cfresh = File.Exists(cfile) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cfile) < TimeSpan.FromDays(2);
        if (force || !cfresh)
        {
            try
            {
                string text = await http.GetStringAsync(AppSettings.Current.Route("https://minorplanetcenter.net/iau/MPCORB/CometEls.txt")).ConfigureAwait(false);
                // The text is cached only if more than 50 comets parse from it, which keeps a
                // truncated or error page from replacing the stored file.
                if (ParseComets(text).Count > 50) await File.WriteAllTextAsync(cfile, text).ConfigureAwait(false);
            }
            catch (Exception ex) { failed = true; Infrastructure.Log.Error("Kometbanor kunde inte hämtas", ex); }
        }
        if (File.Exists(cfile))
            try { var text = await File.ReadAllTextAsync(cfile).ConfigureAwait(false); comets = ParseComets(text); }
            catch (Exception ex) { Infrastructure.Log.Error("Sparade kometbanor kunde inte läsas", ex); }

        // Both lists are swapped in at once, after all parsing is done.
        Dwarfs = dwarfs; Comets = comets;
        // Local write time of the comet file, shown in the status text.
        DateTime? when = File.Exists(cfile) ? File.GetLastWriteTime(cfile) : null;
        // With data present, the status gives both counts, the comet file's time as day, short
        // Swedish month and hour:minute, and a note that older data is in use if any download
        // failed.
        Status = dwarfs.Count + comets.Count == 0
            ? (failed ? "Banorna kunde inte hämtas – kontrollera internetanslutningen." : "Inga banor.")
            : $"{dwarfs.Count} dvärgplaneter och asteroider (JPL) · {comets.Count} kometer (Minor Planet Center" + (when is DateTime w ? ", " + w.ToString("d MMM HH:mm", new CultureInfo("sv-SE")) + ")" : ")") + (failed ? " · kunde inte uppdateras, äldre data används" : "");
        Loading = false;
        Updated?.Invoke();
    }

    // ---------- JPL sbdb-json ----------
    static SmallBody? ParseSbdb(string json, string name, SmallKind kind, string about)
    {
        // Invalid JSON throws here and reaches the caller, which logs it.
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A reply without orbit.elements yields no body.
        if (!root.TryGetProperty("orbit", out var orbit) || !orbit.TryGetProperty("elements", out var els)) return null;
        double q = Element("q", els), e = Element("e", els), tp = Element("tp", els);
        // q, e and tp are required; i, om and w may stay NaN.
        if (double.IsNaN(q) || double.IsNaN(e) || double.IsNaN(tp)) return null;
        // H and G come from phys_par; a missing G becomes 0.15, the usual slope value of the H–G
        // magnitude system.
        double H = Physical("H", root, "phys_par"), G = Physical("G", root, "phys_par");
        return new SmallBody
        {
            Name = name, Kind = kind, Q = q, E = e,
            I = Element("i", els), Node = Element("om", els), Peri = Element("w", els),
            Tp = tp, H = H,
            G = double.IsNaN(G) ? 0.15 : G, DiameterKm = Physical("diameter", root, "phys_par"), About = about,
        };
        // Scans an array of objects with name and value and parses the first matching string value
        // with the invariant culture; a missing or non-numeric value gives NaN.
        double Element(string n, System.Text.Json.JsonElement a)
        {
            foreach (var p in a.EnumerateArray())
                if (p.GetProperty("name").GetString() == n && p.TryGetProperty("value", out var v)
                    && v.ValueKind == System.Text.Json.JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) return x;
            return double.NaN;
        }
        // Works like Element on the array under the given root property, and gives NaN if that
        // property is absent or is not an array.
        double Physical(string n, System.Text.Json.JsonElement a, string property)
        {
            if (!a.TryGetProperty(property, out var arr) || arr.ValueKind != System.Text.Json.JsonValueKind.Array) return double.NaN;
            foreach (var p in arr.EnumerateArray())
                if (p.GetProperty("name").GetString() == n && p.TryGetProperty("value", out var v)
                    && v.ValueKind == System.Text.Json.JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) return x;
            return double.NaN;
        }
    }

    // ---------- Minor Planet Center: CometEls.txt (fasta kolumner) ----------
    public static List<SmallBody> ParseComets(string text)
    {
        var l = new List<SmallBody>();
        var ci = CultureInfo.InvariantCulture;
        // Splitting on '\n' and trimming '\r' handles both Unix and Windows line endings.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // Takes 1-based inclusive columns, clamped to the line end, so F(15, 18) is
            // Substring(14, 4).
            string F(int from, int to) => line.Substring(from - 1, Math.Min(to, line.Length) - from + 1).Trim();
            // Lines shorter than 102 characters or without a numeric year and month in the
            // perihelion-date columns are skipped.
            if (line.Length < 102 || !int.TryParse(F(15, 18), out var ey) || !int.TryParse(F(20, 21), out var em)) continue;
            if (!double.TryParse(F(23, 29), NumberStyles.Float, ci, out var ed)) continue;
            if (!double.TryParse(F(31, 39), NumberStyles.Float, ci, out var q)) continue;
            if (!double.TryParse(F(42, 49), NumberStyles.Float, ci, out var e)) continue;
            if (!double.TryParse(F(52, 59), NumberStyles.Float, ci, out var peri)) continue;
            if (!double.TryParse(F(62, 69), NumberStyles.Float, ci, out var node)) continue;
            if (!double.TryParse(F(72, 79), NumberStyles.Float, ci, out var inc)) continue;
            // A blank H gives NaN; a blank G defaults to 4, not the 0.15 used in ParseSbdb.
            double H = double.TryParse(F(92, 95), NumberStyles.Float, ci, out var hv) ? hv : double.NaN;
            double G = double.TryParse(F(97, 100), NumberStyles.Float, ci, out var gv) ? gv : 4;
            // The name runs from column 103 to column 158 at most, and a line without a name is
            // skipped.
            var name = line.Length >= 103 ? F(103, Math.Min(158, line.Length)) : "";
            if (name.Length == 0) continue;
            // The fractional day becomes the time of day: 12.3456 gives day 12 at 00:00 UTC plus
            // 0.3456 days, about 08:17:40.
            int day = (int)Math.Floor(ed); DateTime tp;
            // An impossible date, such as month 13, throws and the line is skipped.
            try { tp = new DateTime(ey, em, Math.Max(1, day), 0, 0, 0, DateTimeKind.Utc).AddDays(ed - day); }
            catch (ArgumentOutOfRangeException) { continue; }
            // The perihelion time is stored as a Julian day in Tp.
            double jt = SkyFrame.JulianDay(tp);
            l.Add(new SmallBody { Name = name, Kind = SmallKind.Comet, Q = q, E = e, I = inc, Node = node, Peri = peri, Tp = jt, H = H, G = G, About = "" });
        }
        return l;
    }

    /// <summary>Alla dvärgplaneter och asteroider, plus kometer med magnitud högst <paramref name="cometLimit"/>: läge och magnitud vid <paramref name="f"/>. Bara data som redan lästs in – ingen nätåtkomst här.</summary>
    public List<SmallState> StatesNow(SkyFrame f, double cometLimit = 15)
    {
        var l = new List<SmallState>();
        // Dwarf planets and asteroids are always included, whatever their magnitude.
        foreach (var b in Dwarfs) l.Add(b.State(f));
        // Comets need a known magnitude no brighter than the limit: with the limit at 15, a comet
        // at 14.8 is kept and one at 15.2 is dropped.
        foreach (var b in Comets) { var s = b.State(f); if (!double.IsNaN(s.Magnitude) && s.Magnitude <= cometLimit) l.Add(s); }
        return l;
    }
}
