namespace Astronomy.Astro;

/// <summary>A life stage of the demonstrator star.</summary>
public enum StageKind
{
    /// <summary>
    /// The order follows the star's life from cloud onwards; appending keeps the existing numeric
    /// values stable if anything relies on the order.
    /// </summary>
    Cloud,            // interstellar gas before collapse
    Protostar,        // collapsing, pre-ignition
    MainSequence,     // hydrogen burning in equilibrium
    BlueDwarf,
    Subgiant,         // core depleted, hydrogen burns in a shell
    RedGiant,
    HeliumFlash,
    Agb,
    PlanetaryNebula,
    WhiteDwarf,
    BlueSupergiant,
    RedSupergiant,
    WolfRayet,
    FinalBurning,
    Supernova,
    NeutronStar,
    BlackHole
}
