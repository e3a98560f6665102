namespace Astronomy.Controls;

public sealed class RotationCanvas : CosmosCanvasBase
{
    public bool DarkMatter { get; set; } = true;
    public static double VVisible(double rKpc) => 0;
    public static double VHalo(double rKpc) => 0;
    public double VTotal(double rKpc) => 0;
}
