using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Cortex.Services;
using Cortex.ViewModels.IoFlow;
using Cortex.Views;

namespace Cortex.ViewModels;

/// <summary>
/// The I/O Flow graph over the configuration and live data: its confirmation dialog, its layout
/// kept in the local IoFlowGraphStore, and its place in configuration files.
/// </summary>
public partial class MainWindowViewModel
{
    private readonly IoFlowGraphStore _ioFlowGraphStore;

    /// <summary>The I/O Flow editor's graph; every IoFlowTabView binding goes through it.</summary>
    [ObservableProperty]
    public partial IoFlowGraphViewModel IoFlowGraph { get; private set; }

    /// <summary>The window that owns the graph's confirmation dialogs; set by MainWindow.</summary>
    public Window? DialogOwner { get; set; }

    /// <summary>
    /// Builds the graph over the configuration and live data, fills it from the configuration and
    /// puts back the saved layout.
    /// </summary>
    private IoFlowGraphViewModel CreateIoFlowGraph()
    {
        var graph = new IoFlowGraphViewModel(Configuration, LiveData);
        graph.ConfirmAction = ConfirmAsync;
        graph.PopulateFromCurrentSettings();
        if (_ioFlowGraphStore.TryLoad(out var layout))
            graph.ApplyNodePositions(layout);
        graph.GraphChangedAction = _ => SaveIoFlowLayout(graph);
        return graph;
    }

    /// <summary>
    /// The layout with each logic tree's positions; a graph whose trees cannot be ordered saves
    /// its plain node positions instead. Positions of nodes not on the graph now are kept.
    /// </summary>
    private void SaveIoFlowLayout(IoFlowGraphViewModel graph)
    {
        IoFlowGraphLayoutSnapshot layout;
        try
        {
            layout = graph.CreateLayoutSnapshot();
        }
        catch (InvalidOperationException)
        {
            layout = graph.CreateSnapshot().ToLayoutSnapshot();
        }
        _ioFlowGraphStore.Save(layout, preserveUnmatchedNodePositions: true);
    }

    /// <summary>
    /// Without an owner window (nothing shown yet) the question counts as answered no.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string message, string confirmText, string cancelText) =>
        DialogOwner is { } owner
        && await new ConfirmationDialogWindow(title, message, confirmText, cancelText).ShowDialog<bool>(owner);

    /// <summary>
    /// After a configuration file or backup is applied: the file's own graph when it carries a
    /// valid one, else a graph rebuilt from the configuration. Undo steps of the old graph go.
    /// </summary>
    private void ReloadIoFlowGraph(IoFlowGraphConfigSnapshot? fileGraph)
    {
        var graph = IoFlowGraph;
        try
        {
            if (fileGraph is null)
                graph.PopulateFromCurrentSettings();
            else
                graph.ApplySnapshot(ToIoFlowGraphSnapshot(fileGraph));
        }
        catch (ArgumentException)
        {
            graph.PopulateFromCurrentSettings();
        }
        graph.RebuildConnections(Configuration);
        graph.SynchronizeCanTxNodesFromSettings(Configuration);
        graph.ClearUndoHistory();
    }

    /// <summary>The graph as a configuration file stores it, field for field.</summary>
    private IoFlowGraphConfigSnapshot CreateIoFlowGraphConfigSnapshot()
    {
        var graph = IoFlowGraph.CreateSnapshot();
        return new IoFlowGraphConfigSnapshot
        {
            Canvases = graph.Canvases.Select(canvas => new IoFlowCanvasConfigSnapshot
            {
                Id = canvas.Id,
                Name = canvas.Name,
                ViewportX = canvas.ViewportX,
                ViewportY = canvas.ViewportY,
                ViewportZoom = canvas.ViewportZoom
            }).ToList(),
            SelectedCanvasId = graph.SelectedCanvasId,
            ControllerSettingsSignature = graph.ControllerSettingsSignature,
            Nodes = graph.Nodes.Select(node => new IoFlowNodeConfigSnapshot
            {
                Id = node.Id,
                CanvasId = node.CanvasId,
                Kind = node.Kind,
                X = node.X,
                Y = node.Y,
                Option = node.Option,
                Option2 = node.Option2
            }).ToList(),
            StandaloneLogicRules = graph.StandaloneLogicRules.Select(rule => new IoFlowStandaloneLogicRuleConfigSnapshot
            {
                LogicNodeId = rule.LogicNodeId,
                Operation = rule.Operation,
                HysteresisEnabled = rule.HysteresisEnabled,
                OnThreshold = rule.OnThreshold,
                OffThreshold = rule.OffThreshold,
                OperandAType = rule.OperandAType,
                OperandAIndex = rule.OperandAIndex,
                OperandAConstant = rule.OperandAConstant,
                OperandBType = rule.OperandBType,
                OperandBIndex = rule.OperandBIndex,
                OperandBConstant = rule.OperandBConstant
            }).ToList(),
            OutputRootLogicNodeByChannel = new Dictionary<int, int>(graph.OutputRootLogicNodeByChannel)
        };
    }

    /// <summary>A configuration file's graph as the graph view model applies it, field for field.</summary>
    private static IoFlowGraphSnapshot ToIoFlowGraphSnapshot(IoFlowGraphConfigSnapshot graph) => new()
    {
        Canvases = graph.Canvases.Select(canvas => new IoFlowCanvasSnapshot
        {
            Id = canvas.Id,
            Name = canvas.Name,
            ViewportX = canvas.ViewportX,
            ViewportY = canvas.ViewportY,
            ViewportZoom = canvas.ViewportZoom
        }).ToList(),
        SelectedCanvasId = graph.SelectedCanvasId,
        ControllerSettingsSignature = graph.ControllerSettingsSignature,
        Nodes = graph.Nodes.Select(node => new IoFlowNodeSnapshot
        {
            Id = node.Id,
            CanvasId = node.CanvasId,
            Kind = node.Kind,
            X = node.X,
            Y = node.Y,
            Option = node.Option,
            Option2 = node.Option2
        }).ToList(),
        StandaloneLogicRules = graph.StandaloneLogicRules.Select(rule => new IoFlowStandaloneLogicRuleSnapshot
        {
            LogicNodeId = rule.LogicNodeId,
            Operation = rule.Operation,
            HysteresisEnabled = rule.HysteresisEnabled,
            OnThreshold = rule.OnThreshold,
            OffThreshold = rule.OffThreshold,
            OperandAType = rule.OperandAType,
            OperandAIndex = rule.OperandAIndex,
            OperandAConstant = rule.OperandAConstant,
            OperandBType = rule.OperandBType,
            OperandBIndex = rule.OperandBIndex,
            OperandBConstant = rule.OperandBConstant
        }).ToList(),
        OutputRootLogicNodeByChannel = new Dictionary<int, int>(graph.OutputRootLogicNodeByChannel)
    };
}
