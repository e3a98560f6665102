namespace Astronomy.Controls;

public sealed class TimelineCanvas : CosmosCanvasBase
{
    public static IReadOnlyList<CosmicEpoch> Epochs { get; } = [new(0, "I dag", "", "")];
    public int Selected { get; private set; }
    public event Action<int>? SelectionChanged;
}
