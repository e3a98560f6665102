namespace Astronomy.Services;

/// <summary>Molnighet i procent och temperatur för en hel timme (UTC).</summary>
public sealed record CloudHour(DateTime Utc, double CloudPct, double? TempC);
