using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Cortex.Communication.Protocols;
using Cortex.Models;
using Cortex.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using Nodify;
using SkiaSharp;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class IoFlowGraphViewModel : ObservableObject
{
    /// <summary>
    /// Records the current values before a connection edit and returns a builder to call after it.
    /// With a CAN TX node, only that message's trigger and enabled state are tracked. Without one,
    /// every output channel, the root logic node of each channel, and every math rule are tracked.
    /// </summary>
    private Func<UndoEntry?>? CaptureConnectionUndo(CanTxNodeViewModel? txNode)
    {
        var valueCaptures = new List<Func<UndoChange?>>();

        // An empty set, not null, so the loop simply does nothing in TX-node mode.
        var changeNodes = txNode == null
            ? OutputNodes
            : Array.Empty<OutputNodeViewModel>();
        foreach (var outputNode in changeNodes)
        {
            var channel = outputNode.Channel;
            valueCaptures.Add(CaptureUndoValue(() => channel.ChanType, value => channel.ChanType = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.InputControlPin, value => channel.InputControlPin = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.Category, value => channel.Category = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.PWMSetDuty, value => channel.PWMSetDuty = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.RetryCount, value => channel.RetryCount = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.CurrentThresholdLow, value => channel.CurrentThresholdLow = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.CurrentThresholdHigh, value => channel.CurrentThresholdHigh = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.InrushDelay, value => channel.InrushDelay = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.InrushCurrentLimit, value => channel.InrushCurrentLimit = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.OnThreshold, value => channel.OnThreshold = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.OffThreshold, value => channel.OffThreshold = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.ScaleMin, value => channel.ScaleMin = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.ScaleMax, value => channel.ScaleMax = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.PWMMin, value => channel.PWMMin = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.PWMMax, value => channel.PWMMax = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.IntermittentOnTime, value => channel.IntermittentOnTime = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.IntermittentOffTime, value => channel.IntermittentOffTime = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.DelayedOn, value => channel.DelayedOn = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.DelayedOnTime, value => channel.DelayedOnTime = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.DelayedOff, value => channel.DelayedOff = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.DelayedOffTime, value => channel.DelayedOffTime = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.DelayedOffTrigger, value => channel.DelayedOffTrigger = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.SoftStartEnabled, value => channel.SoftStartEnabled = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.SoftStartTime, value => channel.SoftStartTime = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.SoftStopEnabled, value => channel.SoftStopEnabled = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.SoftStopTime, value => channel.SoftStopTime = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.MathRuleCount, value => channel.MathRuleCount = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.MathRootRule, value => channel.MathRootRule = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.MathFollowChannel, value => channel.MathFollowChannel = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.MathOutputMode, value => channel.MathOutputMode = value));

            // The root logic node is keyed by channel number. A missing key is captured as null,
            // and restoring null removes the key instead of storing a value.
            var channelNumber = channel.ChannelNumber;
            valueCaptures.Add(CaptureUndoValue<int?>(
                () => _outputRootLogicNodeByChannel.TryGetValue(channelNumber, out var currentRootNodeId)
                    ? currentRootNodeId
                    : null,
                value =>
                {
                    if (value.HasValue)
                    {
                        _outputRootLogicNodeByChannel[channelNumber] = value.Value;
                    }
                    else
                    {
                        _outputRootLogicNodeByChannel.Remove(channelNumber);
                    }
                }));
        }

        // Rules can be reached both through a channel and through a math rule node. Distinct
        // captures each rule object only once, so it does not produce duplicate changes.
        var mathRules = txNode == null
            ? OutputNodes
                .SelectMany(node => node.Channel.MathRules)
                .Concat(MathRuleNodes.Select(node => node.Rule))
                .Distinct()
            : Array.Empty<OutputChannel.MathRule>();
        foreach (var rule in mathRules)
        {
            valueCaptures.Add(CaptureUndoValue(() => rule.Operation, value => rule.Operation = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.HysteresisEnabled, value => rule.HysteresisEnabled = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OnThreshold, value => rule.OnThreshold = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OffThreshold, value => rule.OffThreshold = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OperandAType, value => rule.OperandAType = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OperandAIndex, value => rule.OperandAIndex = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OperandAConstant, value => rule.OperandAConstant = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OperandBType, value => rule.OperandBType = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OperandBIndex, value => rule.OperandBIndex = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OperandBConstant, value => rule.OperandBConstant = value));
        }

        // ID, extended flag, trigger and enabled state are read now, before the edit, so undo can
        // send these earlier values. The 0 and false fallbacks apply only when there is no TX
        // message, and then they are never used.
        var editedTxMessage = txNode?.Message;
        var txId = editedTxMessage?.Id;
        var txExtended = editedTxMessage?.IsExtended;
        var previousTrigger = editedTxMessage?.TxTrigger ?? 0;
        var previouslyEnabled = editedTxMessage?.IsEnabled ?? false;
        if (editedTxMessage != null)
        {
            valueCaptures.Add(CaptureUndoValue(() => editedTxMessage.TxTrigger, value => editedTxMessage.TxTrigger = value));
            valueCaptures.Add(CaptureUndoValue(() => editedTxMessage.IsEnabled, value => editedTxMessage.IsEnabled = value));
        }

        // Captures that return null are dropped. If none remain, no undo entry is produced.
        return () =>
        {
            var changes = valueCaptures
                .Select(capture => capture())
                .OfType<UndoChange>()
                .ToList();
            if (changes.Count == 0)
            {
                return null;
            }

            Func<Task<bool>>? restoreCanRuntime = null;
            Func<bool>? canRestoreCanRuntime = null;
            if (editedTxMessage != null)
            {
                // Runtime restore is allowed only while the node still holds this same message
                // object, it is still a transmit message, and its ID and extended flag match those
                // captured. Otherwise the saved trigger and enabled state could be written to a
                // different message that now sits at the same index.
                canRestoreCanRuntime = () =>
                    ReferenceEquals(txNode?.Message, editedTxMessage) &&
                    editedTxMessage.IsTx &&
                    editedTxMessage.Id == txId &&
                    editedTxMessage.IsExtended == txExtended;
                // If no SetCustomCanTxStateAction is attached, the runtime restore reports success
                // (true) without sending anything to the device.
                restoreCanRuntime = () => SetCustomCanTxStateAction?.Invoke(
                    editedTxMessage.Index,
                    previousTrigger,
                    previouslyEnabled) ?? Task.FromResult(true);
            }

            return new UndoEntry(changes, true, restoreCanRuntime, canRestoreCanRuntime);
        };
    }

    [RelayCommand(CanExecute = nameof(CanAddCanvas))]
    private void AddCanvas()
    {
        var newCanvas = CreateCanvas(CanvasName);
        Canvases.Add(newCanvas);
        CanvasName = string.Empty;
        // The newly added canvas is the last tab, so it becomes the selected one.
        CanvasSelectedIndex = Canvases.Count - 1;
        MarkProjectDirty();
    }

    [RelayCommand(CanExecute = nameof(CanDeleteCanvas))]
    private void DeleteCanvas()
    {
        DeleteCanvasTab(ActiveCanvasTab);
    }

    [RelayCommand]
    private void DeleteCanvasTab(IoFlowCanvasViewModel? canvas)
    {
        // The main canvas can never be deleted.
        if (canvas == null || ReferenceEquals(canvas, MainCanvas))
        {
            return;
        }

        Canvases.Remove(canvas);
        // Selection moves to the last remaining tab. Math.Max keeps the index at 0 if the list is
        // empty.
        CanvasSelectedIndex = Math.Max(0, Canvases.Count - 1);
        MarkProjectDirty();
    }

    [RelayCommand]
    private async Task MoveSelectedNodesToCanvas(IoFlowCanvasViewModel? targetCanvas)
    {
        // Only canvases registered in _canvasMap are accepted as targets.
        if (targetCanvas == null || !_canvasMap.ContainsValue(targetCanvas))
        {
            return;
        }

        var selectedIndexes = SelectedIndexes;
        // The confirmation shows how many automatic links the move will remove.
        var automaticLinkIdsToRemove = CreateAutomaticLinkIdSetForNodeIds(
            selectedIndexes
                .Select(GetNodeById)
                .OfType<NodeBaseViewModel>()
                .Select(node => node.Id));
        var confirmed = await ConfirmRemoveAsync(
            "Move nodes",
            selectedIndexes.Count == 1
                ? $"Move {GetCanvasForNode(selectedIndexes.First()).Title} to '{targetCanvas.Title}'?"
                : $"Move {selectedIndexes.Count} selected nodes to '{targetCanvas.Title}'?",
            automaticLinkIdsToRemove.Count);
        if (!confirmed)
        {
            return;
        }

        MarkProjectDirty();

        foreach (var index in selectedIndexes)
        {
            // Nodes keep their current coordinates on the target canvas.
            MoveNodeToCanvas(index, targetCanvas, resetPosition: false);
        }
    }

    [RelayCommand]
    private void AddNextDigitalNode()
    {
        AddNextDigitalNode(false, DefaultNewNodeLocation());
    }

    [RelayCommand]
    private void AddNextAnalogueNode()
    {
        AddNextAnalogueNode(false, DefaultNewNodeLocation());
    }

    [RelayCommand]
    private void AddNextOutputNode()
    {
        AddNextOutput(DefaultNewNodeLocation());
    }

    [RelayCommand]
    private void AddCanInputNode()
    {
        AddCanInputNode(DefaultNewNodeLocation());
    }

    [RelayCommand]
    private void AddCanTxNode()
    {
        AddCanTxNode(true, DefaultNewNodeLocation());
    }

    [RelayCommand]
    private void AddIgnitionNode()
    {
        AddIgnitionNode(false, DefaultNewNodeLocation());
    }

    [RelayCommand]
    private void AddLogicNode()
    {
        AddRootLogicNode(true, location: DefaultNewNodeLocation());
    }

    [RelayCommand]
    private async Task ConnectSelectedNodes()
    {
        if (SelectedIndexes.Count != 2)
        {
            return;
        }

        var firstNode = GetNodeById(SelectedIndexes.ElementAt(0));
        var secondNode = GetNodeById(SelectedIndexes.ElementAt(1));
        if (firstNode == null || secondNode == null)
        {
            return;
        }

        var source = firstNode;
        var target = secondNode;
        // The node with the lower Order is always the source, so the result does not depend on
        // which node was selected first.
        if (source.Order > target.Order)
        {
            (source, target) = (target, source);
        }

        // A connector name is taken only from these source kinds when they have a selected
        // connector and the target kind fits. In every other case it stays null.
        string? connectorName = null;
        if (source is AnalogueNodeViewModel analogueSource &&
            analogueSource.SelectedConnector != null &&
            target is ILogicOperandTargetNode)
        {
            connectorName = analogueSource.SelectedConnector.Connector.Name;
        }
        else if (source is MathRuleNodeViewModel mathRuleSource &&
                 mathRuleSource.SelectedConnector != null &&
                 target is LogicInputNodeViewModel or IOutputTargetNode)
        {
            connectorName = mathRuleSource.SelectedConnector.Connector.Name;
        }
        else if (source is LogicInputNodeViewModel logicSource &&
                 logicSource.SelectedConnector != null &&
                 target is LogicInputNodeViewModel or IOutputTargetNode)
        {
            connectorName = logicSource.SelectedConnector.Connector.Name;
        }
        else if (source is DigitalNodeViewModel digitalSource &&
                 digitalSource.SelectedConnector != null &&
                 target is LogicInputNodeViewModel or IOutputTargetNode)
        {
            connectorName = digitalSource.SelectedConnector.Connector.Name;
        }
        else if (source is IgnitionNodeViewModel ignitionSource &&
                 ignitionSource.SelectedConnector != null &&
                 target is LogicInputNodeViewModel or IOutputTargetNode)
        {
            connectorName = ignitionSource.SelectedConnector.Connector.Name;
        }
        else if (source is CanInputNodeViewModel canInputSource &&
                 canInputSource.SelectedConnector != null &&
                 target is LogicInputNodeViewModel or IOutputTargetNode)
        {
            connectorName = canInputSource.SelectedConnector.Connector.Name;
        }

        // Direction is checked after the connector is resolved, so a rejected pair changes
        // nothing.
        if (!CanConnectNodes(source, target))
        {
            SetStatus("Those nodes cannot be connected in this direction.");
            return;
        }

        var added = EnsureConnected(source, target, connectorName, true);
        var connectorStatus = string.IsNullOrWhiteSpace(connectorName)
            ? string.Empty
            : $" using output '{connectorName}'";
        var manualConnectionMessage = $"{GetNodeConnectionLabel(source)} connected{connectorStatus} to {GetNodeConnectionLabel(target)}.";
        // Confirmation is asked only when StandInMode is non-zero or the project is unsaved, and
        // the connection involves a node used by flow preview.
        if ((CurrentSettings.StandInMode != 0 || !IsProjectSaved) && IsPreviewFlowNodeRelatedConnection(source, target))
        {
            var confirmed = await ConfirmAsync(
                "Create connection?",
                $"{manualConnectionMessage} This will connect a node needed for flow preview. Continue?");
            if (!confirmed)
            {
                BuildPreviewFlows();
                StatusMessage = "Connection was not created.";
                return;
            }

            SetManualUndoEntry("Undo connect", () =>
            {
                return RestoreGraphUndoStateAsync(new GraphUndoState
                {
                    Scope = GraphUndoScope.PreviewFlow,
                    Labels = ["Undo connect"],
                });
            });
            MarkProjectDirty();
            BuildPreviewFlows();
            StatusMessage = manualConnectionMessage;
            EditModeChanged?.Invoke();
            return;
        }

        BuildPreviewFlows();
        // The route-list note is added only when EnsureConnected reports a new connection. Trim
        // removes the trailing space left when the note is empty.
        SetStatus($"{manualConnectionMessage} {(added ? "The shared runtime create-route list was updated." : string.Empty)}".Trim());
        EditModeChanged?.Invoke();
    }

    [RelayCommand]
    private async Task ConnectionCompleted(object? sender)
    {
        var (source, target, connectorName) = ExtractConnection(sender);
        if (source == null || target == null || !CanConnectNodes(source, target))
        {
            return;
        }

        // Snapshot taken before EnsureConnected so that a declined confirmation can put the graph
        // back.
        var stateBefore = CurrentUndoValues();
        var added = EnsureConnected(source, target, connectorName, true);
        BuildPreviewFlows();
        if ((CurrentSettings.StandInMode != 0 || !IsProjectSaved) && IsPreviewFlowNodeRelatedConnection(source, target))
        {
            var connectorStatus = string.IsNullOrWhiteSpace(connectorName)
                ? string.Empty
                : $" using output '{connectorName}'";
            var confirmed = await ConfirmAsync(
                "Create connection?",
                $"{GetNodeConnectionLabel(source)} connected{connectorStatus} to {GetNodeConnectionLabel(target)}. This will connect a node needed for flow preview. Continue?");
            if (!confirmed)
            {
                // The undo entry is worked out while the connected state is still in place.
                // RestoreUndoValues then rewinds the graph to the values captured before the
                // connection.
                var stateAfterRestore = CurrentUndoValues();
                _pendingUndoSnapshot = _pendingManualUndoBuilder?.Invoke();
                if (_pendingUndoSnapshot == null && CaptureDifferentialUndoAction(stateBefore, stateAfterRestore) is { } differentialUndo)
                {
                    RaiseUndoEntryCreated(differentialUndo);
                    _pendingUndoSnapshot = null;
                }

                _pendingManualUndoBuilder = null;
                RestoreUndoValues(stateBefore);
                BuildPreviewFlows();
                StatusMessage = "Connection was not created.";
                EditModeChanged?.Invoke();
                return;
            }

            SetManualUndoEntry("Undo connect", () =>
            {
                return RestoreGraphUndoStateAsync(new GraphUndoState
                {
                    Scope = GraphUndoScope.PreviewFlow,
                    Labels = ["Undo connect"],
                });
            });
            MarkProjectDirty();
            BuildPreviewFlows();
            StatusMessage = "Connection created.";
            EditModeChanged?.Invoke();
            return;
        }

        SetStatus(added ? "Connection updated." : "Connection already exists.");
        EditModeChanged?.Invoke();
    }

    [RelayCommand]
    private void ItemsDragCompleted()
    {
        CommitPendingUndoEntry();
        RefreshGraphOverlays(true, GraphOverlayData.SelectedCanvas, immediateCanvasState: true);
        MarkProjectDirty();
        EditModeChanged?.Invoke();
    }

    [RelayCommand]
    private void RestoreAllNodes()
    {
        var originalCanvas = ActiveCanvasTab;
        var restoredSomething = false;

        // The |= operator does not short-circuit, so every canvas is processed even after one has
        // already restored nodes.
        restoredSomething |= RestoreNodesForCanvas(_nodes, MainCanvas);
        restoredSomething |= RestoreNodesForCanvas(_communicationNodes, _communicationCanvas);

        foreach (var canvas in Canvases)
        {
            restoredSomething |= RestoreNodesForCanvas(_nodes, canvas);
            restoredSomething |= RestoreNodesForCanvas(_communicationNodes, canvas);
        }

        // The tab that was active at the start is selected again, and its nodes are focused.
        if (originalCanvas != null)
        {
            ActiveCanvasTab = originalCanvas;
            RequestFocusNodesForActiveCanvas();
        }

        // Dirty flag, preview rebuild and autosave happen only if at least one node was restored.
        if (restoredSomething)
        {
            MarkProjectDirty();
            BuildPreviewFlows();
            ScheduleAutosave();
        }
    }

    [RelayCommand]
    private async Task RemoveSelectedNodes()
    {
        if (SelectedIndexes.Count == 0)
        {
            return;
        }

        // IDs that no longer resolve to a node are dropped. If none resolve, nothing is removed
        // and no prompt is shown.
        var nodes = SelectedIndexes
            .Select(GetNodeById)
            .OfType<NodeBaseViewModel>()
            .ToArray();
        if (nodes.Length == 0)
        {
            return;
        }

        if (nodes.Length == 1)
        {
            var node = nodes[0];
            // A negative DebugAddress marks a CAN node, and its ID is shown as the positive value.
            // For example, -256 is shown as "CAN ID 256".
            var nodeLocation = node.DebugAddress < 0
                ? $"CAN ID {-node.DebugAddress}"
                : $"Sensory Flow node {node.DebugAddress}";
            var automaticLinkIdsToRemove = CreateAutomaticLinkIdSetForNodeIds(nodes.Select(node => node.Id));
            var confirmed = await ConfirmRemoveAsync(
                "Remove node",
                $"Remove {nodeLocation} ({node.DisplayName}) and related connections?",
                automaticLinkIdsToRemove.Count);
            if (!confirmed)
            {
                return;
            }

            RemoveNode(node);
        }
        else
        {
            var automaticLinkIdsToRemove = CreateAutomaticLinkIdSetForNodeIds(nodes.Select(node => node.Id));
            var confirmed = await ConfirmRemoveAsync(
                "Remove nodes",
                $"Remove {nodes.Length} selected nodes and related connections?",
                automaticLinkIdsToRemove.Count);
            if (!confirmed)
            {
                return;
            }

            foreach (var node in nodes)
            {
                RemoveNode(node);
            }
        }
    }

    [RelayCommand]
    private void AutoArrangeNodes()
    {
        // Locations are captured before anything moves, so undo puts back the exact original
        // positions.
        var beforeLocations = CaptureNodeLocations();
        var arrangeableNodes = GetArrangeableNodes()
            .OrderBy(node => node.Order)
            .ToList();
        // With nothing to arrange, no undo entry is recorded and the project is not marked dirty.
        if (arrangeableNodes.Count == 0)
        {
            return;
        }

        // Only the group's top-left corner is snapped, and every node moves by the same offset so
        // spacing is kept. Example: a minimum X of 23 snaps to 20, giving deltaX = -3 for every
        // node. Nodes other than the top-left one can still end up off the grid.
        var minimumX = arrangeableNodes.Min(node => node.Location.X);
        var minimumY = arrangeableNodes.Min(node => node.Location.Y);
        var snappedMinimumX = SnapToGrid(minimumX);
        var snappedMinimumY = SnapToGrid(minimumY);
        var deltaX = snappedMinimumX - minimumX;
        var deltaY = snappedMinimumY - minimumY;

        foreach (var node in arrangeableNodes)
        {
            node.Location = new Avalonia.Point(
                node.Location.X + deltaX,
                node.Location.Y + deltaY);
        }

        NotifyNodeCollectionsChanged();
        RefreshGraphOverlays(true, GraphOverlayData.SelectedCanvas, immediateCanvasState: true);
        MarkProjectDirty();
        SetManualUndoEntry("Undo auto-arrange", () => RestoreNodeLocationUndoAsync(beforeLocations));
        EditModeChanged?.Invoke();
    }

    [RelayCommand]
    private void AddCanRxNode()
    {
        AddCanRxNode(true);
    }

    [RelayCommand]
    private void AddSystemValueNode()
    {
        AddSystemValueNode(false, DefaultNewNodeLocation());
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private Task Undo()
    {
        return UndoLastChangeAsync();
    }

    [RelayCommand]
    private void ItemsDragStarted()
    {
        // Any stale pending entry is discarded first. The snapshot taken here is committed when
        // ItemsDragCompleted runs.
        ClearPendingUndoEntry();
        _pendingUndoSnapshot = CaptureDragStartUndoEntry();
    }

    internal static double SnapToGrid(double value)
    {
        // Snaps to a 10-unit grid. Math.Round rounds midpoints to even, so 25 gives 20 and 35
        // gives 40.
        return Math.Round(value / 10d) * 10d;
    }

    private readonly partial record struct MathRuleValues(
        byte Operation,
        byte HysteresisEnabled,
        float OnThreshold,
        float OffThreshold,
        byte OperandAType,
        byte OperandAIndex,
        float OperandAConstant,
        byte OperandBType,
        byte OperandBIndex,
        float OperandBConstant);
}
