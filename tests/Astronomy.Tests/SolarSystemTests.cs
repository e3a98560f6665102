using Astronomy.Astro;

namespace Astronomy.Tests;

public class SolarSystemTests
{
    private static readonly City Stockholm = Cities.Find("Stockholm");

    [Fact]
    public void EarthIsAtPerihelionDistanceInEarlyJanuary()
    {
        // 2026-01-03 17:15 UTC: perihelion at 0.98330 AU.
        var t = new SkyFrame(new DateTime(2026, 1, 3, 17, 15, 0, DateTimeKind.Utc), Stockholm.Lat, Stockholm.Lon).T;
        Assert.Equal(0.98330, SolarSystem.EarthHelio(t).Length, 3);
    }

    [Fact]
    public void HorizonFrameHasNorthEastAndTheMeridianRight()
    {
        var f = new SkyFrame(new DateTime(2026, 3, 1, 22, 0, 0, DateTimeKind.Utc), Stockholm.Lat, Stockholm.Lon);
        // The celestial pole stands due north at the latitude's height (less a little precession).
        var (poleAlt, poleAz) = SkyFrame.AltAz(f.ToHorizon(Vec3.FromSpherical(0, 90)));
        Assert.Equal(Stockholm.Lat, poleAlt, 0);
        Assert.True(poleAz < 1 || poleAz > 359);
        // A point on the equator at the local sidereal time culminates due south …
        var (southAlt, southAz) = SkyFrame.AltAz(f.ToHorizon(Vec3.FromSpherical(f.LstDeg, 0)));
        Assert.Equal(90 - Stockholm.Lat, southAlt, 0);
        Assert.Equal(180, southAz, 0);
        // … one that culminated an hour ago has moved west, and the way back leads home.
        var west = f.ToHorizon(Vec3.FromSpherical(f.LstDeg - 15, 0));
        Assert.InRange(SkyFrame.AltAz(west).azDeg, 190, 260);
        var back = f.FromHorizon(west).ToSpherical();
        Assert.Equal(AstroMath.Norm360(f.LstDeg - 15), back.lon, 6);
    }
}
