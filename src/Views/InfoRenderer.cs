/*
 * Builds a WPF element tree for an ObjectInfo card inside any Panel. Render clears the host, then
 * appends a header, an optional subtitle and button row, label/value grids, a description,
 * always-visible sections and a collapsible deep-dive panel. Section and deep-dive text goes
 * through AddRichText, and label/value lists go through Table. Styles, brushes and fonts are
 * looked up by key in the application resources, so those keys must exist. The expander's open
 * state is not kept here: the caller passes it in and gets changes back through a callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Astronomy.Astro;

namespace Astronomy.Views;

/// <summary>
/// Renderar ett ObjectInfo-kort (titel, fakta, faktaruta, sektioner,
/// fördjupning) i valfri Panel. Statisk och tillståndslös.
/// </summary>
public static class InfoRenderer
{
    /// <summary>
    /// FindResource throws if the key is missing, and the cast throws if the resource has a
    /// different type, so a misspelled key fails at render time.
    /// </summary>
    static T Res<T>(string key) => (T)Application.Current.FindResource(key)!;

    /// <summary>Bygg upp kortet från tomt. <paramref name="buttons"/> är
    /// en valfri rad med kontrollknappar (valt objekt) under
    /// titeln; <paramref name="expandedChanged"/> rapporterar
    /// fördjupningspanelens tillstånd tillbaka.</summary>
    public static void Render(Panel host, ObjectInfo info,
        bool deepExpanded, Action<bool> expandedChanged, UIElement? buttons = null)
    {
        // Clearing first makes repeated calls replace the card instead of appending a second copy.
        host.Children.Clear();

        // The dot is added first and docks left, and the title is the last child, so it fills the
        // remaining width and wraps beside the dot.
        var header = new DockPanel();
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 14, Height = 14, Margin = new Thickness(0, 4, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Fill = new SolidColorBrush(info.Accent)
        };
        header.Children.Add(dot);
        header.Children.Add(new TextBlock
        {
            Text = info.Title, FontSize = 20, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        host.Children.Add(header);
        // A left margin of 24 equals the dot's width of 14 plus its right margin of 10, so the
        // subtitle lines up under the title text.
        if (info.Subtitle.Length > 0)
            host.Children.Add(new TextBlock
            {
                Text = info.Subtitle, Style = Res<Style>("Muted"),
                Margin = new Thickness(24, 2, 0, 0),
            });
        if (buttons is not null)
            host.Children.Add(buttons);

        // Rows get no heading, while Facts are placed under a "FAKTA" label.
        if (info.Rows.Count > 0)
        {
            var grid = Table(info.Rows);
            grid.Margin = new Thickness(0, 10, 0, 0);
            host.Children.Add(grid);
        }

        if (info.Facts.Count > 0)
        {
            host.Children.Add(new TextBlock
            {
                Text = "FAKTA", Style = Res<Style>("Label"),
                Margin = new Thickness(0, 14, 0, 6)
            });
            host.Children.Add(Table(info.Facts));
        }

        if (info.Description.Length > 0)
            host.Children.Add(new TextBlock
            {
                Text = info.Description, TextWrapping = TextWrapping.Wrap,
                FontSize = 13, LineHeight = 19,
                Foreground = Res<Brush>("TextBrush"),
                Margin = new Thickness(0, 14, 0, 0)
            });

        foreach (var (heading, content) in info.Sections)
        {
            host.Children.Add(new TextBlock
            {
                Text = heading, Style = Res<Style>("Label"),
                Margin = new Thickness(0, 16, 0, 6)
            });
            var sec = new StackPanel();
            AddRichText(sec, content);
            host.Children.Add(sec);
        }
        // The deep-dive content is built in full even when the expander starts collapsed.
        if (info.Deep.Count > 0)
        {
            var deep = new StackPanel { Margin = new Thickness(2, 4, 2, 0) };
            foreach (var (heading, content) in info.Deep)
            {
                deep.Children.Add(new TextBlock
                {
                    Text = heading, Style = Res<Style>("H2"),
                    Margin = new Thickness(0, 12, 0, 6)
                });
                AddRichText(deep, content);
            }
            var toggle = new Expander
            {
                Header = new TextBlock
                {
                    Text = "Fördjupning – fysiken bakom", FontWeight = FontWeights.SemiBold,
                    FontSize = 13.5
                },
                Content = deep, IsExpanded = deepExpanded,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // The handlers are attached after IsExpanded is set in the initializer, so the
            // starting value is not reported back; only user toggles reach the callback.
            toggle.Expanded += (_, _) => expandedChanged(true);
            toggle.Collapsed += (_, _) => expandedChanged(false);
            host.Children.Add(toggle);
        }
    }

    /// <summary>Renderar brödtext; rader indragna med fyra blanksteg
    /// visas som kodexempel.</summary>
    public static void AddRichText(Panel host, string text)
    {
        // Collects consecutive non-indented lines until a code line or the end of the text forces
        // a paragraph out.
        var para = new List<string>();
        void Flush()
        {
            // Only outer newlines are trimmed. For example, the lines "", "a", "", "b" join to
            // "\na\n\nb" and become "a\n\nb", which keeps the inner blank line.
            var t = string.Join("\n", para).Trim('\n');
            para.Clear();
            if (t.Length == 0) return;
            host.Children.Add(new TextBlock
            {
                Text = t, TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5, LineHeight = 18.5,
                Foreground = Res<Brush>("MutedBrush"),
                Margin = new Thickness(0, 0, 0, 8)
            });
        }
        // The text is split on '\n' only, so CRLF input leaves a '\r' at the end of each line.
        foreach (var line in text.Split('\n'))
        {
            // A line counts as code only with four leading spaces; tabs do not count. Each such
            // line gets its own box, so adjacent code lines are not merged.
            if (line.StartsWith("    "))
            {
                Flush();
                host.Children.Add(new Border
                {
                    Background = Res<Brush>("Surface2Brush"),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 0, 8),
                    Child = new TextBlock
                    {
                        Text = line.Trim(), FontFamily = Res<FontFamily>("MonoFont"),
                        FontSize = 13, Foreground = Res<Brush>("AccentBrush"),
                        TextWrapping = TextWrapping.Wrap
                    }
                });
            }
            else para.Add(line);
        }
        // Emits any paragraph still pending after the last line.
        Flush();
    }

    /// <summary>
    /// Places row i's label in the fixed 140-unit column 0 and its value in the star column 1. An
    /// empty list yields a grid with columns but no rows.
    /// </summary>
    public static Grid Table(List<(string Label, string Value)> rows)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < rows.Count; i++)
        {
            // The auto height lets a row grow when its value wraps.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new TextBlock
            {
                Text = rows[i].Label, Style = Res<Style>("Muted"),
                Margin = new Thickness(0, 3, 8, 3)
            };
            var v = new TextBlock
            {
                Text = rows[i].Value, TextWrapping = TextWrapping.Wrap,
                FontSize = 13, Margin = new Thickness(0, 3, 0, 3)
            };
            Grid.SetRow(l, i);
            Grid.SetRow(v, i);
            Grid.SetColumn(v, 1);
            grid.Children.Add(l);
            grid.Children.Add(v);
        }
        return grid;
    }
}
