using System.Windows.Media;

namespace Astronomy.Astro;

/// <summary>En måne: storlek, avstånd (km) och omloppstid.</summary>
public sealed record PlanetMoon(string Name, double RadiusKm, double DistanceKm, double PeriodDays, Color Color,
    string Composition = "", string Note = "");
