using Cortex.Models;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using static Cortex.Models.OutputChannel;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class IoFlowGraphViewModel : ObservableObject
{
    /// <summary>
    /// Refreshes sources and options, builds the full list of wanted links from the settings, then
    /// reconciles it with Connections.
    /// </summary>
    public void RebuildConnections(DataStructures settings)
    {
        
        RefreshMathSources();

        EnsureOperandSourceNodes();
        RefreshNodeSourceOptions();
        RefreshCanTxNodeMessageOptions();
        RefreshAddNodeAvailability();

        // Keyed by physical pin, so digital, analogue and ignition nodes share one key space, and
        // a later node with the same pin replaces an earlier one.
        var diInputNodeByPin = new Dictionary<byte, IoFlowNodeViewModel>();
        foreach (var inputNode in Nodes)
        {
            if (inputNode is DigitalInputNodeViewModel digitalInput &&
                digitalInput.InputNumber >= 1 && digitalInput.InputNumber <= InputPinCatalog.DIChannelInputPins.Length)
            {
                // InputNumber is 1-based and the range check keeps the index in bounds:
                // InputNumber 1 reads DIChannelInputPins[0].
                diInputNodeByPin[InputPinCatalog.DIChannelInputPins[digitalInput.InputNumber - 1]] = digitalInput;
            }
            else if (inputNode is AnalogueInputNodeViewModel analogueInput &&
                     analogueInput.InputNumber >= 1 && analogueInput.InputNumber <= InputPinCatalog.ANAChannelInputPins.Length)
            {
                diInputNodeByPin[InputPinCatalog.ANAChannelInputPins[analogueInput.InputNumber - 1]] = analogueInput;
            }
            else if (inputNode is IgnitionOnNodeViewModel)
            {
                diInputNodeByPin[66] = inputNode;
            }
        }

        var desiredConnections = new List<IoFlowConnectionViewModel>();
        foreach (var outputNode in OutputNodes)
        {
            var channelPin = outputNode.Channel.InputControlPin;

            // If the persisted InputControlPin is set on a math channel or no longer
            // points to a valid pin for the channel type, clear it so no bogus
            // visual connection is shown.
            if (channelPin != 0 &&
                (outputNode.Channel.ChanType == OutputChannel.ChannelType.MATH ||
                 !outputNode.IsInputTypeCompatible(channelPin, outputNode.Channel.ChanType)))
            {
                // This writes to the channel itself, so the pin stays cleared in the settings
                // after the rebuild, not just on screen.
                outputNode.Channel.InputControlPin = 0;
                channelPin = 0;
            }

            // A valid pin with no matching node on the canvas is kept in the settings but draws no
            // link.
            if (channelPin != 0 && diInputNodeByPin.TryGetValue(channelPin, out var digitalSource))
            {
                AddConnection(desiredConnections, digitalSource, outputNode, $"{InputPinCatalog.GetLabelForPin(channelPin)} → OUT {outputNode.Channel.ChannelNumber}");
            }
            else if (outputNode.Channel.ChanType == OutputChannel.ChannelType.CAN ||
                     outputNode.Channel.ChanType == OutputChannel.ChannelType.CAN_PWM)
            {
                // CAN-driven outputs always link from the first CAN node only.
                var firstCanNode = CanNodes.FirstOrDefault();
                if (firstCanNode is not null)
                    AddConnection(desiredConnections, firstCanNode, outputNode, "CAN message → output");
            }

            if (outputNode.Channel.IsMathFollower)
            {
                // MathFollowChannel is a 0-based index into ChannelsStaticData. ElementAtOrDefault
                // gives null when it is out of range, so no link is drawn.
                var root = settings.ChannelsStaticData.ElementAtOrDefault(outputNode.Channel.MathFollowChannel);
                var rootNode = root is null ? null : GetRootRuleNodeForChannel(root);
                if (rootNode is not null)
                    AddConnection(desiredConnections, rootNode, outputNode, $"Shared logic (OUT {root!.ChannelNumber})");
            }
            else if (outputNode.Channel.ChanType == OutputChannel.ChannelType.MATH)
                AddMathConnections(desiredConnections, outputNode);

            // Entries whose standalone node is gone, or whose channel is no longer MATH, are
            // dropped here, so every rebuild prunes stale mappings.
            if (_outputRootLogicNodeByChannel.TryGetValue(outputNode.ChannelNumber, out var rootLogicNodeId))
            {
                var rootLogicNode = outputNode.Channel.ChanType == OutputChannel.ChannelType.MATH
                    ? MathRuleNodes.FirstOrDefault(node => node.IsStandalone && node.LogicNodeId == rootLogicNodeId)
                    : null;

                if (rootLogicNode is not null)
                    AddConnection(desiredConnections, rootLogicNode, outputNode, "Logic result");
                else
                    _outputRootLogicNodeByChannel.Remove(outputNode.ChannelNumber);
            }
        }

        foreach (var canNode in CanTxNodes)
        {
            var message = canNode.Message;
            // TxTrigger 255 means no trigger. Otherwise it is a 0-based channel index: TxTrigger 0
            // links from OUT 1.
            if (!message.IsTx || message.TxTrigger == 255)
                continue;

            var triggerNode = OutputNodes.FirstOrDefault(node => node.ChannelNumber == message.TxTrigger + 1);
            if (triggerNode is not null)
                AddConnection(desiredConnections, triggerNode, canNode, $"OUT {triggerNode.ChannelNumber} → CAN TX 0x{message.Id:X}");
        }

        foreach (var ruleNode in MathRuleNodes.Where(node => node.IsStandalone))
        {
            AddMathOperandConnection(desiredConnections, ruleNode, true);
            if (!ruleNode.IsUnaryOperation)
                AddMathOperandConnection(desiredConnections, ruleNode, false);
        }

        ReconcileConnections(desiredConnections);
        RefreshStandaloneOutputLinkState();
        RefreshMathSourceSelectors();
    }

    private void AddMathConnections(List<IoFlowConnectionViewModel> desiredConnections, OutputNodeViewModel outputNode)
    {
        // ToList snapshots the rules in RuleIndex order, and only the root rule feeds the output.
        foreach (var rule in MathRuleNodes.Where(node => !node.IsStandalone && node.OwnerChannelNumber == outputNode.ChannelNumber).OrderBy(node => node.RuleIndex).ToList())
        {
            if (rule.RuleIndex == outputNode.Channel.MathRootRule)
                AddConnection(desiredConnections, rule, outputNode, "Logic result");

            AddMathOperandConnection(desiredConnections, rule, true);
            if (!rule.IsUnaryOperation)
                AddMathOperandConnection(desiredConnections, rule, false);
        }
    }

    private IReadOnlyList<MathOperandIndexOption> GetOperandIndexOptions(MathRuleNodeViewModel ruleNode, byte operandType)
    {
        // An operand type outside the enum yields an empty list.
        return (OutputChannel.MathOperandType)operandType switch
        {
            OutputChannel.MathOperandType.Channel => BuildChannelOperandOptions(),
            OutputChannel.MathOperandType.DigitalInput => BuildDigitalInputOperandOptions(),
            OutputChannel.MathOperandType.AnalogueInput => BuildAnalogueInputOperandOptions(),
            OutputChannel.MathOperandType.CanSignal => BuildCanSignalOperandOptions(),
            OutputChannel.MathOperandType.SystemValue => BuildSystemValueOperandOptions(),
            OutputChannel.MathOperandType.Rule => BuildRuleOperandOptions(ruleNode),
            _ => Array.Empty<MathOperandIndexOption>()
        };
    }

    private IReadOnlyList<MathOperandIndexOption> BuildChannelOperandOptions()
    {
        if (_settings is null)
            return Array.Empty<MathOperandIndexOption>();

        // The option value is the 0-based list position and the label is 1-based. Trim drops the
        // trailing space when there is no name, giving "CH3" for index 2.
        return _settings.ChannelsStaticData
            .Select((OutputChannel channel, int index) => new MathOperandIndexOption((byte)index, $"CH{index + 1} {GetChannelNameSuffix(channel)}".Trim()))
            .ToList();
    }

    private IReadOnlyList<MathOperandIndexOption> BuildDigitalInputOperandOptions()
    {
        if (_settings is null)
            return Array.Empty<MathOperandIndexOption>();

        return _settings.DigitalInputsStaticData
            .Select((DigitalInput input) => new MathOperandIndexOption((byte)(input.InputNumber - 1), $"Digital input {input.InputNumber}"))
            .ToList();
    }

    private IReadOnlyList<MathOperandIndexOption> BuildAnalogueInputOperandOptions()
    {
        if (_settings is null)
            return Array.Empty<MathOperandIndexOption>();

        return _settings.AnalogueInputsStaticData
            .Where((AnalogueInput input) => input.InputNumber > 0 && input.InputNumber <= byte.MaxValue)
            .Select(input => new MathOperandIndexOption((byte)(input.InputNumber - 1), $"Analogue input {input.InputNumber}"))
            .ToList();
    }

    private void RefreshStandaloneOutputLinkState()
    {
        // Collects every standalone node reachable from a root mapped to an output. A root whose
        // tree fails to build is skipped, and its nodes count as unlinked.
        var linkedLogicNodeIds = new HashSet<int>();
        foreach (var rootLogicNodeId in _outputRootLogicNodeByChannel.Values)
        {
            var rootRuleNode = MathRuleNodes.FirstOrDefault(node => node.IsStandalone && node.LogicNodeId == rootLogicNodeId);
            if (rootRuleNode is null || !TryBuildOrderedLogicTree(rootRuleNode, out var orderedRuleNodes, out _))
                continue;

            foreach (var node in orderedRuleNodes)
                linkedLogicNodeIds.Add(node.LogicNodeId);
        }

        foreach (var node in MathRuleNodes.Where(node => node.IsStandalone))
            node.SetLinkedToOutput(linkedLogicNodeIds.Contains(node.LogicNodeId));
    }

    private IReadOnlyList<MathOperandIndexOption> BuildCanSignalOperandOptions()
    {
        if (_settings is null)
            return Array.Empty<MathOperandIndexOption>();

        return _settings.CustomCanSignalsStaticData
            .Where(IsCanRxSignal)
            .OrderBy(signal => signal.Index)
            .Select(signal =>
            {
                // The clamp stops the byte cast from wrapping: index 300 becomes 255, labelled
                // "256: …".
                var normalizedIndex = Math.Clamp(signal.Index, 0, byte.MaxValue);
                var name = string.IsNullOrWhiteSpace(signal.Name) ? $"CAN Signal {normalizedIndex + 1}" : signal.Name.Trim();
                return new MathOperandIndexOption((byte)normalizedIndex, $"{normalizedIndex + 1}: {name}");
            })
            .ToList();
    }

    private static IReadOnlyList<MathOperandIndexOption> BuildSystemValueOperandOptions()
    {
        return Enum.GetValues<OutputChannel.MathSystemValue>()
            .Select(value => new MathOperandIndexOption((byte)value, value.ToString()))
            .ToList();
    }

    private IReadOnlyList<MathOperandIndexOption> BuildRuleOperandOptions(MathRuleNodeViewModel ruleNode)
    {
        if (ruleNode.IsStandalone)
        {
            // For standalone rules the value is the LogicNodeId clamped to a byte, while the label
            // shows the unclamped id.
            return MathRuleNodes
                .Where(node => node.IsStandalone)
                .OrderBy(node => node.LogicNodeId)
                .Select(node => new MathOperandIndexOption((byte)Math.Clamp(node.LogicNodeId, 0, byte.MaxValue), $"Logic {node.LogicNodeId}"))
                .ToList();
        }

        if (_settings is null || ruleNode.OwnerChannelNumber is not { } ownerChannelNumber)
            return Array.Empty<MathOperandIndexOption>();

        // OwnerChannelNumber is 1-based.
        var channel = _settings.ChannelsStaticData.ElementAtOrDefault(ownerChannelNumber - 1);
        if (channel is null)
            return Array.Empty<MathOperandIndexOption>();

        // The smaller of the two keeps options within the rules that actually exist.
        var ruleCount = Math.Min(channel.MathRuleCount, channel.MathRules.Count);
        var options = new List<MathOperandIndexOption>(ruleCount);
        for (var index = 0; index < ruleCount; index++)
            options.Add(new MathOperandIndexOption((byte)index, $"Rule {index + 1}"));

        return options;
    }

    private static string GetChannelNameSuffix(OutputChannel channel)
    {
        if (channel.Name is null)
            return string.Empty;

        // Name is a char buffer padded with NULs, so those are stripped before the whitespace
        // trim.
        var name = new string(channel.Name).TrimEnd('\0').Trim();
        return string.IsNullOrWhiteSpace(name) ? string.Empty : name;
    }

    private static IoFlowConnectionViewModel CreateConnection(IoFlowNodeViewModel source, IoFlowNodeViewModel target, string label)
    {
        return new IoFlowConnectionViewModel(source.OutputConnector, target.InputConnector, label);
    }

    private void SynchronizeNodeSelectionState()
    {
        OnPropertyChanged(nameof(SelectedNode));
        OnPropertyChanged(nameof(HasSelectedNode));

        // Everything is cleared first, so nodes that left the selection lose their highlight.
        foreach (var node in Nodes)
            node.IsSelected = false;

        foreach (var node in SelectedNodes.OfType<IoFlowNodeViewModel>())
            node.IsSelected = true;

        // Selecting nodes drops the connection selection, so nodes and a connection are never
        // selected together.
        if (SelectedNodes.Count > 0 && SelectedConnection is not null)
            SetSelectedConnection(null);
    }

    private void SetSelectedConnection(IoFlowConnectionViewModel? connection)
    {
        if (SelectedConnection is not null)
            SelectedConnection.IsSelected = false;

        SelectedConnection = connection;

        if (SelectedConnection is not null)
            SelectedConnection.IsSelected = true;
    }

    private void NotifyGraphChanged(bool controllerSettingsChanged = true)
    {
        GraphChangedAction?.Invoke(controllerSettingsChanged);
    }

    private bool TrySelectOutputChannel(OutputNodeViewModel node, int channelNumber)
    {
        if (_settings is null)
            return false;

        var selectedChannel = _settings.ChannelsStaticData.FirstOrDefault(channel => channel.ChannelNumber == channelNumber);
        if (selectedChannel is null)
            return false;

        // Reassigning the same channel succeeds without a rebuild.
        if (ReferenceEquals(node.Channel, selectedChannel))
            return true;

        // A channel may appear on at most one output node.
        var duplicateNode = OutputNodes.FirstOrDefault(outputNode => !ReferenceEquals(outputNode, node) && ReferenceEquals(outputNode.Channel, selectedChannel));
        if (duplicateNode is not null)
        {
            ShowAddNodeWarning($"Output {channelNumber} is already on the canvas.");
            RefreshNodeSourceOptions();
            return false;
        }

        // Undo history is dropped before the swap, so no undo step reaches back across the
        // reassignment.
        ClearUndoHistory();
        node.AssignChannel(selectedChannel);
        RebuildConnections(_settings);
        NotifyGraphChanged(controllerSettingsChanged: false);
        return true;
    }

    private static void AddConnection(List<IoFlowConnectionViewModel> desiredConnections, IoFlowNodeViewModel source, IoFlowNodeViewModel target, string label)
    {
        desiredConnections.Add(CreateConnection(source, target, label));
    }

    private void ReconcileConnections(List<IoFlowConnectionViewModel> desiredConnections)
    {
        // ToDictionary throws on a repeated (Source, Target) pair, so Connections must hold at
        // most one link per connector pair.
        var existingByEndpoints = Connections.ToDictionary(connection => (connection.Source, connection.Target));
        var desired = new List<IoFlowConnectionViewModel>(desiredConnections.Count);

        foreach (var connection in desiredConnections)
        {
            if (existingByEndpoints.TryGetValue((connection.Source, connection.Target), out var existingConnection))
            {
                // The existing instance is kept so its identity and selection survive a rebuild.
                // Only the label is refreshed.
                existingConnection.Label = connection.Label;
                desired.Add(existingConnection);
                continue;
            }

            desired.Add(connection);
        }

        // ToList takes a snapshot, because Connections is modified inside the loop.
        foreach (var connection in Connections.Where(connection => !desired.Contains(connection)).ToList())
        {
            // The selection is cleared first so SelectedConnection never refers to a removed link.
            if (ReferenceEquals(SelectedConnection, connection))
                SetSelectedConnection(null);

            Connections.Remove(connection);
        }

        foreach (var connection in desired)
        {
            if (!Connections.Contains(connection))
                Connections.Add(connection);
        }

        // IsConnected is recomputed for every connector from the final set, so a connector with no
        // link is reset to false.
        var connectedEndpoints = desired.SelectMany(connection => new[] { connection.Source, connection.Target }).ToHashSet();
        foreach (var node in Nodes)
        {
            node.InputConnector.IsConnected = connectedEndpoints.Contains(node.InputConnector);
            node.OutputConnector.IsConnected = connectedEndpoints.Contains(node.OutputConnector);

            if (node is MathRuleNodeViewModel ruleNode)
            {
                ruleNode.OperandAConnector.IsConnected = connectedEndpoints.Contains(ruleNode.OperandAConnector);
                ruleNode.OperandBConnector.IsConnected = connectedEndpoints.Contains(ruleNode.OperandBConnector);
            }
        }

        KeepConnectedNodesOnSameCanvas();
    }

    private void DisconnectOutputChannel(
        OutputChannel channel,
        bool promoteFollowers = true)
    {
        // When promoting, the first follower takes over the shared logic. Otherwise every follower
        // is reset to no source.
        if (promoteFollowers)
            PromoteFollowersOf(channel);
        else
            DisconnectFollowersOf(channel);

        ResetOutputChannelSource(channel);
    }

    private static void ResetOutputChannelSource(OutputChannel channel)
    {
        // CAN, CAN_PWM and MATH take their value from a graph source, so they fall back to
        // Digital. Other types keep their type.
        if (channel.ChanType is OutputChannel.ChannelType.CAN or OutputChannel.ChannelType.CAN_PWM or OutputChannel.ChannelType.MATH)
            channel.ChanType = OutputChannel.ChannelType.Digital;

        channel.InputControlPin = 0;

        // 255 means the channel follows no one. Rule count and root are reset only when the
        // channel was following.
        if (channel.MathFollowChannel != 255)
        {
            channel.MathFollowChannel = 255;
            channel.MathRuleCount = 1;
            channel.MathRootRule = 0;
        }
    }

    private List<OutputChannel> GetMathFollowers(OutputChannel owner)
    {
        if (_settings is null)
            return new List<OutputChannel>();

        // ChannelNumber is 1-based and MathFollowChannel is 0-based: OUT 3 is matched by followers
        // holding 2.
        var ownerIndex = (byte)(owner.ChannelNumber - 1);
        return _settings.ChannelsStaticData
            .Where(channel => !ReferenceEquals(channel, owner) &&
                              channel.IsMathFollower &&
                              channel.MathFollowChannel == ownerIndex)
            .OrderBy(channel => channel.ChannelNumber)
            .ToList();
    }

    private void DisconnectFollowersOf(OutputChannel owner)
    {
        foreach (var follower in GetMathFollowers(owner))
            ResetOutputChannelSource(follower);
    }

    private void PromoteFollowersOf(OutputChannel owner)
    {
        var followers = GetMathFollowers(owner);
        if (followers.Count == 0)
            return;

        // Only a MATH owner that does not itself follow another channel has rules to hand over. In
        // every other case its followers are simply reset.
        if (owner.ChanType != OutputChannel.ChannelType.MATH || owner.IsMathFollower)
        {
            foreach (var follower in followers)
                ResetOutputChannelSource(follower);
            return;
        }

        // followers is ordered by channel number, so the lowest-numbered follower becomes the new
        // owner.
        var promoted = followers[0];
        // Slots are ensured on both channels so the copy loop below covers the rules.
        owner.EnsureMathRuleSlots();
        promoted.EnsureMathRuleSlots();

        // Captured before the promoted channel is synchronised, so the rebuilt rule nodes reappear
        // where the owner's were. A repeated RuleIndex among the owner's nodes would make
        // ToDictionary throw.
        var previousRuleLocations = MathRuleNodes
            .Where(node => node.OwnerChannelNumber == owner.ChannelNumber)
            .ToDictionary(node => node.RuleIndex, node => node.Location);

        // The previous flag value is restored in finally, so a nested call or an exception leaves
        // it as it was.
        var previousApplying = _isApplyingMathRulesFromGraph;
        _isApplyingMathRulesFromGraph = true;
        try
        {
            promoted.MathFollowChannel = 255;
            promoted.MathRuleCount = owner.MathRuleCount;
            promoted.MathRootRule = owner.MathRootRule;

            for (var i = 0; i < promoted.MathRules.Count && i < owner.MathRules.Count; i++)
                RestoreMathRuleValues(promoted.MathRules[i], CaptureMathRuleValues(owner.MathRules[i]));

            var promotedIndex = (byte)(promoted.ChannelNumber - 1);
            // Remaining followers point at the new owner's 0-based index: if OUT 5 is promoted,
            // they get 4.
            foreach (var remaining in followers.Skip(1))
                remaining.MathFollowChannel = promotedIndex;
        }
        finally
        {
            _isApplyingMathRulesFromGraph = previousApplying;
        }

        // When the owner's logic is a standalone tree, only the mapping moves to the promoted
        // channel. The early return skips the sync and the location restore.
        if (_outputRootLogicNodeByChannel.TryGetValue(owner.ChannelNumber, out var ownerRootLogicNodeId))
        {
            _outputRootLogicNodeByChannel.Remove(owner.ChannelNumber);
            _outputRootLogicNodeByChannel[promoted.ChannelNumber] = ownerRootLogicNodeId;
            return;
        }
        else
        {
            SynchronizeMathChannelFromSettings(promoted, hideUnconnectedNodesOnSameCanvas: false);
        }

        foreach (var node in MathRuleNodes.Where(node => node.OwnerChannelNumber == promoted.ChannelNumber))
        {
            if (previousRuleLocations.TryGetValue(node.RuleIndex, out var location))
                node.Location = location;
        }
    }

    private OutputChannel? GetSharedRuleOwner(MathRuleNodeViewModel ruleNode, int targetChannelNumber)
    {
        if (_settings is null)
            return null;

        if (!ruleNode.IsStandalone)
        {
            var owner = ruleNode.OwnerChannel;
            if (owner is null || owner.ChannelNumber == targetChannelNumber)
                return null;

            // A channel rule counts as shared only when it is the root rule of a MATH channel that
            // follows nobody and has no standalone root mapped.
            if (owner.ChanType != OutputChannel.ChannelType.MATH ||
                owner.IsMathFollower ||
                ruleNode.RuleIndex != owner.MathRootRule ||
                _outputRootLogicNodeByChannel.ContainsKey(owner.ChannelNumber))
                return null;

            return owner;
        }

        // Ordered by channel number, so when several channels map the same logic node, the lowest
        // one is returned.
        foreach (var pair in _outputRootLogicNodeByChannel.OrderBy(pair => pair.Key))
        {
            if (pair.Value != ruleNode.LogicNodeId)
                continue;

            var channelNumber = pair.Key;
            if (channelNumber == targetChannelNumber)
                continue;

            var channel = _settings.ChannelsStaticData.FirstOrDefault(channel => channel.ChannelNumber == channelNumber);
            if (channel is not null &&
                channel.ChanType == OutputChannel.ChannelType.MATH &&
                !channel.IsMathFollower)
                return channel;
        }

        return null;
    }
}
