namespace Astronomy.Astro;

/// <summary>
/// An object worth targeting tonight, with its best time and position for the observer.
/// </summary>
public sealed record TonightItem(
    string   Name,
    string   Kind,
    double   Magnitude,
    DateTime BestUtc,
    double   BestAlt,
    double   BestAz,
    DateTime? RiseUtc,
    DateTime? SetUtc,
    string   See,
    SkySelection Target,
    string Note = "");

/// <summary>
/// Tonight's plan: the dark window, Moon situation and the best targets.
/// </summary>
public sealed record TonightPlan(
    DateTime DarkStartUtc,
    DateTime DarkEndUtc,
    string   DarkKind,
    double   MoonIllum,
    DateTime? MoonUpUtc,
    DateTime? MoonDownUtc,
    double   MoonMaxAltInDark,
    double   MoonUpFraction,
    List<TonightItem> Planets,
    List<TonightItem> DeepSky,
    List<TonightItem> Comets,
    List<TonightItem> Stars);
