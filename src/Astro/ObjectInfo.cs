using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Astronomy.Astro;

/// <summary>Innehåll som öppnas i den lilla textrutan.</summary>
public sealed class ObjectInfo
{
    /// <summary>
    /// The defaults keep text and colour bindings non-null when an entry sets only some fields.
    /// </summary>
    public string Title { get; set; } = ""; public string Subtitle { get; set; } = "";
    public Color Accent { get; set; } = Colors.White;
    /// <summary>Snabbfakta (Jord-avstånd, magnitud …).</summary>
    public List<(string Name, string Value)> Rows { get; } = [];
    /// <summary>Mer fakta om objektet.</summary>
    public List<(string Name, string Value)> Facts { get; } = [];
    /// <summary>
    /// Rows, Facts, Deep and Sections have no setter; callers fill the lists that already exist
    /// rather than swap them.
    /// </summary>
    public string Description { get; set; } = "";   // den inbäddade, rikliga beskrivningen
    public List<(string Name, string Value)> Deep { get; } = [];
    /// <summary>Stycken med underrubrik och text.</summary>
    public List<(string Heading, string Text)> Sections { get; } = [];
}
