/*
 * Bundles one picked sky object. Name takes the first non-null member in a fixed order, and Same
 * compares the references of all six members.
 */
namespace Astronomy.Astro;

public sealed record SkySelection(
    Star? Star = null, BodyInfo? Body = null, Constellation? Constellation = null,
    DeepSkyObject? Dso = null, Sgp4? Sat = null, SmallBody? Small = null)
{
    public string Name => Star?.DisplayName ?? Body?.Name ?? Dso?.DisplayName
        ?? Sat?.Tle.Name ?? Small?.Name ?? Constellation?.Swedish ?? "";
    public bool Same(SkySelection? o) => o is not null
        && ReferenceEquals(Star, o.Star) && ReferenceEquals(Body, o.Body)
        && ReferenceEquals(Constellation, o.Constellation) && ReferenceEquals(Dso, o.Dso)
        && ReferenceEquals(Sat, o.Sat) && ReferenceEquals(Small, o.Small);
}
