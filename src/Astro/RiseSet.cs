using System.Linq;

namespace Astronomy.Astro;

/// <summary>
/// Uppgång, kulmination och nedgång under en lokal kalenderdag för ett objekt
/// vars höjd ges som funktion av <see cref="SkyFrame"/>. Höjden samplas var
/// tionde minut under dygnet.
/// </summary>
public static class RiseSet
{
    /// <summary>
    /// Samples 145 altitudes every 10 minutes from local midnight to the next midnight; the last
    /// sample gives the closing crossing of the day.
    /// </summary>
    public static RiseSetResult Compute(DateTime localDate, double lat, double lon,
        Func<SkyFrame, double> altitude, double h0)
    {
        // Den lokala kalenderdagens midnatt blir en UTC‑grund.
        DateTime midnight = DateTime.SpecifyKind(localDate.Date, DateTimeKind.Unspecified);
        DateTime t0;
        // Midnight is interpreted in the machine's local zone; where daylight saving skips it, the
        // day starts an hour later.
        try { t0 = TimeZoneInfo.ConvertTimeToUtc(midnight, TimeZoneInfo.Local); }
        catch { t0 = TimeZoneInfo.ConvertTimeToUtc(midnight.AddHours(1), TimeZoneInfo.Local); }

        const int n = 144;
        var alt = new double[n + 1];
        var stamps = new DateTime[n + 1];
        for (int i = 0; i <= n; i++)
        {
            stamps[i] = t0.AddMinutes(i * 10);
            alt[i] = altitude(new SkyFrame(stamps[i], lat, lon));
        }

        DateTime? rise = null, set = null;
        int argmax = 0;
        for (int i = 0; i < n; i++)
        {
            // argmax tracks the highest sample; on ties the earliest one wins because the
            // comparison is strict.
            if (alt[i + 1] > alt[argmax]) argmax = i + 1;
            double f0 = alt[i] - h0, f1 = alt[i + 1] - h0;
            // Only the first upward and the first downward crossing of h0 are kept; a second rise
            // or set within the same day is ignored.
            if (f0 < 0 && f1 >= 0 && rise == null) rise = Interp(stamps[i], f0, f1);
            else if (f0 >= 0 && f1 < 0 && set == null) set = Interp(stamps[i], f0, f1);
        }
        DateTime culmTime = stamps[argmax];
        double culmAlt = alt[argmax];
        // A parabola is fitted through the peak and its two neighbours to refine the culmination.
        // It is skipped at the day's edges and when the three samples are nearly collinear.
        if (argmax > 0 && argmax < n)
        {
            double a = alt[argmax - 1], b = alt[argmax], c = alt[argmax + 1];
            double denom = a - 2 * b + c;
            if (Math.Abs(denom) > 1e-9)
            {
                // off is the vertex offset in 10-minute steps. Example: a=10, b=12, c=11 gives
                // denom=-3, off=0.5·(-1)/(-3)≈0.167, about 1.7 minutes after the sample.
                double off = 0.5 * (a - c) / denom;
                culmTime = stamps[argmax].AddMinutes(off * 10);
                culmAlt = b - 0.25 * (a - c) * off;
            }
        }
        bool abovePole = alt.All(a => a >= h0);
        bool belowPole = alt.All(a => a < h0);

        // Linear root between two samples. Example: a=-2, au=3 gives 10·2/5 = 4 minutes after t0.
        DateTime Interp(DateTime t0, double a, double au)
            => t0.AddMinutes(10.0 * (a / (a - au)));

        // Culmination is reported as null only when the object stays below h0 all day.
        return new RiseSetResult(rise?.ToLocalTime(),
            belowPole ? null : culmTime.ToLocalTime(),
            set?.ToLocalTime(),
            culmAlt, abovePole, belowPole);
    }
}
