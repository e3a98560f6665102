/*
 * Two immutable records carry satellite results: SatLook holds one instant's horizon direction,
 * distance, height, speed, sunlight, magnitude and sub-point for an Sgp4 object, and SatPass sums
 * up one pass from rise through highest point to set, with the visible window as nullable times.
 */
using System;
using System.Net.Http;
using Astronomy.Astro;

namespace Astronomy.Services;

/// <summary>One satellite's live viewing geometry and brightness.</summary>
public sealed record SatLook(
    Sgp4 Sat,
    Vec3 Horizon,
    double AltDeg,
    double AzDeg,
    double RangeKm,
    double HeightKm,
    double SpeedKmS,
    bool Sunlit,
    double Magnitude,
    double SubLatDeg,
    double SubLonDeg)
{
    /// <summary>
    /// The name is read from the element set held by the propagator.
    /// </summary>
    public string Name => Sat.Tle.Name;
}

/// <summary>A predicted satellite pass over the observer.</summary>
public sealed record SatPass(
    Sgp4 Sat,
    DateTime StartUtc,
    DateTime MaxUtc,
    DateTime EndUtc,
    double MaxAlt,
    double StartAz,
    double EndAz,
    bool Visible,
    double BestMagnitude,
    DateTime? VisibleFromUtc,
    DateTime? VisibleToUtc);
