using System.Windows;
using Astronomy.Astro;

namespace Astronomy.Controls;

public sealed class ExoScatter : FrameworkElement
{
    public event Action<Exoplanet>? PlanetPicked;
    public Exoplanet? Selected { get; set; }
    public bool ShowRadius { get; set; }
}
