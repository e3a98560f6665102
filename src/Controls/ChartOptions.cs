using System.Windows;
using Astronomy.Astro;

namespace Astronomy.Controls;

/// <summary>Inputs the chart renderers share.</summary>
public sealed record ChartOptions(DateTime Utc, City City, bool Dark, bool Lines, bool ConstellationNames, bool StarNames, bool Messier,
    bool Planets, double MagLimit);
