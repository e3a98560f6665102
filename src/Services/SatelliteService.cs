/*
 * Fetches satellite element sets, keeps them as local files, and builds one Sgp4 propagator per
 * NORAD number. EnsureLoadedAsync hands out a shared load task. LoadAsync downloads each group
 * when forced or when its file is stale, reads every saved file, merges them, sets Status and
 * raises Updated at both ends. Look turns one propagated position into a view from an observer.
 * Passes calls Look repeatedly to find rises, follow each pass and judge whether it can be seen.
 */
using System.Net.Http;
using Astronomy.Astro;

namespace Astronomy.Services;

/// <summary>Elementen från CelesTrak, propagerade i vår SGP4.</summary>
public sealed class SatelliteService
{
    /// <summary>
    /// Single shared instance, so every caller sees the same loaded state.
    /// </summary>
    public static SatelliteService Instance { get; } = new();
    public Sgp4? Iss { get; private set; }
    public Sgp4? Tiangong { get; private set; }
    /// <summary>
    /// Starts empty so that Count is usable before any load, and is replaced as a whole by each
    /// load.
    /// </summary>
    public IReadOnlyList<Sgp4> All { get; private set; } = Array.Empty<Sgp4>();
    /// <summary>
    /// Last-write time of the oldest file that was read, so the status reports the stalest element
    /// set in use.
    /// </summary>
    public DateTime? DataTimeUtc { get; private set; }
    public string Status { get; private set; } = "Satellitdata har inte lästs in ännu.";
    public bool Loading { get; private set; }
    /// <summary>
    /// Because the awaits use ConfigureAwait(false), the final invocation may run on a thread-pool
    /// thread.
    /// </summary>
    public event Action? Updated;

    /// <summary>
    /// Each pair maps a group name to the file that caches it. Order matters, because the earlier
    /// group wins when a NORAD number appears twice.
    /// </summary>
    static readonly (string, string)[] Groups =
    {
        ("stations", "tle-stations.txt"),   // ISS, Kinesiska rymdstationen, fraktfarkosterna
        ("visual", "tle-visual.txt"),
    };
    const string Url = "https://celestrak.org/NORAD/elements/gp.php?GROUP={0}&FORMAT=tle";
    /// <summary>
    /// Shared, so that callers arriving during a load await the same task.
    /// </summary>
    Task? _loadTask;

    /// <summary>Hämtar banelementen, läser från mapp och propagerar. Resultatet lagras i <see cref="All"/>.</summary>
    public Task EnsureLoadedAsync(bool forceDownload = false)
    {
        // A new load starts only when forced, when none has run, or when a finished load produced
        // no satellites. A load that is still running is returned as it is.
        if (forceDownload || _loadTask == null || (_loadTask.IsCompleted && All.Count == 0))
            _loadTask = LoadAsync(forceDownload);
        return _loadTask;
    }

    async Task LoadAsync(bool force)
    {
        Loading = true;
        Status = "Hämtar satellitdata från CelesTrak …";
        Updated?.Invoke();
        var texts = new List<string>();
        DateTime? oldest = null;
        var downloaded = false; bool failed = false;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Astronomy/{AppInfo.Version} (+https://github.com/example-user/Astronomy)");
        foreach (var (group, file) in Groups)
        {
            var path = Path.Combine(AppInfo.DataFolder, file);
            // A file written 13 hours ago counts as stale and is fetched again. A missing file is
            // never fresh.
            bool fresh = File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < TimeSpan.FromHours(12);
            if (force || !fresh)
            {
                try
                {
                    string t = await http.GetStringAsync(AppSettings.Current.Route(string.Format(Url, group))).ConfigureAwait(false);
                    // The response is saved only if it looks like element lines and parses to at
                    // least one set. Otherwise the old file stays in place.
                    if (t.Contains("1 ") && t.Contains("2 ") && Tle.ParseMany(t).Count > 0)
                    { await File.WriteAllTextAsync(path, t).ConfigureAwait(false); downloaded = true; }
                }
                catch (Exception ex)
                {
                    // failed stays set even if another group downloads. downloaded is true only
                    // after a successful write.
                    failed = true;
                    Infrastructure.Log.Error($"Satellitdata ({group}) kunde inte hämtas", ex);
                }
            }
            // The file is read whether or not the download worked, so an older copy serves as
            // fallback.
            if (File.Exists(path))
            {
                try
                {
                    texts.Add(await File.ReadAllTextAsync(path).ConfigureAwait(false));
                    var m = File.GetLastWriteTimeUtc(path);
                    if (oldest == null || m < oldest) oldest = m;
                }
                catch (Exception ex) { Infrastructure.Log.Error("Sparad satellitdata kunde inte läsas", ex); }
            }
        }
        var dict = new Dictionary<int, Sgp4>();
        foreach (var t in texts)
            foreach (var tle in Tle.ParseMany(t))
                if (!dict.ContainsKey(tle.Norad)) dict[tle.Norad] = new Sgp4(tle);
        All = dict.Values.Where(s => s.Supported).ToList();
        // These come from the whole dictionary, so they are set even when Supported excludes them
        // from All.
        Iss = dict.GetValueOrDefault(25544);
        Tiangong = dict.GetValueOrDefault(48274);
        DataTimeUtc = oldest;
        // With no satellites, the text depends on whether any download threw. Otherwise it gives
        // the count and the local time of the oldest data, noting when nothing could be refreshed.
        Status = All.Count == 0
            ? (failed ? "Satellitdata kunde inte hämtas – kontrollera internetanslutningen. ISS och satelliter visas när data finns." : "Ingen satellitdata.")
            : $"{All.Count} satelliter · banelement från {oldest?.ToLocalTime():d MMM HH:mm}" + (failed && !downloaded ? " (kunde inte uppdateras – äldre data används)" : "");
        Loading = false;
        Updated?.Invoke();
    }

    /// <summary>Hur en satellit syns från en ort: riktning, höjd, azimut, avstånd, höjd över jorden, fart, om den är solbelyst, uppskattad ljusstyrka och punkten rakt under den.</summary>
    /// <param name="sunDirOfDate">Solens riktning som enhetsvektor för datumets ekvator; beräknas om den saknas.</param>
    public static SatLook? Look(Sgp4 sat, DateTime utc, double latDeg, double lonDeg, Vec3? sunDirOfDate = null)
    {
        var pr = sat.Propagate(utc); if (pr == null) return null;
        var (pos, vel) = pr.Value;
        var f = new SkyFrame(utc, latDeg, lonDeg);
        var o = Sgp4.ObserverPosition(latDeg, f.LstDeg);
        // Subtracting the observer's position gives the observer-to-satellite vector, whose length
        // is the range.
        var rel = pos - o;
        double range = rel.Length;
        // till horisontsystemet
        double th = f.LstDeg * AstroMath.Deg, ct = Math.Cos(-th), st = Math.Sin(-th);
        var eq = new Vec3(ct * rel.X - st * rel.Y, st * rel.X + ct * rel.Y, rel.Z);
        var phi = latDeg * AstroMath.Deg; var sp = Math.Sin(phi); var cp = Math.Cos(phi);
        var h = new Vec3(-sp * eq.X + cp * eq.Z, eq.Y, cp * eq.X + sp * eq.Z);
        var dirUnit = h.Normalized();
        var (alt, az) = SkyFrame.AltAz(dirUnit);
        // skugga
        var sun = sunDirOfDate ?? SunDir(f);
        double sdot = pos.Dot(sun);
        // The shadow is a cylinder. The satellite is lit on the sun side, or on the night side if
        // its distance from the Earth–sun axis exceeds Earth's radius, so 6000 km off-axis behind
        // Earth counts as shadowed.
        bool lit = sdot > 0 || (pos - sun * sdot).Length > Sgp4.EarthRadiusKm;
        // ljusstyrka: standardmagnitud, avstånd och fasvinkel
        double intrinsic = sat.Tle.Norad == 25544 ? -1.8 : (sat.Tle.Norad == 48274 ? -0.8 : 4.0);
        var toObs = (-rel).Normalized();
        // alpha is the phase angle between the sun and the satellite-to-observer direction. The
        // phase term equals π at 0 and 0 at π, and is floored at 0.01 before the logarithm.
        double alpha = Math.Acos(Math.Clamp(sun.Dot(toObs), -1, 1));
        double phase = Math.Sin(alpha) + (Math.PI - alpha) * Math.Cos(alpha);
        // At 1000 km and α = 0 the distance term is 0 and the phase term is −2.5·log10 π ≈ −1.24,
        // so an intrinsic −1.8 gives about −3.0. Doubling the range adds about 1.5.
        double mag = intrinsic + 5 * Math.Log10(range / 1000) - 2.5 * Math.Log10(Math.Max(phase, 0.01));
        // punkten rakt under satelliten
        double gmst = f.GmstDeg;
        // The longitude is the inertial angle minus GMST, wrapped to ±180°. The latitude is
        // geocentric, from z over the radius.
        double ssLon = AstroMath.Norm180(Math.Atan2(pos.Y, pos.X) * AstroMath.Rad - gmst);
        double ssLat = Math.Asin(pos.Z / pos.Length) * AstroMath.Rad;
        // The height is measured above a spherical Earth.
        return new SatLook(sat, dirUnit, alt, az, range, pos.Length - Sgp4.EarthRadiusKm, vel.Length, lit, mag, ssLat, ssLon);
    }

    public static Vec3 SunDir(SkyFrame frame)
    {
        // solens geocentriska enhetsvektor, precesserad till datumet
        var e = SolarSystem.ComputeBody(SolarSystem.Sun, frame.T).Geo;
        return frame.Precession.Apply(e.Normalized());
    }

    /// <summary>Passager över en ort från <paramref name="fromUtc"/> och <paramref name="days"/> dagar framåt, med minst 10° maxhöjd.</summary>
    public static List<SatPass> Passes(Sgp4 sat, DateTime fromUtc, double days, City city)
    {
        // A failed propagation counts as −90°, so it reads as below the horizon.
        double Alt(DateTime t) => Look(sat, t, city.Lat, city.Lon)?.AltDeg ?? -90;
        var list = new List<SatPass>();
        var end = fromUtc.AddDays(days);
        var t0 = fromUtc;
        double a0 = Alt(t0);
        while (t0 < end)
        {
            var t1 = t0.AddSeconds(60);
            double a1 = Alt(t1);
            // A rise is caught only as a sign change between samples 60 s apart.
            if (a0 < 0 && a1 >= 0) // uppgång i horisonten
            {
                // finjustera uppgången (binärsökning, 8 steg)
                DateTime lo = t0, hi = t1;
                // Eight halvings narrow 60 s to about 0.23 s. hi stays the earliest time known to
                // be at or above the horizon.
                for (int i = 0; i < 8; i++) { var mid = lo + (hi - lo) / 2; if (Alt(mid) < 0) lo = mid; else hi = mid; }
                var rise = hi;
                // följ passagen till nedgången; samla maxhöjd och när den syns
                double mx = -90; DateTime mxAt = rise;
                bool anyVisible = false; double brightest = 99; DateTime? firstBright = null, lastBright = null;
                SatLook? LookAt(DateTime t) => Look(sat, t, city.Lat, city.Lon);
                var t = rise;
                while (true)
                {
                    var l = LookAt(t);
                    if (l == null || l.AltDeg < 0) break;
                    if (l.AltDeg > mx) { mx = l.AltDeg; mxAt = t; }
                    // synlig?
                    var fr = new SkyFrame(t, city.Lat, city.Lon);
                    var sun = fr.ToHorizon(SolarSystem.ComputeBody(SolarSystem.Sun, fr.T).Geo.Normalized());
                    var (sunAlt, _) = SkyFrame.AltAz(sun);
                    // A dark sky means the sun is more than 6° below the horizon. The window and
                    // brightest magnitude count only samples at 10° altitude or higher.
                    bool visible = l.Sunlit && sunAlt < -6; // solbelyst satellit mot mörk himmel
                    if (visible && l.AltDeg >= 10) { anyVisible = true; firstBright ??= t; lastBright = t; brightest = Math.Min(brightest, l.Magnitude); }
                    t = t.AddSeconds(10);
                    // Tracking stops 30 minutes after rise even if the satellite is still up.
                    if ((t - rise).TotalMinutes > 30) break;
                }
                // This is the first sample below the horizon, or the time at the 30-minute cap.
                var end2 = t;
                var riseLook = LookAt(rise); var endLook = LookAt(end2);
                // Passes peaking below 10° are dropped. Kept passes that are never visible have
                // brightest 99 and null window times.
                if (mx >= 10)
                    // även passager som inte syns tas med
                    list.Add(new SatPass(sat, rise, mxAt, end2, mx, riseLook?.AzDeg ?? 0, endLook?.AzDeg ?? 0, anyVisible, brightest, firstBright, lastBright));
                // a0 is forced negative so that the next sample at or above the horizon starts a
                // new pass.
                t0 = end2; a0 = -1; // hoppa över den här omgången
            }
            else { a0 = a1; t0 = t1; }
        }
        return list;
    }
}
