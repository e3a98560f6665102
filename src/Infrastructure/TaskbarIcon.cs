using System.Windows;

namespace Astronomy.Infrastructure;

public static class TaskbarIcon
{
    public static void Apply(Window w) { }
}
