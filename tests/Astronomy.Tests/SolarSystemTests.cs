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
    public void MarsComesWithinPointSixEightAuOfTheEarthAtItsOpposition2027()
    {
        // 2027-02-20: Mars at 101.4 million km = 0.678 AU, both in the sky and in the 3-D view.
        var t = new SkyFrame(new DateTime(2027, 2, 20, 0, 0, 0, DateTimeKind.Utc), Stockholm.Lat, Stockholm.Lon).T;
        Assert.Equal(0.678, SolarSystem.Compute(t).Single(b => b.Info == SolarSystem.Mars).DistanceAu, 3);
        var info = ObjectInfoBuilder.ForOrbitView(SolarSystem.Mars, t,
            SolarSystem.Mars.Orbit.HeliocentricEcliptic(t), SolarSystem.Earth.Orbit.HeliocentricEcliptic(t));
        Assert.Equal("0,678 AU", info.Rows.Single(r => r.Name == "Avstånd till jorden").Value);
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
