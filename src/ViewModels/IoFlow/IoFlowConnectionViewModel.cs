/*
 * Holds the view state of one drawn link between two connector endpoints. The link's ends never
 * change, but its label, selection and hover flags can. Changing either flag runs the same change
 * handler, which recomputes the stroke colour and thickness. Selection always takes priority over
 * hover.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class IoFlowConnectionViewModel : ObservableObject
{
    private const string DefaultStrokeHex = "#FF78638F";
    private const string SelectedStrokeHex = "#FFB29ACB";
    private const string HoveredStrokeHex = "#FF9580AD";

    public IoFlowConnectionViewModel(
        IoFlowConnectorEndpoint source,
        IoFlowConnectorEndpoint target,
        string label)
    {
        Source = source;
        Target = target;
        _label = label;

        // This sets the backing fields directly, so no change notifications fire during
        // construction. The values match what UpdateAppearance picks when both flags are false.
        _stroke = DefaultStrokeHex;
        _strokeThickness = 4d;
    }

    public IoFlowConnectorEndpoint Source { get; }

    public IoFlowConnectorEndpoint Target { get; }

    [ObservableProperty]
    private string _label;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isHovered;

    [ObservableProperty]
    private string _stroke;

    [ObservableProperty]
    private double _strokeThickness;

    partial void OnIsSelectedChanged(bool value)
    {
        UpdateAppearance();
    }

    partial void OnIsHoveredChanged(bool value)
    {
        UpdateAppearance();
    }

    private void UpdateAppearance()
    {
        // The ternary is checked in order, so a link that is both selected and hovered gets the
        // selected colour and a thickness of 7, not 5.
        Stroke = IsSelected
            ? SelectedStrokeHex
            : IsHovered
                ? HoveredStrokeHex
                : DefaultStrokeHex;

        StrokeThickness = IsSelected
            ? 7d
            : IsHovered
                ? 5d
                : 4d;
    }
}
