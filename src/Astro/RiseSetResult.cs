/*
 * Immutable record of optional rise, transit and set times.
 */
using System;

namespace Astronomy.Astro;

/// <summary>
/// TransitAltDeg holds degrees; any of the three times may be null.
/// </summary>
public sealed record RiseSetResult(DateTime? Rise, DateTime? Transit, DateTime? Set, double TransitAltDeg, bool AlwaysUp, bool NeverUp);
