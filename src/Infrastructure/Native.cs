using System.Windows;

namespace Astronomy.Infrastructure;

public static class Native
{
    public static void BringToFront(Window w) { }
    public static void FitAndCenter(Window w, double width, double height, double maxFraction) { }
    public static void UseDarkTitleBar(Window w, int captionColor) { }
    public static void Open(string urlOrFolder) { }
}
