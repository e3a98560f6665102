/*
 * Checks StellarEvolution across its uses. The tests cover tracks of stages by initial mass, from
 * cloud to remnant, with ages that join up, and the path and remnant each mass leads to. They also
 * check mass and stage estimates for catalogue stars from their place in the diagram. Radii are
 * fixed for compact remnants but follow from luminosity and temperature otherwise.
 */
using Astronomy.Astro;

namespace Astronomy.Tests;

public class StellarEvolutionTests
{
    /// <summary>
    /// Converts radii in solar units to kilometres for the neutron-star check.
    /// </summary>
    private const double KmPerSolarRadius = 696340;

    [Fact]
    public void ASunLikeStarLivesFromCloudToWhiteDwarfWithTenBillionYearsOnTheMainSequence()
    {
        var track = StellarEvolution.Track(1);
        Assert.Equal(StageKind.Cloud, track[0].Kind);
        // StarsView starts every new mass at stage index 2, the main sequence.
        Assert.Equal(StageKind.MainSequence, track[2].Kind);
        Assert.Contains(track, s => s.Kind == StageKind.RedGiant);
        Assert.Equal(StageKind.WhiteDwarf, track[^1].Kind);
        Assert.Equal("10 miljarder år", StellarEvolution.Years(track[2].Years));
        Assert.Equal(0, track[0].StartAge);
        // Each stage must start where the previous one ends, StartAge = previous StartAge +
        // previous Years, leaving no gap and no overlap.
        for (int i = 1; i < track.Count; i++)
            Assert.Equal(track[i - 1].StartAge + track[i - 1].Years, track[i].StartAge);
        Assert.All(track, s => Assert.True(s.Years > 0 && s.Name.Length > 0 && s.Core.Length > 0 && s.Description.Length > 0 && s.Deep.Length > 0, s.Name));
    }

    /// <summary>
    /// Four masses, each with a stage expected on the way, the final stage and the start of the
    /// Fate text: 0.2 ends as a blue then white dwarf, 5 via a planetary nebula, 20 via a
    /// supernova, 40 via a Wolf-Rayet stage.
    /// </summary>
    [Theory]
    [InlineData(0.2, StageKind.BlueDwarf, StageKind.WhiteDwarf, "en blå dvärg")]
    [InlineData(5, StageKind.PlanetaryNebula, StageKind.WhiteDwarf, "en vit dvärg")]
    [InlineData(20, StageKind.Supernova, StageKind.NeutronStar, "en neutronstjärna")]
    [InlineData(40, StageKind.WolfRayet, StageKind.BlackHole, "ett svart hål")]
    public void TheMassDecidesThePathAndTheRemnant(double mass, StageKind onTheWay, StageKind end, string fate)
    {
        var track = StellarEvolution.Track(mass);
        Assert.Contains(track, s => s.Kind == onTheWay);
        Assert.Equal(end, track[^1].Kind);
        Assert.StartsWith(fate, StellarEvolution.Fate(mass));
    }

    [Fact]
    public void CatalogueStarsAreEstimatedFromTheirPlaceInTheDiagram()
    {
        // First rather than Single, so a proper name that occurs twice does not fail here.
        Star Named(string name) => StarCatalog.Instance.Stars.First(s => s.Proper == name);

        // Estimate returns an inferred mass, the stage and a note.
        var (mass, kind, note) = StellarEvolution.Estimate(Named("Rigil Kentaurus"));   // G2 V, 1,1 M☉
        Assert.Equal(StageKind.MainSequence, kind);
        Assert.InRange(mass, 0.8, 1.3);
        Assert.Contains("huvudserien", note);

        (mass, kind, _) = StellarEvolution.Estimate(Named("Aldebaran"));                // K5 III, 1,2 M☉
        Assert.Equal(StageKind.RedGiant, kind);
        Assert.InRange(mass, 0.8, 2.5);

        (mass, kind, _) = StellarEvolution.Estimate(Named("Betelgeuse"));               // M2 Iab
        Assert.Equal(StageKind.RedSupergiant, kind);
        Assert.True(mass > 8);
    }

    [Fact]
    public void AFixedRadiusOverridesStefanBoltzmann()
    {
        var sun = StellarEvolution.Track(1);
        var dwarf = sun[^1];
        // A white dwarf keeps its Earth-like size while it cools from 100 000 K.
        Assert.Equal(0.012, StellarEvolution.RadiusAt(dwarf, 0));
        Assert.Equal(0.012, StellarEvolution.RadiusAt(dwarf, 1));
        // The second argument is the fraction through the stage; the dwarf's temperature must drop
        // more than fivefold from start to end.
        Assert.True(StellarEvolution.PointAt(dwarf, 0).T > 5 * StellarEvolution.PointAt(dwarf, 1).T);
        // The neutron star is about 10 km; the main-sequence Sun follows from L and T (about 1 R☉).
        Assert.InRange(StellarEvolution.RadiusAt(StellarEvolution.Track(20)[^1], 0.5) * KmPerSolarRadius, 8, 15);
        var ms = sun[2];
        var (T, L) = StellarEvolution.PointAt(ms, 0.5);
        // Exact equality shows that, for a stage with no fixed radius, RadiusAt returns what
        // StarPhysics.RadiusSolar derives from L and T.
        Assert.Equal(StarPhysics.RadiusSolar(L, T), StellarEvolution.RadiusAt(ms, 0.5));
        Assert.InRange(StellarEvolution.RadiusAt(ms, 0.5), 0.8, 1.2);
    }
}
