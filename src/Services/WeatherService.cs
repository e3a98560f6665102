/*
 * Fetches hourly cloud cover and temperature for a city, trying SMHI's point forecast first and
 * MET Norway's locationforecast second, with both URLs passed through AppSettings.Current.Route. A
 * successful result is cached per city name for one hour in a static dictionary shared by every
 * call. ParseSmhi accepts two JSON layouts, a "data" object or a "parameters" array, and turns
 * cloud values into percent. ParseMet reads the instant details of each time step. If both sources
 * fail or return no hours, the caller gets an empty list and an empty source string, and the
 * failures appear only in the log.
 */
using System.Net.Http;
using System.Text.Json;
using Astronomy.Infrastructure;

namespace Astronomy.Services;

/// <summary>Moln och temperatur heltimmar, från SMHI (första valet) och
/// MET Norway/yr.no (andra valet).</summary>
public static class WeatherService
{
    public static async Task<(List<CloudHour>, string?)> GetCloudsAsync(Astro.City city)
    {
        // The key is the city name alone, so cities with equal names share one cache entry.
        string key = city.Name;
        // An entry cached at 10:00 UTC is reused by a call at 10:59. At 11:00 the age equals one
        // hour, which is not less than one hour, so the data is fetched again.
        if (Cache.TryGetValue(key, out var cached)
            && DateTime.UtcNow - cached.at < TimeSpan.FromHours(1))
            return (cached.hours, cached.source);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"Astronomy/{AppInfo.Version} (+https://github.com/example-user/Astronomy)");
        // Invariant culture keeps a dot as the decimal separator in the query, even under a
        // Swedish culture, for example 59.3293.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string lat = city.Lat.ToString("0.0000", inv);
        string lon = city.Lon.ToString("0.0000", inv);

        try
        {
            List<CloudHour> smhi = ParseSmhi(await http.GetStringAsync(AppSettings.Current.Route(
                $"https://opendata-download-metfcst.smhi.se/api/category/snow1g/version/1/geotype/point/lon/{lon}/lat/{lat}/data.json")).ConfigureAwait(false));
            // An empty parse is treated like a failure: nothing is cached and control falls
            // through to MET Norway.
            if (smhi.Count > 0)
            {
                Cache[key] = (DateTime.UtcNow, smhi, "SMHI");
                return (smhi, "SMHI");
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed so the second source still gets its turn.
            Log.Error("SMHI:s prognos kunde inte hämtas", ex);
        }

        try
        {
            List<CloudHour> met = ParseMet(await http.GetStringAsync(AppSettings.Current.Route(
                $"https://api.met.no/weatherapi/locationforecast/2.0/compact?lat={lat}&lon={lon}"))
                .ConfigureAwait(false));
            if (met.Count > 0)
            {
                Cache[key] = (DateTime.UtcNow, met, "MET Norway (yr.no)");
                return (met, "MET Norway (yr.no)");
            }
        }
        catch (Exception ex)
        {
            Log.Error("MET Norways prognos kunde inte hämtas", ex);
        }

        // Nothing is cached here, so the next call tries both sources again.
        return (new List<CloudHour>(), "");
    }

    /// <summary>
    /// Each entry holds the fetch time, the hours and the source label. Entries are overwritten but
    /// never removed.
    /// </summary>
    private static readonly Dictionary<string, (DateTime at, List<CloudHour> hours, string source)> Cache = new();

    private static List<CloudHour> ParseSmhi(string json)
    {
        var list = new List<CloudHour>();
        bool sawOctas = false;
        using JsonDocument doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("timeSeries", out JsonElement series))
            return list;

        // A "tcc_mean" or "tcc" value is read as octas, and ??= keeps the first one seen. Other
        // total-cloud names overwrite the cloud value and count as octas only if the name contains
        // "octa".
        void Consider(string name, double v, ref double? cloud, ref double? temp, ref bool octas)
        {
            string p = name.ToLowerInvariant();
            if (p is "tcc_mean" or "tcc")                    // åttondelar
            {
                cloud ??= v;
                octas = true;
            }
            else if (p.Contains("cloud")
                     && (p.Contains("total") || p == "cloud_area_fraction" || p == "cloud_cover"))
            {
                cloud = v;   // procent (eller åttondelar enligt namn)
                octas = p.Contains("octa");
            }
            else if (p is "t" or "air_temperature")
                temp = v;
        }

        foreach (JsonElement ts in series.EnumerateArray())
        {
            // The time comes from "time" or "validTime". AssumeUniversal with AdjustToUniversal
            // makes a string without an offset count as UTC.
            string? time = ts.TryGetProperty("time", out JsonElement t) ? t.GetString()
                         : ts.TryGetProperty("validTime", out JsonElement vt) ? vt.GetString() : null;
            if (time is null || !DateTime.TryParse(time,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out DateTime utc))
                continue;

            double? cloud = null, temp = null;
            bool octas = false;

            // The "data" object is read first and the "parameters" array second, and both feed the
            // same cloud and temperature slots.
            if (ts.TryGetProperty("data", out JsonElement data) && data.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty p in data.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Number)
                        Consider(p.Name, p.Value.GetDouble(), ref cloud, ref temp, ref octas);

            if (ts.TryGetProperty("parameters", out JsonElement pars) && pars.ValueKind == JsonValueKind.Array)
                foreach (JsonElement par in pars.EnumerateArray())
                    if (par.TryGetProperty("name", out JsonElement nm)
                        && par.TryGetProperty("values", out JsonElement values) && values.GetArrayLength() > 0
                        && values[0].ValueKind == JsonValueKind.Number)
                        Consider(nm.GetString() ?? "", values[0].GetDouble(), ref cloud, ref temp, ref octas);

            // An hour with no cloud value, or one outside 0 to 100, is dropped. Octas are scaled,
            // so 5 becomes 5 / 8 × 100 = 62.5.
            if (cloud is >= 0 and <= 100)
            {
                if (octas)
                    sawOctas = true;
                list.Add(new CloudHour(utc, octas ? cloud.Value / 8.0 * 100.0 : cloud.Value, temp));
            }
        }

        // Om alla värden ligger mellan 0 och 8 tolkas de som åttondelar och
        // omvandlas till procent, t.ex. 5/8 = 62,5 %.
        if (!sawOctas && list.Count > 0 && list.All(h => h.CloudPct <= 8.0001))
            list = list.Select(h => h with { CloudPct = h.CloudPct / 8.0 * 100.0 }).ToList();

        return list;
    }

    private static List<CloudHour> ParseMet(string json)
    {
        var list = new List<CloudHour>();
        using JsonDocument doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("properties", out JsonElement props)
            || !props.TryGetProperty("timeseries", out JsonElement series))
            return list;

        foreach (JsonElement ts in series.EnumerateArray())
        {
            // A missing "time", "data", "instant" or "details" throws here. GetCloudsAsync catches
            // and logs that, and the whole MET result is lost.
            if (!DateTime.TryParse(ts.GetProperty("time").GetString(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out DateTime utc))
                continue;

            JsonElement inst = ts.GetProperty("data").GetProperty("instant").GetProperty("details");
            // Steps without cloud_area_fraction are skipped, and the value is taken as percent
            // with no octa handling.
            if (!inst.TryGetProperty("cloud_area_fraction", out JsonElement cElem))
                continue;

            double? temp = inst.TryGetProperty("air_temperature", out JsonElement tElem)
                               ? tElem.GetDouble() : null;
            list.Add(new CloudHour(utc, cElem.GetDouble(), temp));
        }
        return list;
    }
}
