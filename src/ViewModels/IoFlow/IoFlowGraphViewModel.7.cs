using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cortex.Models;
using static Cortex.Models.OutputChannel;
using Cortex.Services;
using Cortex.Services.Serial;
using Nodify;
using NodifyNodeConnectorOrientation = Nodify.ConnectorOrientation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class IoFlowGraphViewModel : ObservableObject
{
    private IReadOnlyList<NodeSourceOption> GetNodeSourceOptions(IoFlowNodeViewModel node)
    {
        if (_settings is null
            || GetSelectableSource(node) is not var (type, selectedIndex))
            return [];
        // Input indexes are zero-based, for example Analogue Input 3 becomes index 2. CAN signals
        // keep the currently selected index even when it no longer passes IsCanRxSignal, so the
        // current selection stays listed.
        var options = type switch
        {
            OutputChannel.MathOperandType.AnalogueInput
                => _settings.AnalogueInputsStaticData
                    .Select(input => new NodeSourceOption(
                        input.InputNumber - 1,
                        $"Analogue Input {input.InputNumber}")),
            OutputChannel.MathOperandType.DigitalInput
                => _settings.DigitalInputsStaticData
                    .Select(input => new NodeSourceOption(
                        input.InputNumber - 1,
                        $"Digital Input {input.InputNumber}")),
            OutputChannel.MathOperandType.CanSignal
                => _settings.CustomCanSignalsStaticData
                    .Where(signal => IsCanRxSignal(signal) || signal.Index == selectedIndex)
                    .Select(signal => new NodeSourceOption(
                        signal.Index,
                        GetMathSourceTitle(type, (byte)signal.Index))),
            OutputChannel.MathOperandType.SystemValue
                => Enum.GetValues<MathSystemValue>()
                    .Select(value => new NodeSourceOption(
                        (byte)value,
                        GetMathSourceTitle(type, (byte)value))),
            _ => []
        };
        // Drops sources already shown by another node of the same type. The node itself is
        // excluded, so its current source stays in its own list.
        return [.. options.Where(option =>
            !Nodes.Any(other =>
                !ReferenceEquals(other, node)
                && GetSelectableSource(other) is var (otherType, otherIndex)
                && otherType == type && otherIndex == option.Index))];
    }

    private void RefreshNodeSourceOptions()
    {
        foreach (var outputNode in OutputNodes)
        {
            var acceptedChannels = OutputNodes
                .Where(other => !ReferenceEquals(other, outputNode))
                .Select(other => other.ChannelNumber)
                .ToHashSet();
            outputNode.RefreshOutputChannelNumbers(acceptedChannels);
        }
        foreach (var node in Nodes)
        {
            if (GetSelectableSource(node) is not var (_, selectedIndex))
                continue;
            // Set on every refresh, so every selectable node, including ones added since the last
            // refresh, routes its selection here.
            node.SourceSelectionChangedAction = SelectNodeSource;
            node.RefreshSourceOptions(GetNodeSourceOptions(node), selectedIndex);
        }
    }

    private void SelectNodeSource(IoFlowNodeViewModel node, int index)
    {
        if (_settings is null
            || !Nodes.Contains(node)
            || GetSelectableSource(node) is not var (operandType, oldIndex))
        {
            ShowAddNodeWarning("This source node is no longer part of the active graph.");
            return;
        }
        // Rechecks against a fresh list, because the list the user picked from may be out of date.
        // The refresh brings the selectors back in line.
        if (!GetNodeSourceOptions(node).Any(option => option.Index == index))
        {
            ShowAddNodeWarning("Select an available source not already represented by another node.");
            RefreshNodeSourceOptions();
            return;
        }
        if (index == oldIndex)
            return;
        TryGetInputPin(node, out var oldPin);
        var oldRuleValues = new Dictionary<MathRule, MathRuleValues>();
        var oldFlows = new Dictionary<OutputChannel, byte>();
        // The previous flag value is saved and restored in finally, so a nested call keeps the
        // outer value.
        var wasApplying = _isApplyingMathRulesFromGraph;
        _isApplyingMathRulesFromGraph = true;
        var synced = false;
        var warning = string.Empty;
        try
        {
            /*
             * 1. Gather distinct rules of math channels and standalone math rule nodes
             *    that use the previous source.
             */
            foreach (var rule in _settings.ChannelsStaticData
                         .Where(channel => channel.IsMathChannel)
                         .SelectMany(channel => channel.MathRules.Take(channel.MathRuleCount))
                         .Concat(MathRuleNodes.Where(rule => rule.IsStandalone).Select(rule => rule.Rule))
                         .Distinct())
            {
                // A rule can use the old source in both operands. Its values are captured once,
                // before either operand changes, so a restore puts both back. The Distinct above
                // is required: a rule reachable both from a channel and from a standalone node
                // would otherwise make Add throw.
                var usesA = rule.OperandAType == (byte)operandType
                    && rule.OperandAIndex == oldIndex;
                var usesB = rule.OperandBType == (byte)operandType
                    && rule.OperandBIndex == oldIndex;
                if (!usesA && !usesB)
                    continue;
                oldRuleValues.Add(rule, CaptureMathRuleValues(rule));
                if (usesA)
                    rule.OperandAIndex = (byte)index;
                if (usesB)
                    rule.OperandBIndex = (byte)index;
            }
            /*
             * 2. Move a wired input sink from the previous input to the newly selected input
             *    when the output is compatible with that input.
             */
            if (oldPin != 0)
            {
                var newPin = operandType == OutputChannel.MathOperandType.AnalogueInput
                    ? InputPinCatalog.ANAChannelInputPins[index]
                    : InputPinCatalog.DIChannelInputPins[index];
                foreach (var output in _settings.ChannelsStaticData
                             .Where(channel => channel.InputControlPin == oldPin))
                {
                    if (!OutputNodeViewModel.IsInputTypeCompatible(
                            newPin,
                            output.ChanType,
                            _settings.AnalogueInputsStaticData))
                    {
                        warning = "The selected input mode is incompatible with a connected output. Change its mode or disconnect that wire first.";
                        // Stops at the first incompatible output. Outputs already moved are in
                        // oldFlows, and because synced stays false they are restored in step 3.
                        break;
                    }
                    oldFlows.Add(output, oldPin);
                    output.InputControlPin = newPin;
                }
            }
            /*
             * 3. Synchronise the mapped math outputs; on failure the local edit and any moved
             *    wire are restored.
             */
            synced = string.IsNullOrEmpty(warning)
                && TrySynchronizeMappedMathOutputs(out warning);
            if (!synced)
            {
                foreach (var (rule, values) in oldRuleValues)
                    RestoreMathRuleValues(rule, values);
                foreach (var (output, pin) in oldFlows)
                    output.InputControlPin = pin;
            }
            else
            {
                switch (node)
                {
                    case AnalogueInputNodeViewModel analogue:
                        // index + 1 reverses the InputNumber - 1 mapping used when building the
                        // options.
                        analogue.AssignInput(_settings.AnalogueInputsStaticData
                            .Single(input => input.InputNumber == index + 1));
                        break;
                    case DigitalInputNodeViewModel digital:
                        digital.AssignInput(_settings.DigitalInputsStaticData
                            .Single(input => input.InputNumber == index + 1));
                        break;
                    case MathSourceNodeViewModel mathSource:
                        mathSource.AssignSource((byte)index);
                        break;
                }
                foreach (var rule in MathRuleNodes)
                    rule.AcceptCurrentRuleState();
                // A completed source switch is not undoable and discards all recorded history.
                ClearUndoHistory();
            }
        }
        finally
        {
            _isApplyingMathRulesFromGraph = wasApplying;
        }
        // Runs on both success and failure, after the flag has been restored.
        RebuildConnections(_settings);
        UpdateLiveChannelSamples(_live?.ChannelsLiveData ?? []);
        if (!synced)
            ShowAddNodeWarning(warning);
        else
            ClearAddNodeWarning();
        // Reports a controller change only when a rule or wire actually moved.
        NotifyGraphChanged(synced && (oldRuleValues.Count > 0 || oldFlows.Count > 0));
    }

    /// <summary>
    /// Undo is disabled while a connection edit, an undo or a node drag is in progress.
    /// </summary>
    public bool CanUndo
        => _undoHistory.Count > 0
            && !_isEditingConnection
            && !_isUndoing
            && _dragStartLocations is null;

    public void ClearUndoHistory()
    {
        _undoHistory.Clear();
        _dragStartLocations = null;
        // Bumping the generation lets an undo or connection edit that is awaiting detect that
        // history was cleared meanwhile. unchecked lets it wrap at the maximum.
        _undoGeneration = unchecked(_undoGeneration + 1);
        UpdateUndoAvailability();
    }

    private void UpdateUndoAvailability()
    {
        OnPropertyChanged(nameof(CanUndo));
        UndoCommand.NotifyCanExecuteChanged();
    }

    private void RecordUndo(UndoEntry? entry)
    {
        // Empty entries are never recorded.
        if (entry is null || entry.Changes.Count is 0)
            return;
        // When the history is full, the oldest entry is dropped.
        if (_undoHistory.Count == UndoLimit)
            _undoHistory.RemoveAt(0);
        _undoHistory.Add(entry);
        UpdateUndoAvailability();
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task Undo()
    {
        if (!CanUndo || _settings is null)
            return;
        var entry = _undoHistory[^1];
        // A stale top entry clears the whole history, not just that entry.
        if (entry.IsCurrent?.Invoke() == false
            || entry.Changes.Any(change => !change.CanApply()))
        {
            ClearUndoHistory();
            ReportUndoFailure("Undo history was cleared because the affected nodes or settings have changed.");
            return;
        }
        var generation = _undoGeneration;
        _isUndoing = true;
        UpdateUndoAvailability();
        try
        {
            if (entry.RestoreController is not null
                && !await entry.RestoreController())
            {
                ReportUndoFailure("Unable to undo the CAN TX connection change. The controller update failed; you can retry Undo.");
                return;
            }
            // The history may have been cleared while the controller update was awaited.
            if (generation != _undoGeneration)
            {
                ReportUndoFailure("Undo was cancelled because the graph was reloaded.");
                return;
            }
            var wasApplying = _isApplyingMathRulesFromGraph;
            _isApplyingMathRulesFromGraph = true;
            try
            {
                foreach (var change in entry.Changes)
                    change.Apply();
                foreach (var rule in MathRuleNodes)
                    rule.AcceptCurrentRuleState();
            }
            finally
            {
                _isApplyingMathRulesFromGraph = wasApplying;
            }
            // The entry is removed only after all its changes are applied.
            _undoHistory.Remove(entry);
            SetSelectedConnection(null);
            RebuildConnections(_settings);
            ClearAddNodeWarning();
            NotifyGraphChanged(entry.ControllerSettingsChanged);
        }
        finally
        {
            _isUndoing = false;
            UpdateUndoAvailability();
        }
    }

    private void ReportUndoFailure(string message)
    {
        ShowAddNodeWarning(message);
        LoggingService.AddLog(message);
    }

    [RelayCommand]
    private void ItemsDragStarted()
    {
        // While these locations are held, CanUndo is false.
        _dragStartLocations = CaptureNodeLocations();
        UpdateUndoAvailability();
    }

    private Dictionary<IoFlowNodeViewModel, Point> CaptureNodeLocations()
        => Nodes.ToDictionary(node => node, node => node.Location);

    private void RecordPositionUndo(Dictionary<IoFlowNodeViewModel, Point>? before)
    {
        if (before is null)
            return;
        var changes = new List<UndoChange>();
        foreach (var (node, previous) in before)
        {
            var current = node.Location;
            // Skips removed or unmoved nodes. The undo applies only while the node is still
            // present and at its post-drag location.
            if (!Nodes.Contains(node) || previous == current)
                continue;
            changes.Add(new UndoChange(
                () => Nodes.Contains(node) && node.Location == current,
                () => node.Location = previous));
        }
        RecordUndo(new UndoEntry(changes));
    }

    private async Task TrackConnectionEditAsync(
        Func<Task> edit,
        CanTxNodeViewModel txNode)
    {
        if (_isEditingConnection || _isUndoing)
        {
            ReportUndoFailure("Wait for the current I/O Flow connection update to finish.");
            return;
        }
        var generation = _undoGeneration;
        var capture = CaptureConnectionUndo(txNode);
        _isEditingConnection = true;
        UpdateUndoAvailability();
        try
        {
            await edit();
            // The capture was taken before the edit. It is recorded only if the history was not
            // cleared while the edit ran.
            if (generation == _undoGeneration)
                RecordUndo(capture());
        }
        finally
        {
            _isEditingConnection = false;
            UpdateUndoAvailability();
        }
    }

    private static Func<UndoChange?> CaptureUndoValue<T>(Func<T> get, Action<T> set)
    {
        // before is read immediately. The returned function compares against the value after the
        // edit and yields null when nothing changed. The undo applies only while the value still
        // equals the post-edit value.
        var before = get();
        return () =>
        {
            var after = get();
            return EqualityComparer<T>.Default.Equals(before, after)
                ? null
                : new UndoChange(
                    () => EqualityComparer<T>.Default.Equals(get(), after),
                    () => set(before));
        };
    }
}
