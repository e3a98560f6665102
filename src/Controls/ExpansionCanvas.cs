namespace Astronomy.Controls;

public sealed class ExpansionCanvas : CosmosCanvasBase
{
    public double H0 { get; set; } = 70;
    public static double FitH0() => 70;
}
