using System.Windows;
using System.Windows.Media.Imaging;

namespace Astronomy.Infrastructure;

/// <summary>Sätter programmets ikon på ett fönster, och därmed i aktivitetsfältet.</summary>
public static class TaskbarIcon
{
    static BitmapFrame? _icon;

    public static void Apply(Window w)
    {
        try
        {
            // The decoder picks the best-fitting size from the .ico for the title bar and taskbar.
            _icon ??= BitmapFrame.Create(new Uri("pack://application:,,,/Assets/Astronomy.ico"));
            if (!ReferenceEquals(w.Icon, _icon)) w.Icon = _icon;
        }
        catch (Exception ex) { Log.Error("Kunde inte sätta programikonen", ex); }
    }
}
