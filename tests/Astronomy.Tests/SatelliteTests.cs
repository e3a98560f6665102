/*
 * Parses a two-line element set for the ISS, propagates it with Sgp4 and checks the passes that
 * SatelliteService finds over Stockholm. The text ends with lines that are not an element set,
 * which ParseMany must skip. Passes must follow one another in time, each rising, peaking and
 * setting, and Look must reproduce their altitudes.
 */
using Astronomy.Astro;
using Astronomy.Services;

namespace Astronomy.Tests;

public class SatelliteTests
{
    private const string Elements = """
        ISS (ZARYA)
        1 25544U 98067A   26100.50000000  .00016717  00000-0  30292-3 0  9990
        2 25544  51.6416 247.4627 0006703 130.5360 325.0288 15.49815691432980

        not an element set
        """;

    [Fact]
    public void PassesOverTheCityRisePeakAndSetInOrder()
    {
        var tles = Tle.ParseMany(Elements);
        var iss = Assert.Single(tles);
        Assert.Equal(25544, iss.Norad);
        // Epoch 26100.5 is day 100 of 2026 plus half a day: 1 January plus 99 days, at 12:00 UTC
        // on 10 April.
        Assert.Equal(new DateTime(2026, 4, 10, 12, 0, 0, DateTimeKind.Utc), iss.EpochUtc);
        // The mean motion of 15.49815691 revolutions a day gives 1440 / 15.498 ≈ 92.9 minutes per
        // orbit.
        Assert.Equal(92.9, iss.PeriodMinutes, 1);

        var sat = new Sgp4(iss);
        var city = Cities.Find("Stockholm");
        var passes = SatelliteService.Passes(sat, iss.EpochUtc, 2, city);
        Assert.NotEmpty(passes);
        DateTime last = iss.EpochUtc;
        foreach (var p in passes)
        {
            Assert.True(last <= p.StartUtc && p.StartUtc < p.MaxUtc && p.MaxUtc < p.EndUtc);
            Assert.InRange(p.MaxAlt, 10, 90);
            Assert.InRange((p.EndUtc - p.StartUtc).TotalMinutes, 2, 15);
            Assert.Equal(p.MaxAlt, SatelliteService.Look(sat, p.MaxUtc, city.Lat, city.Lon)!.AltDeg, 6);
            // The start altitude lies between 0° and 1°, so each pass begins where the satellite
            // crosses the horizon.
            Assert.InRange(SatelliteService.Look(sat, p.StartUtc, city.Lat, city.Lon)!.AltDeg, 0, 1);
            last = p.EndUtc;
        }
        // ISS's orbit reaches 51.6° N, so from 59° N it never climbs far above the southern sky.
        Assert.All(passes, p => Assert.True(p.MaxAlt < 60));
    }
}
