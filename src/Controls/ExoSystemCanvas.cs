using System.Windows;
using Astronomy.Astro;

namespace Astronomy.Controls;

public sealed class ExoSystemCanvas : FrameworkElement
{
    public void Show(Exoplanet p) { }
}
