/*
 * Builds a sorted list of astronomical events (moon phases, eclipses, seasons, perihelion and
 * aphelion, planet oppositions, elongations and conjunctions, close passes of the Moon, and meteor
 * shower peaks) for a UTC span and a city. Compute is the single entry point: it runs each
 * generator in turn, and every generator appends to one shared list. The generators share two
 * searches. Crossings finds the times where a function rises through zero. Extrema finds local
 * minima or maxima of a distance or angle. Each event is then given Swedish headline, explanation
 * and local-visibility text, plus a sky selection and the UTC instant to show it at.
 */
using System.Globalization;

namespace Astronomy.Astro;

/// <summary>
/// The upcoming-events generator: computes astronomical events in a time span for a chosen
/// city. All of it runs locally — AstroMath, SolarSystem and RiseSet. Each event carries a
/// category key whose explanation is given by <see cref="Deep"/>.
/// </summary>
public static class AstroEvents
{
    /// <summary>
    /// Swedish culture used for all number and time formatting, so decimals come out with a comma
    /// and thousands are grouped, e.g. N(0.98329, 4) gives "0,9833".
    /// </summary>
    private static readonly CultureInfo Sv = new CultureInfo("sv-SE");

    /// <summary>Julian centuries since J2000 for a UTC instant (with ΔT ≈ 69.2 s).</summary>
    private static double T(DateTime utc)
        => (SkyFrame.JulianDay(utc) + SkyFrame.DeltaTSeconds / 86400.0 - 2451545.0) / 36525.0;

    /// <summary>
    /// Converts to the machine's local time zone before formatting, so clock times in the text
    /// follow that zone rather than the city's longitude.
    /// </summary>
    private static string Clock(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.Local).ToString("HH:mm", Sv);
    /// <summary>
    /// Formats with the culture's "N" pattern and d decimals; with the default d = 0, 357123.6 is
    /// rounded to a whole grouped number.
    /// </summary>
    private static string N(double v, int d = 0) => v.ToString("N" + d, Sv);

    /// <summary>Times where f goes from negative to non-negative (a crossing), refined by bisection.</summary>
    private static List<DateTime> Crossings(Func<DateTime, double> f, DateTime from, DateTime to, TimeSpan step)
    {
        // Scans the span on a fixed grid and bisects each step where the sampled value goes from
        // negative to non-negative. During bisection f(a) stays negative and f(b) non-negative,
        // and b is returned. After 28 halvings a 6-hour step narrows to about 0.08 ms and a 1-day
        // step to about 0.3 ms. An empty or reversed span gives an empty list.
        var list = new List<DateTime>();
        DateTime t0 = from;
        double v0 = f(t0);
        // The samples include 'from' and 'to'; the last step is shortened when the span is not a
        // whole number of steps.
        for (DateTime t1 = from + step; t0 < to; t1 += step)
        {
            // Clamping t1 to 'to' also ends the loop, because t0 becomes 'to' on the next
            // assignment.
            if (t1 > to) t1 = to;
            double v1 = f(t1);
            // A rise of 90° or more in one step is the jump from about −180 to +180, not a real
            // zero crossing. For example, v0 = −178 and v1 = +179 differ by 357 and are skipped.
            if (v0 < 0 && v1 >= 0 && v1 - v0 < 90) // ignore the wrap-around step of a ±180°-wrapped function
            {
                var a = t0; var b = t1;
                for (int i = 0; i < 28; i++)
                {
                    var m = a + (b - a) / 2;
                    if (f(m) < 0) a = m; else b = m;
                }
                list.Add(b);
            }
            t0 = t1; v0 = v1;
        }
        return list;
    }

    /// <summary>Local minima (sign +1) or maxima (sign −1) of g, refined with the fine step.</summary>
    private static List<(DateTime When, double Value)> Extrema(
        Func<DateTime, double> g, DateTime from, DateTime to, TimeSpan step, int sign, TimeSpan fine)
    {
        // Works on sign·g, so both cases become a minimum search, and the value is multiplied back
        // by sign before it is returned. The first and last grid samples are never reported, so an
        // extremum lying at the edge of the span is missed. On a flat pair of equal samples only
        // the later one qualifies, because the left test allows equality and the right test does
        // not.
        var list = new List<(DateTime, double)>();
        // sample at the coarse grid first
        var grid = new List<DateTime>();
        for (var t = from; t <= to; t += step) grid.Add(t);
        // Adds the end point when the span is not a whole number of steps, so the last coarse
        // interval is still examined.
        if (grid[^1] < to) grid.Add(to);
        double[] s = grid.Select(t => sign * g(t)).ToArray(); // +1/−1 gives a minimum/maximum
        for (int i = 1; i + 1 < s.Length; i++)
        {
            if (s[i] <= s[i - 1] && s[i] < s[i + 1])
            {
                DateTime best = grid[i];
                double bv = s[i];
                // The refinement covers both neighbouring coarse intervals. With a 1-day step and
                // a 2-hour fine step, that is 25 samples over 48 hours. Only a strictly smaller
                // value replaces the grid minimum.
                for (var t = grid[i - 1]; t <= grid[i + 1]; t += fine)
                {
                    double v = sign * g(t);
                    if (v < bv) { bv = v; best = t; }
                }
                list.Add((best, sign * bv));
            }
        }
        return list;
    }

    /// <summary>
    /// The Earth's heliocentric vector negated is the Sun's direction seen from the Earth. It is
    /// turned from equatorial to ecliptic coordinates, and its longitude in degrees is taken.
    /// </summary>
    private static double SunLonJ2000(DateTime utc)
        => AstroMath.EquatorialToEcliptic(-SolarSystem.EarthHelio(T(utc))).ToSpherical().lon;

    /// <summary>
    /// Angle in degrees between two directions. The clamp keeps rounding from pushing the dot
    /// product just past ±1, where Acos would return NaN.
    /// </summary>
    private static double Separation(Vec3 a, Vec3 b)
        => Math.Acos(Math.Clamp(a.Normalized().Dot(b.Normalized()), -1, 1)) * AstroMath.Rad;

    /// <summary>
    /// Converts the UTC instant to Julian centuries through T, so the ΔT offset is applied for
    /// every body looked up here.
    /// </summary>
    private static BodyState Body(BodyInfo b, DateTime utc) => SolarSystem.ComputeBody(b, T(utc));

    /// <summary>Sun's sunrise/sunset at a city, using its horizontal position (so local time).</summary>
    private static RiseSetResult SunRiseSet(DateTime localDate, City city)
        => RiseSet.Compute(localDate, city.Lat, city.Lon,
            fr => SkyFrame.AltAz(fr.ToHorizon(SolarSystem.ComputeBody(SolarSystem.Sun, fr.T).Geo.Normalized())).altDeg, -0.833);

    /// <summary>
    /// Uses the topocentric horizon position for the city, which matters most for the Moon, whose
    /// parallax is close to a degree.
    /// </summary>
    private static double AltOf(BodyInfo b, DateTime utc, City city)
    {
        var fr = new SkyFrame(utc, city.Lat, city.Lon);
        return SkyFrame.AltAz(Topocentric.Horizon(SolarSystem.ComputeBody(b, fr.T), fr)).altDeg;
    }

    /// <summary>Local wall-clock instant → UTC, even when it falls in a daylight-saving gap.</summary>
    private static DateTime LocalToUtc(DateTime local)
    {
        // A local time inside a daylight-saving gap makes the conversion throw ArgumentException.
        // The catch then retries one hour later, which lands past a one-hour gap.
        try { return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.Local); }
        catch (ArgumentException) { return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local.AddHours(1), DateTimeKind.Unspecified), TimeZoneInfo.Local); }
    }

    /// <summary>All events in (fromUtc, toUtc], sorted. progress reports coarse progress.</summary>
    public static List<AstroEvent> Compute(DateTime fromUtc, DateTime toUtc, City city, IProgress<string>? progress = null)
    {
        // The generators run in a fixed order and all append to one list. The final OrderBy is
        // stable, so events with equal times keep this insertion order.
        void Step(string s) => progress?.Report(s);
        var list = new List<AstroEvent>();
        Step("Månfaser och förmörkelser …");
        MoonPhases(list, fromUtc, toUtc, city);
        Step("Solen …");
        Seasons(list, fromUtc, toUtc, city);
        Perihelion(list, fromUtc, toUtc);
        Step("Planeterna …");
        Oppositions(list, fromUtc, toUtc, city);
        Elongations(list, fromUtc, toUtc, city);
        PlanetConjunctions(list, fromUtc, toUtc, city);
        Step("Månen möter planeter och stjärnor …");
        MoonConjunctions(list, fromUtc, toUtc, city);
        Step("Meteorskurar …");
        Meteors(list, fromUtc, toUtc, city);
        return list.OrderBy(e => e.Utc).ToList();
    }

    /// <summary>Meteor showers: peak date, rate at the maximum, and why they radiate from a point.</summary>
    private sealed record Shower(
        string Name, double SunLon, int Zhr, double RaDeg, double DecDeg, string Con, string Parent);
    /// <summary>
    /// Each shower is given by the solar longitude of its peak, its ZHR, the radiant's right
    /// ascension and declination in degrees, a constellation abbreviation, and a parent-body text.
    /// Meteors finds the date each year when the Sun reaches that longitude.
    /// </summary>
    private static readonly Shower[] Showers =
    [
        new("Kvadrantiderna", 283.15, 110, 230, 49, "Boo", "asteroiden 2003 EH1 (troligen en utslocknad komet)"),
        new("Lyriderna", 32.32, 18, 271, 34, "Lyr", "kometen C/1861 G1 Thatcher"),
        new("Eta Akvariderna", 45.5, 50, 338, -1, "Aqr", "Halleys komet"),
        new("Perseiderna", 140, 100, 48, 58, "Per", "kometen 109P/Swift–Tuttle"),
        new("Orioniderna", 208, 20, 95, 16, "Ori", "Halleys komet"),
        new("Leoniderna", 235.27, 15, 152, 22, "Leo", "kometen 55P/Tempel–Tuttle"),
        new("Geminiderna", 262.2, 150, 112, 33, "Gem", "asteroiden 3200 Phaethon"),
        new("Ursiderna", 270.7, 10, 217, 76, "UMi", "kometen 8P/Tuttle"),
    ];

    /// <summary>
    /// The four phases are the times the Moon's phase angle crosses 0, 90, 180 and 270°, found with
    /// a 6-hour grid. Eclipses are checked only at new and full moon, and only when the Moon's
    /// ecliptic latitude is small.
    /// </summary>
    private static void MoonPhases(List<AstroEvent> list, DateTime from, DateTime to, City city)
    {
        var topic = new SkySelection(null, SolarSystem.Moon, null, null);
        foreach (var (target, name) in new[] { (0.0, "Nymåne"), (90.0, "Första kvarteret"), (180.0, "Fullmåne"), (270.0, "Sista kvarteret") })
        {
            // The target is subtracted before wrapping into ±180, so each phase becomes a zero
            // crossing. For new moon the wrap sends 359° to −1°, which then rises through 0.
            foreach (var when in Crossings(u => AstroMath.Norm180(SolarSystem.MoonPhaseAngle(T(u)) - target), from, to, TimeSpan.FromHours(6)))
            {
                var mp = SolarSystem.MoonEclipticOfDate(T(when));
                double moonLat = mp.lat, dist = mp.km;
                string ex = target == 0 ? "Månen står mellan jorden och solen och syns inte. Bra tid för att se svaga objekt som galaxer och nebulosor." :
                            target == 90 ? "Halvmåne på kvällshimlen. Längs gränsen mellan ljus och skugga syns kratrarna allra bäst i kikare." :
                            target == 180 ? "Månen står mitt emot solen och lyser hela natten." : "Halvmåne på morgonhimlen.";
                string headline = name, sub = ex, cat = "moon";
                // A full moon closer than 360 000 km is relabelled as a supermoon with its own
                // category key. A full moon at 358 000 km qualifies, and one at 365 000 km does
                // not.
                if (target == 180 && dist < 360000)
                {
                    headline = "Fullmåne – supermåne";
                    sub = $"Fullmånen inträffar nära perigeum: bara {N(dist, 0)} km bort. Den ser ≈ 7 % större och 15 % ljusare ut än en vanlig fullmåne.";
                    cat = "supermoon";
                }

                // Rise and set are computed for the local date of the phase instant, using a
                // +0.125° altitude threshold for the Moon. A missing rise or set prints as a dash.
                var rs = RiseSet.Compute(TimeZoneInfo.ConvertTimeFromUtc(when, TimeZoneInfo.Local), city.Lat, city.Lon,
                    fr => SkyFrame.AltAz(fr.ToHorizon(SolarSystem.ComputeBody(SolarSystem.Moon, fr.T).Geo.Normalized())).altDeg, +0.125);
                string detail = target == 0 ? "Syns inte." : $"Månen går upp {rs.Rise?.ToString("HH:mm", Sv) ?? "–"} och ned {rs.Set?.ToString("HH:mm", Sv) ?? "–"} i {city.Name}.";
                // the phase instant is geocentric; select the Moon at its transit over the city instead
                DateTime selected = target == 0 ? when : (rs.Transit is DateTime tr ? LocalToUtc(tr) : when);
                list.Add(new AstroEvent(when, EventCategory.Moon, headline, sub, detail, topic, selected, cat));

                // A solar eclipse needs |latitude| below 1.55° at new moon, and a lunar one below
                // 1.6° at full moon. Only then is a separate eclipse event added.
                if (target == 0 && Math.Abs(moonLat) < 1.55) list.Add(SolarEclipse(when, moonLat, city));
                if (target == 180 && Math.Abs(moonLat) < 1.6) list.Add(LunarEclipse(when, moonLat, city));
            }
        }
    }

    private static AstroEvent LunarEclipse(DateTime t, double lat, City city)
    {
        double al = Math.Abs(lat);
        // Classified from |latitude| alone. Below 0.6° it is total or partial, below 1.0° partial,
        // otherwise penumbral; for example 0.8° gives "Delvis månförmörkelse".
        string type = al < 0.6 ? "Månförmörkelse (total eller delvis)" : al < 1.0 ? "Delvis månförmörkelse" : "Halvskuggeförmörkelse av månen";
        string text = al < 1.0
            ? "Månen går in i jordens skugga. Vid en total förmörkelse blir den kopparröd – den lyses upp av solljus som har brutits genom jordens atmosfär, alla världens solnedgångar på en gång."
            : "Månen passerar bara jordens halvskugga och mörknar svagt – svårt att se med blotta ögat.";
        // Visibility is judged at one instant, the eclipse midpoint t. A positive Moon altitude
        // there gives the "visible" text.
        double alt = AltOf(SolarSystem.Moon, t, city);
        string loc = alt > 0
            ? $"Syns från {city.Name}: månen står {N(alt, 0)}° över horisonten vid förmörkelsens mitt (kl. {Clock(t)})."
            : $"Syns inte från {city.Name} vid mitten – månen är under horisonten. Kan synas från andra delar av jorden.";
        return new AstroEvent(t, EventCategory.Eclipse, type,
            text + " Typen är uppskattad ur månens latitud.", loc,
            new SkySelection(null, SolarSystem.Moon, null, null), t, "lunar");
    }

    private static AstroEvent SolarEclipse(DateTime t, double mlat, City city)
    {
        double al = Math.Abs(mlat);
        string type = al < 1.05 ? "Solförmörkelse (total eller ringformig)" : "Delvis solförmörkelse";
        string text = al < 1.05
            ? "Månen passerar rakt framför solen sett från ett smalt band på jorden. Är månen nära nog blir förmörkelsen total, annars ringformig – en ring av sol runt månen."
            : "Månen täcker en del av solen sett från delar av jorden.";

        // Searches 4 hours either side of new moon in 2-minute steps (241 samples) for the
        // greatest covered fraction of the Sun's diameter seen from the city. bestObsc starts at
        // 0, so only a real overlap is kept.
        double bestObsc = 0; DateTime bestT = t; double bestSolAlt = -90;
        for (int m = -240; m <= 240; m += 2)
        {
            DateTime tt = t.AddMinutes(m);
            var fr = new SkyFrame(tt, city.Lat, city.Lon);
            var sun = SolarSystem.ComputeBody(SolarSystem.Sun, fr.T);
            var moon = SolarSystem.ComputeBody(SolarSystem.Moon, fr.T);
            Vec3 hs = Topocentric.Horizon(sun, fr), hm = Topocentric.Horizon(moon, fr);
            double alt = SkyFrame.AltAz(hs).altDeg;
            // Samples with the Sun below −0.8° are skipped, since an eclipse cannot be seen from
            // the city then.
            if (alt < -0.8) continue;
            double sr = sun.AngularRadiusDeg;
            // Approximates the Moon's distance from the observer by subtracting
            // EarthRadius·sin(Moon altitude) from its geocentric distance. The Moon is nearer when
            // high, so its disc is slightly larger.
            double d = moon.DistanceKm - AstroMath.EarthRadiusKm * Math.Sin(SkyFrame.AltAz(hm).altDeg * AstroMath.Deg);
            // Angular radius from the Moon's 1737.4 km radius; at 384 400 km this is about 0.259°.
            double mr = Math.Asin(1737.4 / d) * AstroMath.Rad;
            double sep = Separation(hs, hm);
            // The fraction of the Sun's diameter covered. For example, sr = 0.267, mr = 0.270 and
            // sep = 0.2 give (0.537 − 0.2) / 0.534 ≈ 0.63, shown as 63 %. A value above 1 is
            // capped at 100 % in the text.
            double obsc = (sr + mr - sep) / (2 * sr);
            if (obsc > bestObsc) { bestObsc = obsc; bestT = tt; bestSolAlt = alt; }
        }
        // Above 0.5 % coverage the event moves to the moment of greatest coverage. Otherwise it
        // stays at new moon with a "not visible" text.
        string loc = bestObsc > 0.005
            ? $"Syns från {city.Name}! Störst kl. {Clock(bestT)}: månen täcker {N(Math.Min(bestObsc, 1) * 100, 0)} % av solens diameter (solen {N(bestSolAlt, 0)}° över horisonten). Titta aldrig direkt på solen – använd godkända solförmörkelseglasögon."
            : $"Syns inte från {city.Name}.";
        return new AstroEvent(bestObsc > 0.005 ? bestT : t, EventCategory.Eclipse, type, text, loc,
            new SkySelection(null, SolarSystem.Sun, null, null), bestObsc > 0.005 ? bestT : t, "solar");
    }

    /// <summary>
    /// The equinoxes and solstices are the crossings of the Sun's longitude through 0, 90, 180 and
    /// 270°, found on a 1-day grid. Each one notes the day length or the polar condition in the
    /// city.
    /// </summary>
    private static void Seasons(List<AstroEvent> list, DateTime from, DateTime to, City city)
    {
        foreach (var (lon, name, text) in new[]
        {
            (0.0, "Vårdagjämning", "Solen passerar himmelsekvatorn norrut. Dag och natt är ungefär lika långa överallt på jorden."),
            (90.0, "Sommarsolstånd", "Solen står som högst på norra halvklotets himmel – årets längsta dag."),
            (180.0, "Höstdagjämning", "Solen passerar himmelsekvatorn söderut."),
            (270.0, "Vintersolstånd", "Solen står som lägst – årets kortaste dag. Från och med nu blir dagarna längre."),
        })
        {
            // Adds 1.3969713° per Julian century to the J2000 longitude before comparing with the
            // target. At T = 0.25 this shifts the result by about 0.35°.
            foreach (var when in Crossings(u => AstroMath.Norm180(SunLonJ2000(u) + 1.3969713 * T(u) - lon), from, to, TimeSpan.FromDays(1)))
            {
                var rs = SunRiseSet(TimeZoneInfo.ConvertTimeFromUtc(when, TimeZoneInfo.Local), city);
                // Day length is set minus rise. Whole hours come from the truncated TotalHours,
                // and the leftover from the Minutes component, e.g. 18 h 35 min.
                string extra = rs.AlwaysUp ? "Midnattssol i " + city.Name + "." :
                               rs.NeverUp ? "Polarnatt i " + city.Name + "." :
                               rs.Rise is { } a && rs.Set is { } b ? $"I {city.Name}: solen upp {a:HH:mm}, ned {b:HH:mm} – dagen är {(int)(b - a).TotalHours} h {(b - a).Minutes} min." : "";
                list.Add(new AstroEvent(when, EventCategory.Sun, name, text, extra,
                    new SkySelection(null, SolarSystem.Sun), rs.Transit is { } tr ? LocalToUtc(tr) : when, "season"));
            }
        }
    }

    /// <summary>
    /// Finds both the minimum and the maximum of the Earth–Sun distance with a daily grid refined
    /// to 2 hours. Both event kinds use the "perihelion" key, so they share one explanation text.
    /// </summary>
    private static void Perihelion(List<AstroEvent> list, DateTime from, DateTime to)
    {
        double Dist(DateTime u) => SolarSystem.EarthHelio(T(u)).Length;
        foreach (var (when, d) in Extrema(Dist, from, to, TimeSpan.FromDays(1), +1, TimeSpan.FromHours(2)))
            list.Add(new AstroEvent(when, EventCategory.Sun, "Jorden närmast solen (perihelium)",
                $"Avståndet är {N(d, 4)} AU ({N(d * AstroMath.AuKm / 1e6, 1)} miljoner km). Solen ser 3 % större ut än i juli.",
                "Märks inte med blotta ögat – och det är mitt i vintern här. Årstiderna beror på jordaxelns lutning, inte avståndet.",
                new SkySelection(null, SolarSystem.Sun), when, "perihelion"));
        foreach (var (when, d) in Extrema(Dist, from, to, TimeSpan.FromDays(1), -1, TimeSpan.FromHours(2)))
            list.Add(new AstroEvent(when, EventCategory.Sun, "Jorden längst från solen (aphelium)",
                $"Avståndet är {N(d, 4)} AU ({N(d * AstroMath.AuKm / 1e6, 1)} miljoner km).",
                "Mitt i sommaren – avståndet spelar ingen roll för årstiderna.",
                new SkySelection(null, SolarSystem.Sun), when, "perihelion"));
    }

    /// <summary>
    /// Oppositions of the outer planets are the crossings of SunLon + 180 − planet longitude
    /// through zero. The selected time is the next local midnight, when the planet is near its
    /// highest.
    /// </summary>
    private static void Oppositions(List<AstroEvent> list, DateTime from, DateTime to, City city)
    {
        var planets = new[] { SolarSystem.Mars, SolarSystem.Jupiter, SolarSystem.Saturn, SolarSystem.Uranus, SolarSystem.Neptune };
        foreach (var p in planets)
        {
            // The planet's longitude comes from BodyState.EclipticLongitude, while the Sun's is
            // the J2000 ecliptic longitude from SunLonJ2000.
            foreach (var when in Crossings(u => AstroMath.Norm180(SunLonJ2000(u) + 180 - Body(p, u).EclipticLongitude), from, to, TimeSpan.FromDays(1)))
            {
                var b = Body(p, when);
                var tl = TimeZoneInfo.ConvertTimeFromUtc(when, TimeZoneInfo.Local);
                // Always the following local midnight, even if the opposition itself falls after
                // midnight.
                var night = tl.Date.AddDays(1); // the local midnight after the opposition
                // The frame is set at latitude 90°, where altitude equals declination, so 90 −
                // latitude + declination gives the altitude at the meridian. For example, a city
                // at 59° and declination +20° gives 51°. The text clamps the result to 0–90°.
                double alt = 90 - city.Lat + SkyFrame.AltAz(new SkyFrame(when, 90, 0).ToHorizon(b.Geo.Normalized())).altDeg;
                list.Add(new AstroEvent(when, EventCategory.Planets, p.Name + " i opposition",
                    $"{p.Name} står mitt emot solen: närmast jorden ({N(b.DistanceAu, 2)} AU), ljusast (magnitud {N(b.Magnitude, 1)}) och syns hela natten.",
                    $"Högst på himlen runt midnatt, ≈ {N(Math.Max(0, Math.Min(90, alt)), 0)}° över horisonten i {city.Name}.",
                    new SkySelection(null, p), LocalToUtc(night), "opposition"));
            }
        }
    }

    /// <summary>
    /// Greatest elongations of Mercury and Venus are the maxima of their angle from the Sun on a
    /// daily grid refined to 3 hours. Maxima under 10° are dropped.
    /// </summary>
    private static void Elongations(List<AstroEvent> list, DateTime from, DateTime to, City city)
    {
        foreach (var p in new[] { SolarSystem.Mercury, SolarSystem.Venus })
            foreach (var (when, sep) in Extrema(u => Body(p, u).ElongationDeg, from, to, TimeSpan.FromDays(1), -1, TimeSpan.FromHours(3)))
            {
                if (sep < 10) continue;
                var b = Body(p, when);
                // A positive wrapped longitude difference means the planet is east of the Sun, so
                // it is in the evening sky.
                bool east = AstroMath.Norm180(b.EclipticLongitude - SunLonJ2000(when)) > 0;
                var rs = SunRiseSet(TimeZoneInfo.ConvertTimeFromUtc(when, TimeZoneInfo.Local), city);
                // Viewing time is 40 minutes after sunset (evening) or before sunrise (morning).
                // Without a sunset or sunrise that day, as in polar day or night, the elongation
                // instant is used.
                DateTime look = east ? (rs.Set is DateTime s ? LocalToUtc(s.AddMinutes(40)) : when)
                                     : (rs.Rise is DateTime r ? LocalToUtc(r.AddMinutes(-40)) : when);
                double alt = AltOf(p, look, city);
                list.Add(new AstroEvent(when, EventCategory.Planets, p.Name + " längst från solen (" + (east ? "kvällshimlen" : "morgonhimlen") + ")",
                    $"{p.Name} står {N(sep, 0)}° {(east ? "öster" : "väster")} om solen – största elongation – och lyser med magnitud {N(b.Magnitude, 1)}.",
                    alt > 0 ? $"Titta lågt i {(east ? "väster efter solnedgången" : "öster före soluppgången")}: {N(alt, 0)}° över horisonten kl. {Clock(look)} i {city.Name}."
                            : "Står tyvärr under horisonten i skymningen från " + city.Name + " den här gången.",
                    new SkySelection(null, p), look, "elongation"));
            }
    }

    /// <summary>
    /// All 10 pairs of the five bright planets are checked for minima of their angular separation.
    /// Only pairs within 3° of each other and at least 12° from the Sun are kept.
    /// </summary>
    private static void PlanetConjunctions(List<AstroEvent> list, DateTime from, DateTime to, City city)
    {
        var ps = new[] { SolarSystem.Mercury, SolarSystem.Venus, SolarSystem.Mars, SolarSystem.Jupiter, SolarSystem.Saturn };
        for (int i = 0; i < ps.Length; i++)
            for (int j = i + 1; j < ps.Length; j++)
            {
                var a = ps[i]; var b = ps[j];
                foreach (var (when, sep) in Extrema(u => Separation(Body(a, u).Geo, Body(b, u).Geo), from, to, TimeSpan.FromDays(1), +1, TimeSpan.FromHours(1)))
                {
                    if (sep > 3) continue;
                    var stateA = Body(a, when); var stateB = Body(b, when);
                    if (Math.Min(stateA.ElongationDeg, stateB.ElongationDeg) < 12) continue; // too close to the sun to see
                    // Evening or morning sky is judged from the first planet of the pair only.
                    bool east = AstroMath.Norm180(stateA.EclipticLongitude - SunLonJ2000(when)) > 0;
                    var rs = SunRiseSet(TimeZoneInfo.ConvertTimeFromUtc(when, TimeZoneInfo.Local), city);
                    DateTime look = east ? (rs.Set is DateTime s ? LocalToUtc(s.AddMinutes(45)) : when)
                                         : (rs.Rise is DateTime r ? LocalToUtc(r.AddMinutes(-45)) : when);
                    // sep·2 is the separation in moon diameters, taking the Moon as 0.5° across;
                    // 1.3° prints as about 3.
                    list.Add(new AstroEvent(when, EventCategory.Planets, a.Name + " och " + b.Name + " nära varandra",
                        $"Planeterna står bara {N(sep, 1)}° från varandra på himlen ({N(sep * 2, 0)} måndiametrar) – en konjunktion. I verkligheten är de {N((stateA.Geo - stateB.Geo).Length, 1)} AU från varandra; de råkar bara ligga i samma riktning.",
                        "Syns " + (east ? "på kvällshimlen efter solnedgången" : "på morgonhimlen före soluppgången") + ".",
                        new SkySelection(null, a), look, "conjunction"));
                }
            }
    }

    /// <summary>
    /// Close passes of the Moon are minima of its geocentric separation from each target on a
    /// 3-hour grid refined to 10 minutes. The cut-off is 2.5° for planets and 1.2° for stars.
    /// </summary>
    private static void MoonConjunctions(List<AstroEvent> list, DateTime from, DateTime to, City city)
    {
        // Bodies (and the brightest stars near the ecliptic) the Moon crosses.
        var targets = new List<(string Name, Func<DateTime, Vec3> Dir, SkySelection Sel, double Cut)>();
        foreach (var p in new[] { SolarSystem.Venus, SolarSystem.Mars, SolarSystem.Jupiter, SolarSystem.Saturn })
            targets.Add((p.Name, u => Body(p, u).Geo, new SkySelection(null, p), 2.5));
        foreach (var name in new[] { "Aldebaran", "Regulus", "Spica", "Antares" })
        {
            // Stars are looked up by proper name, and a name not in the catalogue is simply
            // skipped.
            var star = StarCatalog.Instance.Stars.FirstOrDefault(s => s.Proper == name);
            // A star's direction is constant, so its function ignores the time.
            if (star != null) targets.Add((name, _ => star.Dir, new SkySelection(star, null), 1.2));
        }
        foreach (var (name, dir, sel, cut) in targets)
        {
            foreach (var (when, sep) in Extrema(u => Separation(SolarSystem.MoonGeocentric(T(u)), dir(u)), from, to, TimeSpan.FromHours(3), +1, TimeSpan.FromMinutes(10)))
            {
                if (sep > cut) continue;
                double phase = SolarSystem.MoonPhaseAngle(T(when));
                // Passes within 20° of new moon (phase < 20 or > 340) or full moon (160–200) are
                // dropped.
                if (Math.Min(phase, 360 - phase) < 20 || Math.Abs(phase - 180) < 20) continue; // a new/full Moon crosses everything – already listed
                double alt = AltOf(SolarSystem.Moon, when, city);
                // Illuminated fraction from the phase angle: 90° gives (1 − 0) / 2 = 50 %, and
                // 180° gives 100 %.
                double illum = (1 - Math.Cos(phase * AstroMath.Deg)) / 2;
                // Below 0.6° the headline says the Moon may cover the target; otherwise it just
                // says "near".
                string head = sep < 0.6 ? "Månen kan täcka " + name : "Månen nära " + name;
                string text = sep < 0.6
                    ? $"Månen passerar {name} på bara {N(sep, 1)}° (sett från jordens mitt). Från vissa platser på jorden täcks {name} helt – en ockultation."
                    : $"Månen ({N(illum * 100, 0)} % belyst) passerar {N(sep, 1)}° från {name}.";
                string loc = alt > 0 ? $"Månen står {N(alt, 0)}° över horisonten kl. {Clock(when)} i {city.Name}."
                                     : "Månen är under horisonten kl. " + Clock(when) + " – titta när månen har gått upp, de står fortfarande nära varandra.";
                list.Add(new AstroEvent(when, EventCategory.Moon, head, text, loc, sel, when, "moonconj"));
            }
        }
    }

    /// <summary>
    /// Each shower's peak date is the crossing of the Sun's longitude through the shower's value on
    /// a daily grid. Conditions in the city are judged at one chosen local hour of that night.
    /// </summary>
    private static void Meteors(List<AstroEvent> list, DateTime from, DateTime to, City city)
    {
        foreach (var sh in Showers)
        {
            foreach (var when in Crossings(u => AstroMath.Norm180(SunLonJ2000(u) - sh.SunLon), from, to, TimeSpan.FromDays(1)))
            {
                var tl = TimeZoneInfo.ConvertTimeFromUtc(when, TimeZoneInfo.Local);
                // The night is named after the date it ends on. A morning peak (before local noon)
                // belongs to the current date, and an afternoon or evening peak to the next.
                var night = tl.Hour < 12 ? tl.Date : tl.Date.AddDays(1);
                // Geminids are judged at 23:00 the evening before, and every other shower at 04:00
                // on the night's date.
                DateTime peak = sh.Name == "Geminiderna" ? night.AddHours(-1) : night.AddHours(4);
                DateTime utcPeak = LocalToUtc(peak);
                var fr = new SkyFrame(utcPeak, city.Lat, city.Lon);
                double radAlt = SkyFrame.AltAz(fr.ToHorizon(Vec3.FromSpherical(sh.RaDeg, sh.DecDeg))).altDeg;
                double phase = SolarSystem.MoonPhaseAngle(T(utcPeak));
                double illum = (1 - Math.Cos(phase * AstroMath.Deg)) / 2;
                double moonAlt = AltOf(SolarSystem.Moon, utcPeak, city), sunAlt = AltOf(SolarSystem.Sun, utcPeak, city);
                // The expected rate is ZHR · sin(radiant altitude), floored at 0, and reduced by
                // 0.6·illumination when the Moon is up. For example, ZHR 100 with the radiant at
                // 58° gives about 85, and a full moon above the horizon cuts that to about 34.
                double zhr = sh.Zhr * Math.Max(0, Math.Sin(radAlt * AstroMath.Deg)) * (moonAlt > 0 ? 1 - 0.6 * illum : 1.0);
                string vis = moonAlt > 0 && illum > 0.3 ? "Månen (" + N(illum * 100, 0) + " % belyst) är uppe och stör." : "Månen stör inte.";
                // The sky counts as dark only when the Sun is at or below −12°; otherwise the
                // bright-sky text is shown.
                string loc = sunAlt <= -12
                    ? $"Natten mot {night.ToString("d MMMM", Sv)} kl. {peak:HH:mm}: radianten står {N(radAlt, 0)}° upp. {vis} Räkna med upp till ≈ {N(zhr, 0)} meteorer per timme under mörk himmel."
                    : $"Himlen är för ljus kl. {peak:HH:mm} i {city.Name} – sommarnätterna är för ljusa. Pröva ändå runt midnatt.";
                // Maps the abbreviation to a constellation for the selection. If none matches, the
                // event carries a null selection.
                var con = Constellations.All.FirstOrDefault(c => c.Abbr == sh.Con);
                // The event is listed at the exact solar-longitude instant but selects the chosen
                // local peak hour converted to UTC.
                list.Add(new AstroEvent(when, EventCategory.Meteors, sh.Name + " har sitt maximum",
                    $"Upp till {sh.Zhr} meteorer per timme under perfekta förhållanden (ZHR). Stjärnfallen tycks komma från {Constellations.SwedishName(sh.Con)}. " +
                    $"Ursprung: {sh.Parent}.",
                    loc, con == null ? null : new SkySelection(null, null, con, null), utcPeak, "meteor"));
            }
        }
    }

    /// <summary>The "Läs mer" text for a category tag.</summary>
    public static (string Headline, string Text) Deep(string key) => key switch
    {
        "moon" => ("Månens faser", "Månen går ett varv runt jorden på 27,3 dygn, men från nymåne till nymåne tar det 29,5 dygn eftersom jorden samtidigt har flyttat sig runt solen. Den belysta andelen är (1 + cos i) / 2, där i är vinkeln sol–måne–jord. Månen går upp ≈ 50 minuter senare för varje dag."),
        "supermoon" => ("Supermåne", "Månens bana är en ellips: avståndet varierar mellan ≈ 356 500 km (perigeum) och 406 700 km (apogeum). Skenbar storlek ∝ 1/avstånd och ljusstyrka ∝ 1/avstånd², så en fullmåne i perigeum är ≈ 14 % större och 30 % ljusare än en i apogeum."),
        "lunar" or "solar" => ("Varför blir det inte förmörkelse varje månad?", "Månens bana lutar 5,1° mot jordens bana. Oftast passerar nymånen och fullmånen ovanför eller under solen och jordskuggan. Bara när fullmånen eller nymånen inträffar nära en av skärningspunkterna (noderna) blir det förmörkelse – det händer under två \"förmörkelsesäsonger\" per år.\n\nFörmörkelser upprepas med sarosperioden 18 år 11 dygn 8 timmar. Babylonierna kände till den för över 2 500 år sedan.\n\nSolen är 400 gånger större än månen men också nästan precis 400 gånger längre bort – därför kan månen täcka solen precis. Det är en tillfällighet: månen glider bort 3,8 cm per år, så om några hundra miljoner år blir alla solförmörkelser ringformiga."),
        "season" => ("Årstiderna", "Jordaxeln lutar 23,44° mot banplanet. Vid sommarsolståndet lutar norra halvklotet mot solen: solen står högt och dagarna är långa. Solens högsta höjd är 90° − latitud + deklination, där deklinationen går mellan −23,44° och +23,44° under året."),
        "perihelion" => ("Avståndet till solen", "Jordens bana har excentriciteten 0,0167, så avståndet varierar ±1,7 %. Strålningen varierar då ±3,4 % – mycket mindre än effekten av axellutningen. Att vi är närmast solen i januari gör norra halvklotets vintrar något mildare och södra halvklotets somrar varmare."),
        "opposition" => ("Opposition", "När jorden kör om en yttre planet på innerbanan står planeten mitt emot solen sett från oss. Då är den närmast och ljusast och syns hela natten. Runt oppositionen ser planeten ut att gå baklänges bland stjärnorna (retrograd rörelse). Mars har opposition ungefär vartannat år (var 780:e dygn – den synodiska perioden):\n\n    1/S = 1/P_jorden − 1/P_planeten"),
        "elongation" => ("Största elongation", "Merkurius och Venus går innanför jordens bana, så de syns aldrig långt från solen. Största vinkeln (elongationen) bestäms av banans storlek: sin(e) = a_planet / a_jorden. För Venus blir det ≈ 46°, för Merkurius bara 18–28° eftersom banan är elliptisk."),
        "conjunction" => ("Konjunktion", "När två planeter står nära varandra på himlen kallas det konjunktion. De är inte nära varandra i rymden – de ligger bara nästan i samma riktning sett från jorden. Eftersom alla planeter rör sig nära ekliptikan möts de ofta på himlen."),
        "moonconj" => ("Månen möter", "Månen rör sig ≈ 13° per dygn – ungefär sin egen diameter per timme – längs ekliptikan, och passerar därför alla planeter och de ljusa stjärnorna nära ekliptikan varje månad. När månen täcker en stjärna (ockultation) försvinner stjärnan på ett ögonblick, eftersom månen saknar atmosfär. Sådana mätningar har använts för att mäta stjärnors diameter."),
        "meteor" => ("Meteorskurar", "En komet lämnar ett spår av stoft efter sig i sin bana. När jorden passerar spåret samma datum varje år brinner kornen upp i atmosfären, 80–120 km upp, i 30–70 km/s. De flesta är mindre än ett sandkorn. Eftersom kornen rör sig parallellt tycks de stråla ut från en punkt – radianten (ett perspektivfenomen, som järnvägsräls som möts i fjärran).\n\nZHR är antalet meteorer per timme med radianten i zenit och perfekt mörk himmel. Efter midnatt vetter du framåt i jordens färdriktning, därför syns fler mot morgonen."),
        _ => ("", ""),
    };
}
