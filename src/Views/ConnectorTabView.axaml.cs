/*
 * Keeps at most one connector pin row highlighted while the pointer is over the pins grid. Pointer
 * moves, pointer exit and removal from the visual tree all go through SetHighlightedPin, which
 * unflags the old pin before flagging the new one.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Cortex.Models;

namespace Cortex.Views;

public partial class ConnectorTabView : UserControl
{
    private readonly DataGrid _connectorPinsGrid;
    private ConnectorPinDisplayItem? _highlightedPin;

    public ConnectorTabView()
    {
        InitializeComponent();
        _connectorPinsGrid = this.FindControl<DataGrid>("ConnectorPinsGrid")!;
        if (_connectorPinsGrid is not null)
        {
            _connectorPinsGrid.PointerMoved += ConnectorPinsGrid_PointerMoved;
            _connectorPinsGrid.PointerExited += ConnectorPinsGrid_PointerExited;
        }

        // Clearing on detach stops a pin staying highlighted after the view is gone.
        DetachedFromVisualTree += (_, _) => SetHighlightedPin(null);
    }

    private void ConnectorPinsGrid_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (e.Source is Control control)
        {
            // The element under the pointer carries its row's item as DataContext; anything that
            // isn't a pin clears the highlight.
            SetHighlightedPin(control.DataContext as ConnectorPinDisplayItem);
            return;
        }

        SetHighlightedPin(null);
    }

    private void ConnectorPinsGrid_PointerExited(object? sender, PointerEventArgs e)
    {
        SetHighlightedPin(null);
    }

    private void SetHighlightedPin(ConnectorPinDisplayItem? pin)
    {
        // Skips repeated SetHighlighted calls while the pointer stays on one row.
        if (ReferenceEquals(_highlightedPin, pin))
            return;

        _highlightedPin?.SetHighlighted(false);
        _highlightedPin = pin;
        _highlightedPin?.SetHighlighted(true);
    }
}
