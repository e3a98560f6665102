using Astronomy.Astro;

namespace Astronomy.Tests;

public class SolarSystemTests
{
    [Fact]
    public void EarthIsAtPerihelionDistanceInEarlyJanuary()
    {
        // 2026-01-03 17:15 UTC: perihelion at 0.98330 AU.
        var t = new SkyFrame(new DateTime(2026, 1, 3, 17, 15, 0, DateTimeKind.Utc), 59.33, 18.07).T;
        Assert.Equal(0.98330, SolarSystem.EarthHelio(t).Length, 3);
    }
}
