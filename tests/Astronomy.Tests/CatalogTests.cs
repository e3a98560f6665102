/*
 * Checks that the star, constellation, Messier and exoplanet catalogues load in full, and that the
 * code built on them gives the expected results for Stockholm. That code covers horizon altitudes,
 * object facts, search, tonight's plan, tours, flights, travel times, moon texts and Antares
 * occultations. Most tests look stars up through the shared Named helper and build their own
 * SkyFrame for a fixed UTC time. Expected values come from latitude, declination and sidereal
 * time, as the inline sums show.
 */
using Astronomy.Astro;

namespace Astronomy.Tests;

public class CatalogTests
{
    private static readonly City Stockholm = Cities.Find("Stockholm");
    /// <summary>
    /// Single throws when no star, or more than one, has the proper name, so each lookup also
    /// proves the name is unique in the catalogue.
    /// </summary>
    private static Star Named(string name) => StarCatalog.Instance.Stars.Single(s => s.Proper == name);

    [Fact]
    public void CataloguesLoadWhole()
    {
        Assert.InRange(StarCatalog.Instance.Stars.Count, 4900, 5200);
        Assert.Equal(88, Constellations.All.Count);
        Assert.Equal(110, DeepSky.All.Count);
        // Sorting the M numbers and comparing them with 1..110 proves each Messier number is
        // present exactly once, with no gap and no duplicate.
        Assert.Equal(Enumerable.Range(1, 110), DeepSky.All.Select(d => d.M).Order());
        // Every star the program asks for by name is there, with a distance a flight accepts.
        foreach (var name in new[] { "Betelgeuse", "Vega", "Rigel", "Sirius", "Aldebaran", "Regulus", "Spica", "Antares", "Polaris" })
            Assert.InRange(Named(name).DistPc, 1, 1000);
    }

    [Fact]
    public void VegaCulminatesOverStockholmAtNinetyDegreesLessLatitudeLessDeclination()
    {
        // Vega (Dec +38.78°) reaches 90° − (59.33° − 38.78°) ≈ 69.4° once a sidereal day.
        var vega = Named("Vega");
        Assert.Equal(38.78, vega.DecDeg, 1);
        var day = new DateTime(2026, 8, 1, 0, 0, 0, DateTimeKind.Utc);
        // Samples the altitude every minute for 24 hours (1440 points) and takes the largest
        // tuple. Tuples compare altitude first, so Max returns the highest altitude together with
        // the minute it was reached.
        var (top, when) = Enumerable.Range(0, 24 * 60)
            .Select(m => day.AddMinutes(m))
            .Select(t => (SkyFrame.AltAz(new SkyFrame(t, Stockholm.Lat, Stockholm.Lon).ToHorizon(vega.Dir)).altDeg, t))
            .Max();
        // 90 − (59.33 − 38.78) ≈ 69.45, compared to one decimal. Altitude changes slowly near
        // culmination, so one-minute steps are fine enough for that.
        Assert.Equal(90 - (Stockholm.Lat - 38.78), top, 1);
        // In early August it culminates in the evening: RA 18h37m minus the sidereal time at 0h UT (20h40m) is
        // about 22h sidereal, less Stockholm's 1h13m, ≈ 20:40 UT.
        Assert.InRange(when, day.AddHours(20.3), day.AddHours(21));
    }

    [Fact]
    public void SelectingVegaOverStockholmShowsItsDistanceAndThatItNeverSets()
    {
        var f = new SkyFrame(new DateTime(2026, 8, 1, 20, 0, 0, DateTimeKind.Utc), Stockholm.Lat, Stockholm.Lon);
        var info = ObjectInfoBuilder.ForStar(Named("Vega"), f, Stockholm);
        Assert.StartsWith("25,0 ljusår", info.Facts.Single(r => r.Name == "Avstånd").Value);
        // Vega's declination of 38.78° is above 90° − 59.33° = 30.67°, so from Stockholm it is
        // circumpolar and the rise-and-set row must say so.
        Assert.Contains("går aldrig ned", info.Rows.Single(r => r.Name == "Upp och ned").Value);
    }

    [Fact]
    public void SearchFindsMessierObjectsAndFiguresJoinCatalogueStars()
    {
        // The query "m 42" has a lower-case letter and a space, so Find must tolerate both. The
        // next two lines reach objects by NGC number and by name.
        Assert.Equal(DsoKind.Nebula, DeepSky.Find("m 42")!.Kind);
        Assert.Equal(42, DeepSky.Find("NGC 1976")!.M);
        Assert.Equal(31, DeepSky.Find("Andromedagalaxen")!.M);
        Assert.Equal(DsoKind.SupernovaRemnant, DeepSky.Find("M1")!.Kind);
        Assert.All(Constellations.All, c => Assert.NotEmpty(c.Lines));
        var orion = Constellations.All.Single(c => c.Abbr == "Ori");
        // Line entries are indices into StarCatalog.Instance.Stars, so a wrong index would show up
        // as a star whose Con is not "Ori".
        var stars = orion.Lines.SelectMany(l => l).Select(i => StarCatalog.Instance.Stars[i]).ToList();
        Assert.Contains(stars, s => s.Proper == "Betelgeuse");
        Assert.Contains(stars, s => s.Proper == "Rigel");
        Assert.All(stars, s => Assert.Equal("Ori", s.Con));
    }

    [Fact]
    public void TonightInWinterStockholmHasDarknessPlanetsMessierObjectsAndBrightStars()
    {
        var plan = TonightPlanner.Compute(Stockholm, new DateTime(2027, 1, 15, 16, 0, 0, DateTimeKind.Utc));
        Assert.Equal("astronomiskt mörker", plan.DarkKind);
        // The interval between the start and end of darkness on this January night must be 10 to
        // 14 hours long.
        Assert.InRange((plan.DarkEndUtc - plan.DarkStartUtc).TotalHours, 10, 14);
        Assert.NotEmpty(plan.Planets);
        // The Pleiades culminate at 90° − (59.3° − 24.1°) ≈ 55°; the Orion Nebula stays under the 30° floor.
        Assert.Equal(54.8, plan.DeepSky.Single(i => i.Target.Dso?.M == 45).BestAlt, 0);
        // The Orion Nebula, near declination −5.4°, culminates at about 90° − 59.3° − 5.4° ≈ 25°,
        // so it must be left out of the list.
        Assert.DoesNotContain(plan.DeepSky, i => i.Target.Dso?.M == 42);
        var stars = plan.Stars.Select(i => i.Name).ToList();
        Assert.Contains("Capella", stars);
        Assert.Contains("Betelgeuse", stars);
        // Sirius never climbs above 90° − 59.3° − 16.7° ≈ 14° here, under the planner's 20° floor.
        Assert.DoesNotContain("Sirius", stars);
    }

    [Fact]
    public void EveryTourStepFindsItsTargetAndTime()
    {
        foreach (var step in Tours.All.SelectMany(t => t.Steps))
        {
            // When Time is null, the lifted comparison with a DateTime is false, so a step without
            // a time fails as well.
            Assert.True(step.Time?.Invoke() > new DateTime(2000, 1, 1), step.Title);
            // Target is optional; only steps that have one must resolve to an object.
            if (step.Target != null) Assert.True(step.Target() != null, step.Title);
        }
    }

    [Fact]
    public void TrappistOneHasSevenPlanetsAndAFlightToThem()
    {
        var system = ExoplanetCatalog.All.Where(p => p.Star == "TRAPPIST-1").ToList();
        // Joins the sorted last letters of the names; "bcdefgh" requires exactly seven planets,
        // lettered b to h, with no repeats.
        Assert.Equal("bcdefgh", string.Concat(system.Select(p => p.Name[^1]).Order()));
        Assert.True(system.Single(p => p.Name == "TRAPPIST-1 e").InHabitableZone);
        // Any member of the system serves as the starting point; the flight must still carry all
        // seven planets.
        var trip = Journey.ForExoSystem(system[0]);
        Assert.NotNull(trip);
        Assert.Equal(7, trip.ExoPlanets.Count);
        Assert.InRange(trip.DistanceLy, 40, 41);
        Assert.True(ExoplanetCatalog.All.Single(p => p.Name == "Kepler-16 b").Circumbinary);
        Assert.Equal(8, ExoplanetCatalog.All.Count(p => p.Star == "Kepler-90"));
    }

    [Fact]
    public void AFlightToSiriusTakesLightEightYearsAndVoyagerAHundredAndFiftyThousand()
    {
        var t = new SkyFrame(new DateTime(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc), Stockholm.Lat, Stockholm.Lon).T;
        var trip = Journey.Create(new SkySelection(Star: Named("Sirius")), SolarSystem.Compute(t))!;
        Assert.Equal(8.6, trip.DistanceLy, 1);
        // A label may have more lines after '\n'; keying by its first line gives the plain
        // traveller name.
        var times = Journey.TravelTimes(trip).ToDictionary(r => r.Label.Split('\n')[0], r => r.Value);
        Assert.Equal("8,6 år", times["Ljuset"]);
        // Keeps only the digits of the Voyager figure, so separators and units drop out. At about
        // 17 km/s, 8.6 light years takes roughly 150,000 years.
        Assert.InRange(double.Parse(string.Concat(times["Voyager 1"].Where(char.IsDigit))), 140_000, 160_000);
    }

    [Fact]
    public void AtJupiterOnlyGanymedeIsCalledLargerThanMercury()
    {
        // Single with StartsWith requires exactly one line per named moon in the description.
        var lines = Moons.Describe("jupiter", "Jupiter").Split('\n');
        Assert.EndsWith("större än Merkurius", lines.Single(l => l.StartsWith("Ganymedes –")));
        Assert.DoesNotContain("Merkurius", lines.Single(l => l.StartsWith("Callisto –")));
    }

    [Fact]
    public void TheMoonCoversAntaresMonthByMonthIn2026()
    {
        // Antares lies in a series of lunar occultations from 2023 to 2028.
        var events = AstroEvents.Compute(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc),
            new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc), Stockholm);
        var passes = events.Where(e => e.Title == "Månen kan täcka Antares").ToList();
        // The Moon passes Antares about once a sidereal month, roughly 13 times a year; the range
        // also accepts fewer reported passes.
        Assert.InRange(passes.Count, 8, 13);
        // Events with no target or no star give a null Proper and fail.
        Assert.All(passes, e => Assert.Equal("Antares", e.Target?.Star?.Proper));
    }
}
