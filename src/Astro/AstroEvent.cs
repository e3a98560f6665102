/*
 * One sky event as a positional record, keyed by its UTC instant.
 */
using System; using System.Globalization; using System.Collections.Concurrent; using System.Runtime.InteropServices;
namespace Astronomy.Astro;
/// <summary>En enskild händelse.</summary>
public sealed record AstroEvent(DateTime Utc, EventCategory Category, string Title, string Text, string Visibility,
   SkySelection? Target, DateTime ViewUtc, string? DeepKey)
{
   /// <summary>
   /// Recomputed on every read using the machine's current zone.
   /// </summary>
   public DateTime Local => TimeZoneInfo.ConvertTimeFromUtc(Utc, TimeZoneInfo.Local);
}
