using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cortex.Models;

namespace Cortex.ViewModels.IoFlow
{
    public sealed partial class IoFlowGraphViewModel : ObservableObject
    {
        /// <summary>
        /// A mapped standalone root takes precedence. The owned rule at MathRootRule is only the
        /// fallback for channels without a mapping.
        /// </summary>
        private MathRuleNodeViewModel? GetRootRuleNodeForChannel(OutputChannel channel)
        {
            if (_outputRootLogicNodeByChannel.TryGetValue(channel.ChannelNumber, out int rootLogicNodeId))
            {
                return MathRuleNodes.FirstOrDefault(node => node.IsStandalone && node.LogicNodeId == rootLogicNodeId);
            }

            return MathRuleNodes.FirstOrDefault(node =>
                node.OwnerChannelNumber == channel.ChannelNumber &&
                node.RuleIndex == channel.MathRootRule);
        }

        private void MakeMathFollower(OutputChannel follower, OutputChannel owner)
        {
            // Channel numbers are 1-based and follow targets 0-based; owner channel 3 is stored as
            // 2.
            byte ownerTarget = (byte)(owner.ChannelNumber - 1);

            // Keep any existing followers attached to this owner.
            foreach (OutputChannel existingFollower in GetMathFollowers(follower))
            {
                existingFollower.MathFollowChannel = ownerTarget;
            }

            // Full reattach cleanup: remove follower from old tree ownership.
            bool wasApplyingMathRules = _isApplyingMathRulesFromGraph;
            // Saved and restored rather than cleared, so a call made inside another graph-driven
            // update leaves the flag as the caller had it.
            _isApplyingMathRulesFromGraph = true;
            try
            {
                // Drops any standalone root mapping, so GetRootRuleNodeForChannel no longer
                // resolves one for this channel.
                _outputRootLogicNodeByChannel.Remove(follower.ChannelNumber);

                follower.InputControlPin = 0;
                follower.ChanType = OutputChannel.ChannelType.MATH;
                follower.MathRuleCount = 1;
                follower.MathRootRule = 0;
                follower.MathFollowChannel = ownerTarget;
            }
            finally
            {
                _isApplyingMathRulesFromGraph = wasApplyingMathRules;
            }

            // Rebuild ordered logic rules for the new owner/subtree.
            SynchronizeMathChannelFromSettings(follower, updateNodeProperties: false);
        }

        private void AddOutputNodeWithOptionalMath(OutputChannel channel, bool useSpawnLocation = false, int? canvasId = null)
        {
            OutputNodeViewModel? outputNode = OutputNodes.FirstOrDefault(node => node.ChannelNumber == channel.ChannelNumber);
            if (outputNode == null)
            {
                var ccLocation = useSpawnLocation ? ConsumeNextNodeSpawnLocation(new Point(830, 50), 310, 500) : new Point(830, 50);
                outputNode = new OutputNodeViewModel(
                    channel,
                    ccLocation,
                    _settings?.AnalogueInputsStaticData ?? new ObservableCollection<AnalogueInput>(),
                    _settings?.ChannelsStaticData ?? new ObservableCollection<OutputChannel>(),
                    TrySelectOutputChannel) { CanvasId = canvasId ?? SelectedCanvas.Id };
                Nodes.Add(outputNode);
            }

            // Non-MATH channels and math followers get only the output node and no rule nodes.
            if (channel.ChanType != OutputChannel.ChannelType.MATH || channel.IsMathFollower)
            {
                return;
            }

            channel.EnsureMathRuleSlots();
            int ruleCount = channel.MathRuleCount;
            // Bounded by both the rule count and the slot list, so a count above the slots cannot
            // index past the end.
            for (int ruleIndex = 0; ruleIndex < ruleCount && ruleIndex < channel.MathRules.Count; ruleIndex++)
            {
                // Rules already on a canvas are skipped, so repeated calls, such as from
                // EnsureSource, add only the missing ones.
                if (Nodes.OfType<MathRuleNodeViewModel>().Any(node => node.OwnerChannelNumber == channel.ChannelNumber && node.RuleIndex == ruleIndex))
                {
                    continue;
                }

                MathRuleNodeViewModel ruleNode = CreateMathRuleNode(channel, ruleIndex, channel.MathRules[ruleIndex], default);
                ruleNode.CanvasId = outputNode.CanvasId;
                NodeSize size = EstimateNodeSize(ruleNode);
                // Starts left of the output node by its width plus a gap. For an output at X=830
                // and a 280-wide rule, that is X=430, then nudged to the nearest free spot.
                ruleNode.Location = new Point(outputNode.Location.X - size.Width - 120, outputNode.Location.Y);
                ruleNode.Location = FindNearestAvailableSpawnLocation(ruleNode.Location, size.Width, size.Height, preferRightColumnWhenBelowCC: true);
                Nodes.Add(ruleNode);
            }
        }

        /// <summary>
        /// Each read builds a new list, so loops over it are unaffected by nodes added or removed
        /// meanwhile.
        /// </summary>
        public IReadOnlyList<MathSourceNodeViewModel> MathSourceNodes => Nodes.OfType<MathSourceNodeViewModel>().ToList();

        /// <summary>
        /// Uniqueness is checked against source nodes on every canvas, not only the selected one,
        /// so a signal placed on another canvas counts as used.
        /// </summary>
        public bool CanAddCanRxNode
        {
            get
            {
                DataStructures? settings = _settings;
                return settings != null &&
                    settings.CustomCanSignalsStaticData.Any(signal =>
                        IsCanRxSignal(signal) &&
                        !MathSourceNodes.Any(node =>
                            node.OperandType == OutputChannel.MathOperandType.CanSignal &&
                            node.SourceIndex == signal.Index));
            }
        }

        public bool CanAddSystemValueNode
        {
            get
            {
                return _settings != null &&
                    Enum.GetValues<OutputChannel.MathSystemValue>().Any(value =>
                        !MathSourceNodes.Any(node =>
                            node.OperandType == OutputChannel.MathOperandType.SystemValue &&
                            node.SourceIndex == (byte)value));
            }
        }

        private bool IsCanRxSignal(CustomCanSignal signal)
        {
            if (!signal.IsEnabled)
            {
                return false;
            }

            // A message index outside the message list gives null, so the signal is treated as not
            // RX.
            CustomCanMessage? message = _settings?.CustomCanMessagesStaticData.ElementAtOrDefault((int)signal.MessageIndex);
            return message != null && !message.IsTx;
        }

        [RelayCommand]
        private void AddCanRxNode()
        {
            CustomCanSignal? signal = _settings?.CustomCanSignalsStaticData.FirstOrDefault(signal =>
                IsCanRxSignal(signal) &&
                !MathSourceNodes.Any(node =>
                    node.OperandType == OutputChannel.MathOperandType.CanSignal &&
                    node.SourceIndex == signal.Index));
            if (signal == null)
            {
                ShowAddNodeWarning("No additional enabled CAN RX signals are available. Configure a receive message and its decoded signals first.");
                return;
            }

            AddMathSourceNode(OutputChannel.MathOperandType.CanSignal, (byte)signal.Index, ConsumeNextNodeSpawnLocation(new Point(50, 50), 310, 400));
            // Rebuilding links any rule that already references this signal to the new node.
            if (_settings != null)
            {
                RebuildConnections(_settings);
            }

            ClearAddNodeWarning();
            NotifyGraphChanged(false);
        }

        [RelayCommand]
        private void AddSystemValueNode()
        {
            if (_settings == null)
            {
                return;
            }

            // Projects to a nullable enum so FirstOrDefault yields null when every value is
            // already placed; without it the result would be the enum's default value, which is a
            // real system value.
            OutputChannel.MathSystemValue? value = Enum.GetValues<OutputChannel.MathSystemValue>()
                .Where(value => !MathSourceNodes.Any(node =>
                    node.OperandType == OutputChannel.MathOperandType.SystemValue &&
                    node.SourceIndex == (byte)value))
                .Select(value => (OutputChannel.MathSystemValue?)value)
                .FirstOrDefault();
            if (value == null)
            {
                ShowAddNodeWarning("All system value sources are already on the canvas.");
                return;
            }

            AddMathSourceNode(OutputChannel.MathOperandType.SystemValue, (byte)value.Value, ConsumeNextNodeSpawnLocation(new Point(50, 50), 310, 400));
            RebuildConnections(_settings);
            ClearAddNodeWarning();
            NotifyGraphChanged(false);
        }

        private MathSourceNodeViewModel AddMathSourceNode(OutputChannel.MathOperandType type, byte index, Point location, int? canvasId = null)
        {
            var node = new MathSourceNodeViewModel(type, index, GetMathSourceTitle(type, index), location)
            {
                CanvasId = canvasId ?? SelectedCanvas.Id
            };
            Nodes.Add(node);
            return node;
        }

        private string GetMathSourceTitle(OutputChannel.MathOperandType type, byte index)
        {
            if (type == OutputChannel.MathOperandType.SystemValue)
            {
                return $"System: {(OutputChannel.MathSystemValue)index}";
            }

            CustomCanSignal? signal = _settings?.CustomCanSignalsStaticData.FirstOrDefault(signal => signal.Index == index);
            CustomCanMessage? message = signal != null ? _settings?.CustomCanMessagesStaticData.ElementAtOrDefault((int)signal.MessageIndex) : null;
            // Shown 1-based, so index 0 reads "CAN RX 1". A missing signal or message leaves the
            // name or hex id empty.
            return $"CAN RX {index + 1}: {signal?.Name} (0x{message?.Id:X})";
        }

        private void RefreshMathSources()
        {
            foreach (MathSourceNodeViewModel source in MathSourceNodes)
            {
                // System values are always available. A CAN source becomes unavailable once its
                // signal is disabled or removed or its message is TX. The node stays on the
                // canvas, marked.
                bool available = source.OperandType == OutputChannel.MathOperandType.SystemValue ||
                    _settings?.CustomCanSignalsStaticData.Any(signal => signal.Index == source.SourceIndex && IsCanRxSignal(signal)) == true;
                source.UpdateSource(GetMathSourceTitle(source.OperandType, source.SourceIndex), available);
            }
        }

        private IoFlowNodeViewModel? ResolveOperandSource(MathRuleNodeViewModel target, byte type, byte index)
        {
            // Operand indices are 0-based while input and channel numbers are 1-based; index 0
            // resolves to input 1. Rule operands resolve by LogicNodeId for standalone targets and
            // by RuleIndex within the same owner channel otherwise. Source nodes marked
            // unavailable never resolve.
            return (OutputChannel.MathOperandType)type switch
            {
				OutputChannel.MathOperandType.Rule => MathRuleNodes.FirstOrDefault(node =>
					target.IsStandalone
						? node.IsStandalone && node.LogicNodeId == index
						: node.OwnerChannelNumber == target.OwnerChannelNumber && node.RuleIndex == index),
                OutputChannel.MathOperandType.AnalogueInput => AnalogueNodes.FirstOrDefault(node => node.InputNumber == index + 1),
                OutputChannel.MathOperandType.DigitalInput => DigitalNodes.FirstOrDefault(node => node.InputNumber == index + 1),
                OutputChannel.MathOperandType.Channel => OutputNodes.FirstOrDefault(node => node.ChannelNumber == index + 1),
                OutputChannel.MathOperandType.SystemValue or OutputChannel.MathOperandType.CanSignal => MathSourceNodes.FirstOrDefault(node => node.IsAvailable && (byte)node.OperandType == type && node.SourceIndex == index),
                _ => null
            };
        }

        private void EnsureOperandSourceNodes()
        {
            void EnsureSource(MathRuleNodeViewModel target, byte type, byte index)
            {
                if (ResolveOperandSource(target, type, index) != null)
                {
                    return;
                }

                // Missing sources are placed to the left of the rule on the rule's canvas. Rule
                // and constant operands get no node here.
                var preferred = new Point(target.Location.X - 460, target.Location.Y);
                switch ((OutputChannel.MathOperandType)type)
                {
                    case OutputChannel.MathOperandType.DigitalInput:
                        // The non-null assertion holds because the local function is only called
                        // after the null check below.
                        DigitalInput? digital = _settings!.DigitalInputsStaticData.ElementAtOrDefault(index);
                        if (digital != null)
                        {
                            AddAtAvailableLocation(new DigitalInputNodeViewModel(digital, preferred) { CanvasId = target.CanvasId });
                        }
                        break;
                    case OutputChannel.MathOperandType.AnalogueInput:
                        AnalogueInput? analogue = _settings!.AnalogueInputsStaticData.ElementAtOrDefault(index);
                        if (analogue != null)
                        {
                            AddAtAvailableLocation(new AnalogueInputNodeViewModel(analogue, preferred) { CanvasId = target.CanvasId });
                        }
                        break;
                    case OutputChannel.MathOperandType.Channel:
                        OutputChannel? channel = _settings!.ChannelsStaticData.ElementAtOrDefault(index);
                        if (channel != null)
                        {
                            AddOutputNodeWithOptionalMath(channel, canvasId: target.CanvasId);
                        }
                        break;
                    case OutputChannel.MathOperandType.CanSignal:
                        if (_settings!.CustomCanSignalsStaticData.Any(signal => signal.Index == index))
                        {
                            AddMathSourceNode((OutputChannel.MathOperandType)type, index, preferred, target.CanvasId);
                        }
                        break;
                    case OutputChannel.MathOperandType.SystemValue:
                        // Skips bytes that name no system value.
                        if (Enum.IsDefined(typeof(OutputChannel.MathSystemValue), (OutputChannel.MathSystemValue)index))
                        {
                            AddMathSourceNode((OutputChannel.MathOperandType)type, index, preferred, target.CanvasId);
                        }
                        break;
                }
            }

            if (_settings == null)
            {
                return;
            }

            // Index loop re-reads Nodes.Count on every pass because EnsureSource appends nodes
            // while it runs, and a foreach would throw once the collection changed. Rule nodes
            // appended by AddOutputNodeWithOptionalMath are reached later in the same loop, so
            // their own operands get source nodes too.
            for (int i = 0; i < Nodes.Count; i++)
            {
                if (Nodes[i] is not MathRuleNodeViewModel target)
                {
                    continue;
                }

                EnsureSource(target, target.Rule.OperandAType, target.Rule.OperandAIndex);
                // Unary rules ignore operand B, so no source is created for it.
                if (!target.IsUnaryOperation)
                {
                    EnsureSource(target, target.Rule.OperandBType, target.Rule.OperandBIndex);
                }
            }
        }

        private void AddAtAvailableLocation(IoFlowNodeViewModel node)
        {
            NodeSize size = EstimateNodeSize(node);
            node.Location = FindNearestAvailableSpawnLocation(node.Location, size.Width, size.Height, preferRightColumnWhenBelowCC: true);
            Nodes.Add(node);
        }

        /// <summary>
        /// Inverse of ResolveOperandSource. It turns node numbers back into 0-based operand indices
        /// and picks LogicNodeId or RuleIndex by the same standalone rule.
        /// </summary>
        private static MathConnectedSourceOption? GetSourceOption(MathRuleNodeViewModel target, IoFlowNodeViewModel source) => source switch
        {
            AnalogueInputNodeViewModel analogue => new MathConnectedSourceOption((byte)OutputChannel.MathOperandType.AnalogueInput, (byte)(analogue.InputNumber - 1), analogue.Title),
            DigitalInputNodeViewModel digital => new MathConnectedSourceOption((byte)OutputChannel.MathOperandType.DigitalInput, (byte)(digital.InputNumber - 1), digital.Title),
            OutputNodeViewModel output => new MathConnectedSourceOption((byte)OutputChannel.MathOperandType.Channel, (byte)(output.ChannelNumber - 1), output.Title),
            MathRuleNodeViewModel rule => new MathConnectedSourceOption((byte)OutputChannel.MathOperandType.Rule, (byte)(target.IsStandalone ? rule.LogicNodeId : rule.RuleIndex), rule.Title),
            MathSourceNodeViewModel math => new MathConnectedSourceOption((byte)math.OperandType, math.SourceIndex, math.Title),
            _ => null
        };

        /// <summary>
        /// An operand with no resolvable source gets no connection.
        /// </summary>
        private void AddMathOperandConnection(List<IoFlowConnectionViewModel> desiredConnections, MathRuleNodeViewModel target, bool operandA)
        {
            byte type = operandA ? target.Rule.OperandAType : target.Rule.OperandBType;
            byte index = operandA ? target.Rule.OperandAIndex : target.Rule.OperandBIndex;

            IoFlowNodeViewModel? source = ResolveOperandSource(target, type, index);

            if (source == null)
            {
                return;
            }

            IoFlowConnectorEndpoint target_connector = operandA ? target.OperandAConnector : target.OperandBConnector;

            desiredConnections.Add(new IoFlowConnectionViewModel(source.OutputConnector, target_connector, "Operand " + (operandA ? "A" : "B")));
        }

        private void RefreshMathSourceSelectors()
        {
            foreach (MathRuleNodeViewModel target in MathRuleNodes)
            {
                var sources = Connections.Where(connection => ReferenceEquals(connection.Target.Node, target))
                    .Select(connection => GetSourceOption(target, connection.Source.Node))
                    .OfType<MathConnectedSourceOption>()
                    .Distinct()
                    .ToArray();
                target.RefreshConnectedSources(sources);
            }
        }

        private void SelectMathOperandSource(MathRuleNodeViewModel target, bool operandA, MathConnectedSourceOption source)
        {
            // The rule may have been removed from the graph while its selector was open.
            if (_settings == null || !Nodes.Contains(target))
            {
                ShowAddNodeWarning("This logic rule is no longer part of the active graph.");
                return;
            }

            // Only sources already wired to this rule may be chosen; the selector does not create
            // new links.
            if (!target.ConnectedSourceOptions.Contains(source))
            {
                ShowAddNodeWarning("Select a source already connected to this logic node.");
                return;
            }
            if (ApplyMathOperand(target, operandA, source))
            {
                RebuildConnections(_settings!);
                NotifyGraphChanged(!target.IsStandalone || _outputRootLogicNodeByChannel.Count > 0);
            }
        }

        private bool ApplyMathOperand(MathRuleNodeViewModel target, bool operandA, MathConnectedSourceOption source)
        {
            // Captured so an invalid change can be rolled back.
            MathRuleValues previous = CaptureMathRuleValues(target.Rule);
            bool wasApplyingMathRules = _isApplyingMathRulesFromGraph;
            _isApplyingMathRulesFromGraph = true;
            string validationError = string.Empty;
            try
            {
                if (operandA)
                {
                    target.Rule.OperandAIndex = source.Index;
                    target.Rule.OperandAType = source.Type;
                }
                else
                {
                    target.Rule.OperandBIndex = source.Index;
                    target.Rule.OperandBType = source.Type;
                }

                if (source.Type == (byte)OutputChannel.MathOperandType.Constant)
                {
                    if (operandA)
                    {
                        target.Rule.OperandAConstant = 0;
                    }
                    else
                    {
                        target.Rule.OperandBConstant = 0;
                    }
                }

                // Standalone rules must still form an ordered tree and keep mapped outputs in
                // sync; owned rules only need to stay acyclic within their channel.
                bool valid = target.IsStandalone
                    ? TryBuildOrderedLogicTree(target, out _, out validationError) &&
                      TrySynchronizeMappedMathOutputs(out validationError)
                    : !HasOwnedMathRuleCycle(target.OwnerChannel!);
                if (!valid)
                {
                    // The rule is put back exactly as captured. The cycle check gives no message
                    // of its own, so the generic cycle text fills in.
                    RestoreMathRuleValues(target.Rule, previous);
                    validationError = string.IsNullOrEmpty(validationError)
                        ? "Logic rule connections cannot contain a cycle."
                        : validationError;
                }

                // Runs on both paths, after any restore, so the node's accepted state matches the
                // rule values actually kept.
                target.AcceptCurrentRuleState();
            }
            finally
            {
                // Restored before the warning and rebuild below, so those run under the caller's
                // flag state.
                _isApplyingMathRulesFromGraph = wasApplyingMathRules;
            }

            if (!string.IsNullOrEmpty(validationError))
            {
                ShowAddNodeWarning(validationError);
                if (_settings != null)
                {
                    // Redraws links from the restored values so the canvas drops the rejected
                    // edge.
                    RebuildConnections(_settings);
                }

                return false;
            }

            ClearAddNodeWarning();
            return true;
        }

        /// <summary>
        /// Only inputs and math source nodes qualify; outputs and rules yield null. Indices are
        /// 0-based.
        /// </summary>
        private static (OutputChannel.MathOperandType Type, int Index)? GetSelectableSource(IoFlowNodeViewModel node) => node switch
        {
            AnalogueInputNodeViewModel analogue => (OutputChannel.MathOperandType.AnalogueInput, analogue.InputNumber - 1),
            DigitalInputNodeViewModel digital => (OutputChannel.MathOperandType.DigitalInput, digital.InputNumber - 1),
            MathSourceNodeViewModel math => (math.OperandType, math.SourceIndex),
            _ => null
        };
    }
}
