namespace Astronomy.Astro;

/// <summary>
/// Sun and Moon are their own kinds because each is a single body, while Planet covers every
/// planet.
/// </summary>
public enum BodyKind { Sun, Moon, Planet }
/// <summary>Kind of small solar-system body.</summary>
public enum SmallKind { Dwarf, Asteroid, Comet }
