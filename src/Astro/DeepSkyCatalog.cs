/*
 * Holds one deep-sky object: its Messier number, position, shape, distance and names. It builds
 * its short code, display name and Swedish type label from these values. Unknown magnitude and
 * sizes default to NaN, so a missing value differs from zero.
 */
namespace Astronomy.Astro;

/// <summary>Ett objekt i djuprymds-katalogen (Messier-baserad).</summary>
public sealed class DeepSkyObject
{
    /// <summary>
    /// The Messier number used by Code, so 31 gives "M31".
    /// </summary>
    public int M { get; init; }
    public double RaDeg { get; init; }
    public double DecDeg { get; init; }
    public string Other { get; init; } = "";      // alternativ katalogbeteckning (NGC/Caldwell)
    public string Con { get; init; } = "";
    public DsoKind Kind { get; init; }
    /// <summary>
    /// Because NaN is the default, a comparison such as Mag &lt; limit is false, so objects with no
    /// magnitude fail such filters.
    /// </summary>
    public double Mag { get; init; } = double.NaN;
    public double SizeArcmin { get; init; } = double.NaN;   // huvuddiameter
    public double Size2Arcmin { get; init; } = double.NaN;  // sekundär diameter (ellipsform)
    public double AngleDeg { get; init; } = double.NaN;     // formens positionsvinkel
    /// <summary>
    /// Unlike the shape fields, this defaults to 0, not NaN.
    /// </summary>
    public double DistLy { get; init; }                     // avstånd i ljusår
    public string Swedish { get; init; } = "";
    public string Note { get; init; } = "";
    public Vec3 Dir { get; init; }

    /// <summary>Kortnamn: "M31".</summary>
    public string Code => $"M{M}";

    /// <summary>
    /// Prefers the Swedish name, then Other in parentheses, then the bare code. For example, M = 1
    /// with no Swedish name and Other "NGC 1952" gives "M1 (NGC 1952)".
    /// </summary>
    public string DisplayName
        => Swedish.Length > 0 ? $"{Code} {Swedish}"
         : Other.Length > 0 ? $"{Code} ({Other})"
         : Code;

    /// <summary>Typ av objekt: "Galax", "Öppen stjärnhop", ...</summary>
    public string KindName => Kind switch
    {
        DsoKind.Galaxy => "Galax",
        DsoKind.GlobularCluster => "Klotformig stjärnhop",
        DsoKind.OpenCluster => "Öppen stjärnhop",
        DsoKind.PlanetaryNebula => "Planetarisk nebulosa",
        DsoKind.Nebula => "Emissionsnebulosa",
        DsoKind.ClusterNebula => "Stjärnhop med nebulosa",
        DsoKind.SupernovaRemnant => "Supernovarest",
        DsoKind.StarCloud => "Stjärnmoln i Vintergatan",
        DsoKind.Asterism => "Asterism (liten stjärngrupp)",
        DsoKind.DoubleStar => "Dubbelstjärna",
        _ => ""
    };
}
