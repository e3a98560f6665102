/*
 * Holds one journey destination: its direction, distance in light years and radius, a colour
 * defaulting to white, optional links to a star, deep-sky object, exoplanets, solar-system body or
 * small body, plus a description and label–value facts.
 */
using System.Windows.Media;

namespace Astronomy.Astro;

public sealed class JourneyTarget
{
    public required string Name { get; init; }
    public required Vec3 Dir { get; init; }
    public required double DistanceLy { get; init; }
    /// <summary>
    /// Derived on each read from DistanceLy and Journey.KmPerLy.
    /// </summary>
    public double DistanceKm => DistanceLy * Journey.KmPerLy;
    public required double RadiusLy { get; init; }
    public Color Color { get; init; } = Colors.White;
    public Star? Star { get; init; }
    public DeepSkyObject? Dso { get; init; }
    public List<Exoplanet> ExoPlanets { get; init; } = [];
    public double AbsMag { get; init; } = double.NaN;
    public double Temperature { get; init; } = double.NaN;
    public double RadiusSolar { get; init; } = double.NaN;
    public string Description { get; init; } = "";
    public List<(string Label, string Value)> Facts { get; init; } = [];
    public BodyState? Body { get; init; }
    public SmallBody? Small { get; init; }
    /// <summary>Mål som varken är en kropp i solsystemet eller en småkropp.</summary>
    public bool Interstellar => Body == null && Small == null;
}
