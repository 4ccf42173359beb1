/*
 * An immutable text label with background and foreground brushes, all of which must be set when
 * the object is created.
 */
using Avalonia.Media;

namespace Cortex.Models;

public class ConnectorLegendItem
{
    public required string Text { get; init; }
    public required IBrush Background { get; init; }
    public required IBrush Foreground { get; init; }
}
