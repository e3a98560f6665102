/*
 * Shows the chart on screen by rendering the A4 page through ChartRenderer.Render, scaled
 * uniformly, centred and given a drop shadow; setting Options triggers a redraw.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Astronomy.Controls;

/// <summary>
/// Förhandsgranskningen av sidan på skärmen: visar den verkliga A4-sidan, skalad och centrerad
/// för att passa i rutan.
/// </summary>
public sealed class StarChartPreview : FrameworkElement
{
    public ChartOptions? Options { get => _options; set { _options = value; InvalidateVisual(); } }
    private ChartOptions? _options;

    protected override void OnRender(DrawingContext dc)
    {
        if (_options is null || ActualWidth < 50) return;
        Size a4 = ChartRenderer.A4;
        // Example: a 400 by 600 box gives scale min(0.504, 0.534) = 0.504, a 400 by 566 page and
        // oy ≈ 17.
        double scale = Math.Min(ActualWidth / a4.Width, ActualHeight / a4.Height);
        double ox = (ActualWidth - a4.Width * scale) / 2, oy = (ActualHeight - a4.Height * scale) / 2;

        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)), null,
                         new Rect(ox + 6, oy + 6, a4.Width * scale, a4.Height * scale));     // skugga
        dc.PushTransform(new TranslateTransform(ox, oy));
        dc.PushTransform(new ScaleTransform(scale, scale));
        ChartRenderer.Render(dc, a4, _options);
        dc.Pop(); dc.Pop();
    }
}
