using System.Windows;
using System.Windows.Media;

namespace Astronomy.Controls;

public sealed class BlackbodyCanvas : FrameworkElement
{
    public double Temperature { get; set; } = 5772;
    public bool Compare { get; set; }
    public static double WienPeakNm(double kelvin) => 2_897_771.955 / kelvin;
    public static Color Wavelength(double nm) => Colors.White;
}
