/*
 * Base view model for a node on an IO flow canvas. It holds observable display state (title,
 * position, border, selection), one input and one output connector endpoint, and a chart label
 * picked by the concrete node type. It also keeps a list of source options and a selected source.
 * A user's choice is passed on through SourceSelectionChangedAction, while RefreshSourceOptions
 * applies new options without firing that callback again.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia;
using Avalonia.Threading;

namespace Cortex.ViewModels.IoFlow;

public abstract partial class IoFlowNodeViewModel : ObservableObject
{
    public IoFlowLiveHistory LiveHistory { get; } = new();

    private IReadOnlyList<NodeSourceOption> _availableSources = [];

    private NodeSourceOption? _selectedSource;

    /// <summary>
    /// True while ApplySourceOptions runs, so that setting SelectedSource from code does not invoke
    /// the selection callback.
    /// </summary>
    private bool _refreshingSources;

    /// <summary>
    /// True while the selection callback runs, so a refresh it triggers is deferred.
    /// </summary>
    private bool _selectingSource;

    /// <summary>
    /// Increases on every RefreshSourceOptions call, so a deferred apply whose captured version is
    /// no longer current is dropped and only the newest options land.
    /// </summary>
    private int _sourceRefreshVersion;

    [ObservableProperty]
    public partial string Title { get; set; }

    [ObservableProperty]
    public partial Point Location { get; set; }

    [ObservableProperty]
    public partial int CanvasId { get; set; }

    [ObservableProperty]
    public partial string BorderHex { get; set; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [ObservableProperty]
    public partial double BorderThickness { get; set; } = 2;

    protected IoFlowNodeViewModel(string title, Point location, string borderHex)
    {
        Title = title;
        Location = location;
        BorderHex = borderHex;
        // The second argument is false for the input endpoint and true for the output one, and
        // both keep a reference to this node.
        InputConnector = new IoFlowConnectorEndpoint(this, false);
        OutputConnector = new IoFlowConnectorEndpoint(this, true);
    }

    public IoFlowConnectorEndpoint InputConnector { get; }

    public IoFlowConnectorEndpoint OutputConnector { get; }

    public Size MeasuredSize { get; set; }

    public bool HasOutputConnector => this is not CanTxNodeViewModel;

    public bool HasLiveChart =>
        this is DigitalInputNodeViewModel
        or AnalogueInputNodeViewModel
        or OutputNodeViewModel
        or MathRuleNodeViewModel
        or MathSourceNodeViewModel
        or CanTxNodeViewModel;

    public string ChartLabel => this switch
    {
        DigitalInputNodeViewModel => "Electrical state (0 / 1)",
        AnalogueInputNodeViewModel analogue => analogue.Input.ReportsConnectorVoltage
            ? "Connector voltage (0-5 V)"
            : "Input value",
        OutputNodeViewModel => "Current (A)",
        MathRuleNodeViewModel => "Rule result (first connected output)",
        MathSourceNodeViewModel => "Source value",
        CanTxNodeViewModel => "Trigger channel state (0 / 1)",
        _ => "Live data not reported for this node",
    };

    public Action<IoFlowNodeViewModel, int>? SourceSelectionChangedAction { get; set; }

    public IReadOnlyList<NodeSourceOption> AvailableSources
    {
        get => _availableSources;
        private set => SetProperty(ref _availableSources, value);
    }

    public NodeSourceOption? SelectedSource
    {
        get => _selectedSource;
        set
        {
            // Skips the callback when the value is unchanged, when the change comes from a
            // refresh, or when the selection is cleared to null.
            if (!SetProperty(ref _selectedSource, value) || _refreshingSources || value is null)
            {
                return;
            }

            _selectingSource = true;
            try
            {
                SourceSelectionChangedAction?.Invoke(this, value.Index);
            }
            finally
            {
                _selectingSource = false;
            }
        }
    }

    public void RefreshSourceOptions(IReadOnlyList<NodeSourceOption> options, int selectedIndex)
    {
        var version = ++_sourceRefreshVersion;
        // A refresh arriving from inside the selection callback would reassign SelectedSource
        // while its setter is still running, so the apply is posted to the UI thread instead.
        if (_selectingSource)
        {
            Dispatcher.UIThread.Post(() => ApplySourceOptions(version, options, selectedIndex));
            return;
        }

        ApplySourceOptions(version, options, selectedIndex);
    }

    private void ApplySourceOptions(int version, IReadOnlyList<NodeSourceOption> options, int selectedIndex)
    {
        if (version != _sourceRefreshVersion)
        {
            return;
        }

        _refreshingSources = true;
        try
        {
            // Records compare by Index and Label, so an identical list keeps the existing instance
            // and raises no change notification.
            if (!AvailableSources.SequenceEqual(options))
            {
                AvailableSources = options;
            }

            // Falls back to null when no option matches. For example, options with indexes 0, 1
            // and 2 and a selectedIndex of 5 select nothing.
            SelectedSource = AvailableSources.FirstOrDefault(option => option.Index == selectedIndex);
        }
        finally
        {
            _refreshingSources = false;
        }
    }

    protected void SetDefaultBorderHex(string borderHex)
    {
        BorderHex = borderHex;
    }
}

public sealed record NodeSourceOption(int Index, string Label);
