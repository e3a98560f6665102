using System;
using System.Collections.Generic;
using System.Linq;

namespace Astronomy.Astro;

public static class TonightPlanner
{
    private static double SunAlt(SkyFrame f) => SkyFrame.AltAz(Topocentric.Horizon(SolarSystem.ComputeBody(SolarSystem.Sun, f.T),f)).altDeg;

    public static TonightPlan Compute(City city, DateTime nowUtc, IEnumerable<SmallState>? comets = null)
    {
        var localNow = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, TimeZoneInfo.Local);
        // Anchors the scan at local noon of the evening that began the current night, so before
        // noon it uses the previous day's noon.
        DateTime noonLocal = (localNow.Hour >= 12 ? localNow.Date : localNow.Date.AddDays(-1)).AddHours(12);
        DateTime start = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(noonLocal, DateTimeKind.Unspecified), TimeZoneInfo.Local);

        // 144 steps of 10 minutes cover 24 hours, from noon to the next noon.
        const int steps = 144; var track = new DateTime[steps+1]; var sun = new double[steps+1];
        for (int i=0;i<=steps;i++){ track[i]=start.AddMinutes(i*10); sun[i]=SunAlt(new SkyFrame(track[i],city.Lat,city.Lon)); }

        (int s,int e,string kind) = Window(-18, "astronomiskt mörker");
        // Looser twilight limits are tried only when the stricter one is never reached.
        if (s<0) (s,e,kind) = Window(-12, "nautisk skymning – inte helt mörkt");
        if (s<0) (s,e,kind) = Window(-6,  "ljus sommarnatt – bara de ljusaste objekten syns");
        // If the sun never dips below −6°, the window is ±1 hour around its lowest point (6 steps
        // of 10 minutes), clamped to the track.
        if (s<0) { int mid = Array.IndexOf(sun, sun.Min()); (s,e,kind) = (Math.Max(0,mid-6), Math.Min(steps,mid+6), "midnattssol – solen går inte ned"); }

        var darkStart = track[s]; var darkEnd = track[e];
        var dark = new List<SkyFrame>();
        for (var t=darkStart; t<=darkEnd; t=t.AddMinutes(15)) dark.Add(new SkyFrame(t, city.Lat, city.Lon));
        // Scan reads dark[0], so the list must never be empty.
        if (dark.Count==0) dark.Add(new SkyFrame(darkStart, city.Lat, city.Lon));

        // Kan månen störa? högsta höjd under natten + illumineringsfraktion
        double moonMaxAlt = -90; DateTime? moonUpStart=null, moonDownStart=null; bool moonPrev=false; double moonIllum=0; int moonAbove=0;
        for (int i=0;i<dark.Count;i++)
        {
            // moonIllum keeps the value from the last dark sample.
            var st = SolarSystem.ComputeBody(SolarSystem.Moon, dark[i].T); moonIllum = st.Illuminated;
            double alt = SkyFrame.AltAz(Topocentric.Horizon(st, dark[i])).altDeg;
            moonMaxAlt = Math.Max(moonMaxAlt, alt);
            bool above = alt>0; if (above) moonAbove++;
            // Rise and set are counted only on a change after the first sample, so a body already
            // up at dusk gets no rise time. Only the first change is kept.
            if (i>0 && above && !moonPrev) moonUpStart ??= dark[i].Utc;
            if (i>0 && !above && moonPrev) moonDownStart ??= dark[i].Utc;
            moonPrev = above;
        }

        // Planeter
        var planets = new List<TonightItem>();
        foreach (var b in SolarSystem.All.Where(b=>b.Kind==BodyKind.Planet))
        {
            var (culm, bestAlt, bestAz, riseU, setU) = Scan(fr => Topocentric.Horizon(SolarSystem.ComputeBody(b, fr.T),fr));
            if (bestAlt<5) continue;
            // The magnitude is taken at the moment of culmination.
            var st = SolarSystem.ComputeBody(b, new SkyFrame(culm, city.Lat, city.Lon).T);
            planets.Add(new TonightItem(b.Name, "Planet", st.Magnitude, culm, bestAlt, bestAz, riseU, setU, SeeWith(st.Magnitude), new SkySelection(null,b)));
        }

        // Djuphimmel-höjdpunkter (geometriskt, utan hänsyn till ljusförorening). Begränsat till mag ≤ 8.5.
        var dso = new List<TonightItem>();
        foreach (var d in DeepSky.All.Where(d=>!double.IsNaN(d.Mag) && d.Mag<=8.5))
        {
            var (culm, bestAlt, bestAz, riseU, setU) = Scan(fr => fr.ToHorizon(d.Dir));
            if (bestAlt<30) continue;   // objekt som aldrig blir högre än 30° är sällan värda tiden
            // Deep-sky magnitudes get 1.5 added before picking equipment, because an extended
            // object's light is spread out.
            dso.Add(new TonightItem(d.DisplayName, d.KindName, d.Mag, culm, bestAlt, bestAz, riseU, setU, SeeWith(d.Mag+1.5), new SkySelection(null,null,null,d)));
        }
        // Each 30° of peak height counts as one magnitude: a mag 6 object at 60° scores 4, the
        // same as a mag 4 object at 0°.
        dso = dso.OrderBy(x=>x.Magnitude - x.BestAlt/30).Take(12).ToList();  // sorterat: ljus och högt

        // Kometer/dvärgplaneter/asteroider i kikarområdet
        var smalls = new List<TonightItem>();
        foreach (var c in comets ?? Array.Empty<SmallState>())
        {
            if (double.IsNaN(c.Magnitude) || c.Magnitude>11) continue;  // orealistiskt svagt – inte värt
            var body = c.Body; var dir = c.Dir;
            var (culm, bestAlt, bestAz, riseU, setU) = Scan(fr => fr.ToHorizon(dir));
            if (bestAlt<10) continue;
            smalls.Add(new TonightItem(body.Name, body.Kind==SmallKind.Comet?"Komet":body.Kind==SmallKind.Dwarf?"Dvärgplanet":"Asteroid", c.Magnitude, culm, bestAlt, bestAz, riseU, setU, SeeWith(c.Magnitude), new SkySelection(null,null,null,null,null,body)));
        }

        // Stjärnhimlen höjdpunkter (med namn)
        var stars = new List<TonightItem>();
        // Only named stars brighter than 1.3 are listed, and the return keeps the 8 brightest.
        foreach (var st in StarCatalog.Instance.Stars.Where(x=>x.Mag<1.3 && x.Proper.Length>0))
        {
            var (culm, bestAlt, bestAz, riseU, setU) = Scan(fr => fr.ToHorizon(st.Dir));
            if (bestAlt<20) continue;
            stars.Add(new TonightItem(st.Proper, Constellations.SwedishName(st.Con), st.Mag, culm, bestAlt, bestAz, riseU, setU, "blotta ögat", new SkySelection(st)));
        }

        // The last number is the share of dark samples with the moon above the horizon.
        return new TonightPlan(darkStart, darkEnd, kind, moonIllum, moonUpStart, moonDownStart, moonMaxAlt, (double)moonAbove/dark.Count,
            planets, dso, smalls, stars.OrderBy(s=>s.Magnitude).Take(8).ToList());

        string SeeWith(double mag) => mag<4.5 ? "blotta ögat" : mag<7.5 ? "kikare" : mag<11 ? "litet teleskop" : "större teleskop";

        // detektera mörkerintervall: första steg under gränsen och första steg därefter som åter når gränsen
        (int s, int e, string kind) Window(double lim, string k)
        {
            int s=Array.FindIndex(sun, x => x<lim); if (s<0) return (-1,-1,k);
            // If the sun never climbs back to the limit, the window runs to the last step.
            int e=Array.FindIndex(sun, s, x => x>=lim); return (s, e<0?steps:e, k);
        }

        // scanna mörkerintervallet och hitta kulmination + första uppgång/nedgång för alt>0 under natten
        (DateTime culm, double bestAlt, double bestAz, DateTime? rise, DateTime? set) Scan(Func<SkyFrame,Vec3> horizon)
        {
            double best=-90; double az=0; var culm=dark[0].Utc; DateTime? rise=null, set=null; bool prev=false;
            for (int i=0;i<dark.Count;i++)
            {
                // Strict ">" keeps the earliest sample when several share the highest altitude.
                var (alt,a)=SkyFrame.AltAz(horizon(dark[i])); if (alt>best){best=alt;az=a;culm=dark[i].Utc;}
                bool above=alt>0;
                if (i>0 && above && !prev) rise??=dark[i].Utc;
                if (i>0 && !above && prev) set??=dark[i].Utc;
                prev=above;
            }
            return (culm,best,az,rise,set);
        }
    }

    public static string Direction(double az)
    {
        string[] d = {"norr","nordost","öster","sydost","söder","sydväst","väster","nordväst"};
        // Maps any azimuth to 0–360 and then to one of 8 sectors of 45°. For example, −10 becomes
        // 350, 350/45 ≈ 7.78 rounds to 8, and 8 % 8 gives "norr".
        return d[(int)Math.Round((((az%360)+360)%360)/45.0)%8];
    }
}

public sealed record TourStep(string Title, string Text,
    Func<DateTime>? Time = null, Func<SkySelection?>? Target = null,
    double Fov = double.NaN, double Az = double.NaN, double Alt = double.NaN, bool OfferFly=false);
public sealed record Tour(string Title, string Summary, string Minutes, IReadOnlyList<TourStep> Steps);
