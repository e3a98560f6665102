using System.Windows;

namespace Astronomy.Controls;

/// <summary>Banans läge i ett ögonblick: avstånd och fart, flykthastighet och banelement.</summary>
public sealed record OrbitState(double R, double V, double EscapeV, double Ecc, double A, double PeriodYears,
    double SectorArea1, double SectorArea2, bool Bound, bool Crashed);

public sealed class GravityCanvas : FrameworkElement
{
    public event Action<OrbitState>? StateChanged;
    public double StarMass { get; set; } = 1;
    public double YearsPerSecond { get; set; } = 1;
    public bool ShowSectors { get; set; }
    public bool Running { get; set; } = true;
    public void Launch(double rAu, double vAuPerYear) { }
    public void ClearTrail() { }
}
