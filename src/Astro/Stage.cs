namespace Astronomy.Astro;

/// <summary>Ett skede i stjärnans levnadsbana, med den fysikaliska modellen: två
/// ändpunkter i (temperatur, luminositet) och kurvan som följer mellan dem.</summary>
public sealed class Stage
{
    public required StageKind Kind { get; init; }
    public required string Name { get; init; }
    public required string Core { get; init; }
    public required string Description { get; init; }
    public string Deep { get; init; } = "";
    /// <summary>
    /// The curve of the stage runs from the point (T0, L0) to the point (T1, L1).
    /// </summary>
    public double T0 { get; init; }
    public double L0 { get; init; }
    public double T1 { get; init; }
    public double L1 { get; init; }
    public double Years { get; init; }
    /// <summary>
    /// Unlike the other members, this one can be set after construction.
    /// </summary>
    public double StartAge { get; set; }
    public bool OffDiagram { get; init; }

    /// <summary>Radien i solradier; null betyder att den följer av temperatur och
    /// luminositet med Stefan–Boltzmanns lag.</summary>
    public double? FixedRadius { get; init; }
}
