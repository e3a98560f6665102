namespace Astronomy.Astro;
/// <summary>One kind of deep-sky object.</summary>
public enum DsoKind
{
    /// <summary>
    /// The member order fixes each value's underlying integer, so insert new kinds only at the end
    /// if the values are stored or compared as numbers.
    /// </summary>
    Galaxy, GlobularCluster, OpenCluster, PlanetaryNebula, Nebula, ClusterNebula,
    SupernovaRemnant, StarCloud, Asterism, DoubleStar
}
