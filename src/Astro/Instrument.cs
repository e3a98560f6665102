/*
 * Describes optical instruments by aperture, magnification, field of view, limiting magnitude,
 * focal length and eyepiece, and offers a fixed preset list whose first slot is null; derived
 * values give the Dawes limit, light gain and exit pupil.
 */
namespace Astronomy.Astro;

/// <summary>Optikens grundmått.</summary>
public sealed record Instrument(string Name, string Short, double ApertureMm, int Magnification, double FovDeg, double LimitMag,
    double FocalMm, double EyepieceMm)
{
    /// <summary>
    /// Index 0 is null, so code reading this list must handle a missing instrument.
    /// </summary>
    public static IReadOnlyList<Instrument?> All { get; } =
    [
        null,
        new("Kikare 8×42", "Kikare 8×42", 42, 8, 7.5, 10.0, 0, 0),
        new("Kikare 10×50", "Kikare 10×50", 50, 10, 6.5, 10.5, 0, 0),
        new("Teleskop 114 mm, 25 mm okular", "Teleskop 114 mm · 36×", 114, 36, 1.4, 12.3, 900, 25),
        new("Teleskop 200 mm, 25 mm okular", "Teleskop 200 mm · 48×", 200, 48, 1.08, 13.5, 1200, 25),
        new("Teleskop 200 mm, 10 mm okular", "Teleskop 200 mm · 120×", 200, 120, 0.43, 13.5, 1200, 10),
    ];

    /// <summary>
    /// Lists that show the record through ToString display the short label.
    /// </summary>
    public override string ToString() => Short;

    /// <summary>Dawes gräns för skiljd dubbelstjärna (bågsekunder): 116 mm/D.</summary>
    public double DawesArcsec => 116.0 / ApertureMm;
    /// <summary>Ljusinsamling relativt ett mörkeranpassat öga med 7 mm pupill: (D/7)².</summary>
    public double LightGain => Math.Pow(ApertureMm / 7.0, 2);
    /// <summary>
    /// Aperture over magnification: 200 mm at 48× gives about 4.2 mm.
    /// </summary>
    public double ExitPupilMm => ApertureMm / Magnification;
}
