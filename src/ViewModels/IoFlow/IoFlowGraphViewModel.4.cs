using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cortex.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Cortex.Models.OutputChannel;

namespace Cortex.ViewModels.IoFlow
{
    public sealed partial class IoFlowGraphViewModel : ObservableObject
    {
        /// <summary>
        /// Applies a drawn connection to settings. Every rejected or vetoed path returns before the
        /// rebuild and graph notification.
        /// </summary>
        private async Task ConnectNodesCoreAsync(
            IoFlowNodeViewModel source,
            IoFlowNodeViewModel target,
            bool? operandA)
        {
            // Needs loaded settings, and a node cannot connect to itself.
            if (_settings == null || source == target)
                return;

            if (!CanConnect(source, target, operandA))
            {
                if (target is OutputNodeViewModel { Channel.ChanType: ChannelType.MATH })
                    ShowAddNodeWarning("Logic outputs can only connect to a logic rule.");
                else
                    ShowAddNodeWarning("That connection is not supported by the selected rule or channel.");

                return;
            }

            if (target is OutputNodeViewModel outputTarget)
            {
                if (source is MathRuleNodeViewModel sourceSharedRuleNode &&
                    GetSharedRuleOwner(sourceSharedRuleNode, outputTarget.ChannelNumber) is OutputChannel ruleOwner)
                {
                    // MathFollowChannel is zero-based. Following Output 3 means a value of 2, so
                    // an output already sharing this owner's logic needs no change.
                    if (outputTarget.Channel.IsMathFollower &&
                        outputTarget.Channel.MathFollowChannel == (ruleOwner.ChannelNumber - 1))
                    {
                        return;
                    }

                    // && binds tighter than ||, so this reads "has a control pin, or is a
                    // non-follower CAN, CAN_PWM or MATH channel". A follower has no input of its
                    // own and so needs no confirmation.
                    bool hasInput = outputTarget.Channel.InputControlPin != 0 ||
                                    (outputTarget.Channel.ChanType == ChannelType.CAN ||
                                     outputTarget.Channel.ChanType == ChannelType.CAN_PWM ||
                                     outputTarget.Channel.ChanType == ChannelType.MATH) &&
                                    !outputTarget.Channel.IsMathFollower;

                    // With no ConfirmAction handler, the replace is treated as cancelled.
                    if (hasInput &&
                        !(ConfirmAction is not null &&
                          await ConfirmAction(
                              "Replace Output Input",
                              $"Output {outputTarget.ChannelNumber} already has an input connection. Replace it so it shares Output {ruleOwner.ChannelNumber}'s logic?",
                              "REPLACE",
                              "CANCEL")))
                    {
                        return;
                    }

                    MakeMathFollower(outputTarget.Channel, ruleOwner);
                }
                else if (source is MathRuleNodeViewModel sourceRule)
                {
                    if (outputTarget.Channel.InputControlPin != 0 &&
                        !(ConfirmAction is not null &&
                          await ConfirmAction(
                              "Replace Output Input",
                              $"Output {outputTarget.ChannelNumber} already has an input connection. Remove it and connect logic instead?",
                              "REPLACE",
                              "CANCEL")))
                    {
                        return;
                    }

                    if (!ApplyLogicTreeToOutput(sourceRule, outputTarget))
                        return;

                    // Cleared only after ApplyLogicTreeToOutput succeeds, so a rejected chain
                    // leaves the channel's previous source in place.
                    outputTarget.Channel.MathFollowChannel = 255;
                    outputTarget.Channel.InputControlPin = 0;
                    // Only standalone roots are mapped by LogicNodeId, so
                    // TrySynchronizeMappedMathOutputs can re-apply their chain later. A
                    // channel-owned rule needs no mapping.
                    if (sourceRule.IsStandalone)
                    {
                        _outputRootLogicNodeByChannel[outputTarget.ChannelNumber] = sourceRule.LogicNodeId;
                    }
                    else
                    {
                        _outputRootLogicNodeByChannel.Remove(outputTarget.ChannelNumber);
                    }
                }
                else if (source is CanInputNodeViewModel)
                {
                    // Runs while the channel still holds its current configuration, before its
                    // follow and pin fields are cleared.
                    PromoteFollowersOf(outputTarget.Channel);
                    _outputRootLogicNodeByChannel.Remove(outputTarget.ChannelNumber);

                    outputTarget.Channel.MathFollowChannel = 255;
                    outputTarget.Channel.InputControlPin = 0;
                    // An existing CAN_PWM type is kept. Any other type becomes CAN.
                    if (outputTarget.Channel.ChanType != ChannelType.CAN && outputTarget.Channel.ChanType != ChannelType.CAN_PWM)
                        outputTarget.Channel.ChanType = ChannelType.CAN;
                }
                else if (TryGetInputPin(source, out byte pin))
                {
                    PromoteFollowersOf(outputTarget.Channel);
                    _outputRootLogicNodeByChannel.Remove(outputTarget.ChannelNumber);
                    outputTarget.Channel.MathFollowChannel = 255;

                    // On rejection the method returns before the connection rebuild and graph
                    // notification.
                    if (!outputTarget.ConfigureInputPin(pin))
                    {
                        ShowAddNodeWarning("The selected input is not compatible with this output channel.");
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            else if (target is MathRuleNodeViewModel targetRule)
            {
                MathConnectedSourceOption? sourceOption = GetSourceOption(targetRule, source);
                // With no explicit slot, operand A is filled while it is still a constant (type
                // 0); otherwise operand B is.
                if (sourceOption == null || !ApplyMathOperand(targetRule, operandA ?? targetRule.Rule.OperandAType == 0, sourceOption))
                    return;
            }
            else if (target is CanTxNodeViewModel canTxTarget && source is OutputNodeViewModel canTxSourceOutput)
            {
                // Output channel numbers are 1-based and TxTrigger is zero-based, so Output 1
                // triggers on 0.
                byte outputTrigger = (byte)(canTxSourceOutput.ChannelNumber - 1);

                // The external action may veto the change. Returning here skips the rebuild.
                if (SetCustomCanTxStateAction is not null)
                {
                    if (!await SetCustomCanTxStateAction(canTxTarget.MessageIndex, outputTrigger, true))
                        return;
                }
                else
                {
                    canTxTarget.Message.TxTrigger = outputTrigger;
                    canTxTarget.Message.IsEnabled = true;
                }
            }
            else
            {
                return;
            }

            RebuildConnections(_settings);
            NotifyGraphChanged(updatePinAssignments: true);
        }

        /// <summary>
        /// Undoes one drawn connection in settings. Connections no branch recognises still clear
        /// the selection and trigger a rebuild.
        /// </summary>
        private async Task RemoveConnectionCoreAsync(IoFlowConnectionViewModel connection)
        {
            if (_settings == null)
                return;

            var source = connection.Source.Node;
            var target = connection.Target.Node;

            if (target is OutputNodeViewModel outputTarget)
            {
                if (outputTarget.Channel.IsMathFollower)
                {
                    if (source is MathRuleNodeViewModel)
                        ResetOutputChannelSource(outputTarget.Channel);
                }
                else if (TryGetInputPin(source, out byte pin) && outputTarget.Channel.InputControlPin == pin)
                {
                    _outputRootLogicNodeByChannel.Remove(outputTarget.ChannelNumber);
                    DisconnectOutputChannel(outputTarget.Channel, clearSource: true);
                }
                else if (source is CanInputNodeViewModel &&
                         (outputTarget.Channel.ChanType == ChannelType.CAN || outputTarget.Channel.ChanType == ChannelType.CAN_PWM))
                {
                    _outputRootLogicNodeByChannel.Remove(outputTarget.ChannelNumber);
                    DisconnectOutputChannel(outputTarget.Channel, clearSource: true);
                }
                else if (source is MathRuleNodeViewModel sourceRule &&
                         ((sourceRule.OwnerChannelNumber == outputTarget.ChannelNumber && sourceRule.RuleIndex == outputTarget.Channel.MathRootRule) ||
                          (_outputRootLogicNodeByChannel.TryGetValue(outputTarget.ChannelNumber, out int connectedRootId) &&
                           connectedRootId == sourceRule.LogicNodeId)))
                {
                    DisconnectOutputChannel(outputTarget.Channel, clearSource: true);
                    _outputRootLogicNodeByChannel.Remove(outputTarget.ChannelNumber);
                    // Reloads the channel's logic state from settings without touching rule nodes.
                    SynchronizeMathChannelFromSettings(outputTarget.Channel, updateRuleNodes: false);
                }
            }
            else if (target is MathRuleNodeViewModel targetRule)
            {
                // Removing an operand link turns that slot back into constant 0. A missing slot
                // flag means operand A.
                if (!ApplyMathOperand(
                        targetRule,
                        connection.Target.OperandA ?? true,
                        new MathConnectedSourceOption(0, 0, "Constant")))
                {
                    return;
                }
            }
            else if (target is CanTxNodeViewModel canTxTarget &&
                     source is OutputNodeViewModel canTxSource &&
                     canTxTarget.Message.TxTrigger == canTxSource.ChannelNumber - 1)
            {
                if (SetCustomCanTxStateAction is not null)
                {
                    if (!await SetCustomCanTxStateAction(
                            canTxTarget.MessageIndex,
                            canTxTarget.Message.TxTrigger,
                            false))
                    {
                        return;
                    }
                }
                else
                {
                    canTxTarget.Message.IsEnabled = false;
                }
            }

            // Cleared before the rebuild so the selection does not keep pointing at the removed
            // connection.
            if (SelectedConnection == connection)
                SetSelectedConnection(null);
            RebuildConnections(_settings);
            NotifyGraphChanged(updatePinAssignments: true);
        }

        private void RemoveSourceFromRuleOperand(MathRuleNodeViewModel targetRule, IoFlowNodeViewModel source)
        {
            ClearSourceFromMathRule(targetRule.Rule, targetRule.IsStandalone, source);
        }

        /// <summary>
        /// Both operands are checked independently, so a source used in both slots clears both.
        /// Returns true only if any rule value changed.
        /// </summary>
        private bool ClearSourceFromMathRule(OutputChannel.MathRule rule, bool standalone, IoFlowNodeViewModel source)
        {
            MathRuleValues before = CaptureMathRuleValues(rule);

            if (MatchesOperand(rule.OperandAType, rule.OperandAIndex))
            {
                rule.OperandAType = 0;
                rule.OperandAIndex = 0;
                rule.OperandAConstant = 0f;
            }

            if (MatchesOperand(rule.OperandBType, rule.OperandBIndex))
            {
                rule.OperandBType = 0;
                rule.OperandBIndex = 0;
                rule.OperandBConstant = 0f;
            }

            return before != CaptureMathRuleValues(rule);

            // Type codes: 1 output, 2 analogue, 4 rule, 5 digital. Indexes are zero-based, so
            // Input 3 matches index 2. Rules are indexed by LogicNodeId when either side is
            // standalone, otherwise by RuleIndex. CAN sources never match an operand.
            bool MatchesOperand(byte operandType, byte operandIndex)
            {
                return source switch
                {
                    DigitalInputNodeViewModel digital => operandType == 5 && operandIndex == (byte)(digital.InputNumber - 1),
                    AnalogueInputNodeViewModel analogue =>
                        operandType == 2 && operandIndex == (byte)(analogue.InputNumber - 1),
                    OutputNodeViewModel output => operandType == 1 && operandIndex == (byte)(output.ChannelNumber - 1),
                    MathRuleNodeViewModel ruleNode => operandType == 4 &&
                        operandIndex == (byte)(standalone || ruleNode.IsStandalone ? ruleNode.LogicNodeId : ruleNode.RuleIndex),
                    CanInputNodeViewModel => false,
                    MathSourceNodeViewModel mathSource => operandType == (byte)mathSource.OperandType && operandIndex == mathSource.SourceIndex,
                    _ => false
                };
            }
        }

        /// <summary>
        /// Input numbers are 1-based positions in the pin catalogs. An out-of-range number returns
        /// false with pin 0.
        /// </summary>
        private static bool TryGetInputPin(IoFlowNodeViewModel node, out byte pin)
        {
            pin = 0;
            if (node is DigitalInputNodeViewModel digital &&
                digital.InputNumber >= 1 &&
                digital.InputNumber <= InputPinCatalog.DIChannelInputPins.Length)
            {
                pin = InputPinCatalog.DIChannelInputPins[digital.InputNumber - 1];
                return true;
            }

            if (node is AnalogueInputNodeViewModel analogue &&
                analogue.InputNumber >= 1 &&
                analogue.InputNumber <= InputPinCatalog.ANAChannelInputPins.Length)
            {
                pin = InputPinCatalog.ANAChannelInputPins[analogue.InputNumber - 1];
                return true;
            }

            if (node is IgnitionOnNodeViewModel)
            {
                // Ignition always reports pin 66, regardless of node data.
                pin = 66;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The flag is saved and restored rather than reset, so nested calls keep the caller's
        /// state.
        /// </summary>
        private bool ApplyLogicTreeToOutput(MathRuleNodeViewModel rootNode, OutputNodeViewModel outputTarget)
        {
            bool wasApplying = _isApplyingMathRulesFromGraph;
            _isApplyingMathRulesFromGraph = true;
            try
            {
                // A rule owned by a channel is pointed at, not copied. The rule count grows to
                // cover it, so RuleIndex 3 with count 2 gives count 4.
                if (rootNode.OwnerChannel != null)
                {
                    outputTarget.Channel.ChanType = ChannelType.MATH;
                    outputTarget.Channel.MathRootRule = (byte)Math.Max(0, rootNode.RuleIndex);
                    if (outputTarget.Channel.MathRuleCount <= rootNode.RuleIndex)
                        outputTarget.Channel.MathRuleCount = (byte)(rootNode.RuleIndex + 1);
                    return true;
                }

                // Standalone chains are validated first. Nothing is written to the channel if
                // validation fails.
                if (!TryBuildOrderedLogicTree(rootNode, out List<MathRuleNodeViewModel> ordered, out string validationError))
                {
                    ShowAddNodeWarning(validationError);
                    return false;
                }

                ApplyOrderedLogicTreeToOutput(rootNode, outputTarget, ordered);
                return true;
            }
            finally
            {
                _isApplyingMathRulesFromGraph = wasApplying;
            }
        }

        /// <summary>
        /// Two passes: every mapping is validated before any output is written. A single broken
        /// chain therefore leaves all outputs unchanged. Rule state is accepted only after all
        /// writes succeed.
        /// </summary>
        private bool TrySynchronizeMappedMathOutputs(out string validationError)
        {
            var validatedOutputs = new List<(MathRuleNodeViewModel Root, OutputNodeViewModel Output, List<MathRuleNodeViewModel> Ordered)>();
            foreach (var mapping in _outputRootLogicNodeByChannel)
            {
                int channelNumber = mapping.Key;
                int logicNodeId = mapping.Value;
                MathRuleNodeViewModel? rootNode = MathRuleNodes.FirstOrDefault(
                    node => node.IsStandalone && node.LogicNodeId == logicNodeId);
                OutputNodeViewModel? outputTarget = OutputNodes.FirstOrDefault(node => node.ChannelNumber == channelNumber);

                if (rootNode == null || outputTarget == null)
                {
                    validationError = $"Unable to synchronise the logic rules for output channel {channelNumber}: the connected logic or output node is missing.";
                    return false;
                }

                if (!TryBuildOrderedLogicTree(rootNode, out List<MathRuleNodeViewModel> ordered, out validationError))
                {
                    validationError = $"Unable to synchronise the logic rules for output channel {channelNumber}: {validationError}";
                    return false;
                }

                validatedOutputs.Add((rootNode, outputTarget, ordered));
            }

            foreach ((MathRuleNodeViewModel rootNode, OutputNodeViewModel outputTarget, List<MathRuleNodeViewModel> ordered) in validatedOutputs)
                ApplyOrderedLogicTreeToOutput(rootNode, outputTarget, ordered);

            foreach (MathRuleNodeViewModel node in MathRuleNodes.Where(node => node.IsStandalone))
                node.AcceptCurrentRuleState();

            validationError = string.Empty;
            return true;
        }

        /// <summary>
        /// Shows the validation warning and returns false when any mapped chain cannot be applied.
        /// </summary>
        public bool ReconcileMathConfiguration()
        {
            bool wasApplying = _isApplyingMathRulesFromGraph;
            _isApplyingMathRulesFromGraph = true;
            try
            {
                if (TrySynchronizeMappedMathOutputs(out string validationError))
                    return true;

                ShowAddNodeWarning(validationError);
                return false;
            }
            finally
            {
                _isApplyingMathRulesFromGraph = wasApplying;
            }
        }

        /// <summary>
        /// Followers compare only the followed channel. Otherwise only the first MathRuleCount
        /// rules are compared, and a rule list shorter than the count counts as a mismatch.
        /// </summary>
        private static bool MathConfigurationMatches(OutputChannel configured, OutputChannel live)
        {
            if (live.ChanType != ChannelType.MATH ||
                configured.IsMathFollower != live.IsMathFollower ||
                configured.MathOutputMode != live.MathOutputMode)
            {
                return false;
            }

            if (configured.IsMathFollower)
                return configured.MathFollowChannel == live.MathFollowChannel;

            if (configured.MathRuleCount != live.MathRuleCount ||
                configured.MathRootRule != live.MathRootRule)
            {
                return false;
            }

            for (int i = 0; i < configured.MathRuleCount; i++)
            {
                if (i >= configured.MathRules.Count ||
                    i >= live.MathRules.Count ||
                    CaptureMathRuleValues(configured.MathRules[i]) != CaptureMathRuleValues(live.MathRules[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Depth-first post-order walk over standalone rules. Every dependency lands before the
        /// rule that uses it and the root comes last. For example, a root R using A and B gives [A,
        /// B, R]. A node met again while still in "visiting" is a cycle. Chains over 8 rules are
        /// rejected.
        /// </summary>
        private bool TryBuildOrderedLogicTree(
            MathRuleNodeViewModel rootNode,
            out List<MathRuleNodeViewModel> ordered,
            out string validationError)
        {
            // Standalone LogicNodeIds must be unique, because ToDictionary throws on a duplicate
            // key.
            var allLogicNodes = MathRuleNodes
                .Where(node => node.IsStandalone)
                .ToDictionary(node => node.LogicNodeId);
            var visited = new HashSet<int>();
            var visiting = new HashSet<int>();
            var ruleOrder = new List<MathRuleNodeViewModel>();
            string visitError = string.Empty;

            bool Visit(MathRuleNodeViewModel node)
            {
                if (visited.Contains(node.LogicNodeId))
                    return true;
                if (!visiting.Add(node.LogicNodeId))
                {
                    visitError = $"The logic chain contains a cycle at {node.Title}.";
                    return false;
                }

                foreach (byte dependencyId in GetRuleDependencies(node))
                {
                    if (!allLogicNodes.TryGetValue(dependencyId, out MathRuleNodeViewModel? dependency))
                    {
                        visitError = $"{node.Title} references a logic rule that is not present in the I/O Flow graph.";
                        return false;
                    }

                    if (!Visit(dependency))
                        return false;
                }

                visiting.Remove(node.LogicNodeId);
                visited.Add(node.LogicNodeId);
                ruleOrder.Add(node);
                return true;
            }

            bool result = Visit(rootNode);
            ordered = ruleOrder;
            validationError = visitError;
            if (!result || ordered.Count == 0 || ordered.Count > 8)
            {
                // With no visit error, the failure is the size limit.
                if (string.IsNullOrEmpty(validationError))
                    validationError = "The logic chain must contain between 1 and 8 rules.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the ordered rules into slots 0..n-1 and makes the channel a MATH output.
        /// </summary>
        private void ApplyOrderedLogicTreeToOutput(
            MathRuleNodeViewModel rootNode,
            OutputNodeViewModel outputTarget,
            IReadOnlyList<MathRuleNodeViewModel> ordered)
        {
            bool wasApplying = _isApplyingMathRulesFromGraph;
            _isApplyingMathRulesFromGraph = true;
            try
            {
                // Must run before MathRules is indexed below.
                outputTarget.Channel.EnsureMathRuleSlots();
                outputTarget.Channel.ChanType = ChannelType.MATH;
                outputTarget.Channel.MathRuleCount = (byte)ordered.Count;

                var ruleIndexByNodeId = new Dictionary<int, int>(ordered.Count);
                for (int i = 0; i < ordered.Count; i++)
                    ruleIndexByNodeId[ordered[i].LogicNodeId] = i;
                // With post-order the root is last, so a 3-rule chain gives MathRootRule 2.
                outputTarget.Channel.MathRootRule = (byte)ruleIndexByNodeId[rootNode.LogicNodeId];

                for (int i = 0; i < ordered.Count; i++)
                {
                    MathRuleNodeViewModel nodeRule = ordered[i];
                    OutputChannel.MathRule targetRule = outputTarget.Channel.MathRules[i];
                    targetRule.Operation = nodeRule.Rule.Operation;
                    targetRule.HysteresisEnabled = nodeRule.Rule.HysteresisEnabled;
                    targetRule.OnThreshold = nodeRule.Rule.OnThreshold;
                    targetRule.OffThreshold = nodeRule.Rule.OffThreshold;
                    targetRule.OperandAType = nodeRule.Rule.OperandAType;
                    targetRule.OperandAIndex = nodeRule.Rule.OperandAIndex;
                    targetRule.OperandAConstant = nodeRule.Rule.OperandAConstant;
                    targetRule.OperandBType = nodeRule.Rule.OperandBType;
                    targetRule.OperandBIndex = nodeRule.Rule.OperandBIndex;
                    targetRule.OperandBConstant = nodeRule.Rule.OperandBConstant;

                    // Operand references of type 4 hold LogicNodeIds on the graph node but slot
                    // indexes on the channel. For example, a reference to node 17 placed at slot 1
                    // becomes 1. A reference not in the chain is left as copied.
                    if (targetRule.OperandAType == 4 &&
                        ruleIndexByNodeId.TryGetValue(nodeRule.Rule.OperandAIndex, out int operandA))
                    {
                        targetRule.OperandAIndex = (byte)operandA;
                    }

                    if (targetRule.OperandBType == 4 &&
                        ruleIndexByNodeId.TryGetValue(nodeRule.Rule.OperandBIndex, out int operandB))
                    {
                        targetRule.OperandBIndex = (byte)operandB;
                    }
                }

                // Slots left from a longer previous chain are reset to default values.
                for (int i = ordered.Count; i < outputTarget.Channel.MathRules.Count; i++)
                    RestoreMathRuleValues(outputTarget.Channel.MathRules[i], default);
            }
            finally
            {
                _isApplyingMathRulesFromGraph = wasApplying;
            }
        }

        private static MathRuleValues CaptureMathRuleValues(OutputChannel.MathRule rule)
        {
            return new MathRuleValues(
                rule.Operation,
                rule.HysteresisEnabled,
                rule.OnThreshold,
                rule.OffThreshold,
                rule.OperandAType,
                rule.OperandAIndex,
                rule.OperandAConstant,
                rule.OperandBType,
                rule.OperandBIndex,
                rule.OperandBConstant);
        }

        private static void RestoreMathRuleValues(OutputChannel.MathRule rule, MathRuleValues values)
        {
            rule.Operation = values.Operation;
            rule.HysteresisEnabled = values.HysteresisEnabled;
            rule.OnThreshold = values.OnThreshold;
            rule.OffThreshold = values.OffThreshold;
            rule.OperandAType = values.OperandAType;
            rule.OperandAIndex = values.OperandAIndex;
            rule.OperandAConstant = values.OperandAConstant;
            rule.OperandBType = values.OperandBType;
            rule.OperandBIndex = values.OperandBIndex;
            rule.OperandBConstant = values.OperandBConstant;
        }

        /// <summary>
        /// The same id is yielded twice when both operands reference it. Visit skips the repeat
        /// through "visited".
        /// </summary>
        private static IEnumerable<byte> GetRuleDependencies(MathRuleNodeViewModel node)
        {
            if (node.Rule.OperandAType == 4)
                yield return node.Rule.OperandAIndex;
            if (node.Rule.OperandBType == 4)
                yield return node.Rule.OperandBIndex;
        }

        private static bool UsesRuleIndex(OutputChannel.MathRule rule, int ruleIndex)
        {
            return (rule.OperandAType == 4 && rule.OperandAIndex == ruleIndex) ||
                   (rule.OperandBType == 4 && rule.OperandBIndex == ruleIndex);
        }

        /// <summary>
        /// Rebuilds the node set from settings. The snapshot is taken first so node positions can
        /// be restored after Nodes is cleared.
        /// </summary>
        [RelayCommand]
        private void RestoreAllNodes()
        {
            if (_settings == null)
                return;

            IoFlowGraphSnapshot snapshot = CreateSnapshot();
            // Mappings refer to LogicNodeIds of nodes about to be discarded.
            _outputRootLogicNodeByChannel.Clear();
            Nodes.Clear();

            var usedDigitalInputs = GetUsedDigitalInputNumbers();
            var usedAnalogueInputs = GetUsedAnalogueInputNumbers();
            // Analogue nodes present in the snapshot are kept even when unused. Digital inputs are
            // kept only when used.
            usedAnalogueInputs.UnionWith(snapshot.Nodes.Where(n => n.Kind == "Analogue").Select(n => n.Id));

            foreach (var digital in _settings.DigitalInputsStaticData.Where(item => usedDigitalInputs.Contains(item.InputNumber)))
            {
                // Every re-added digital input is set to active-high in settings.
                digital.IsActiveHigh = true;
                Nodes.Add(new DigitalInputNodeViewModel(digital, new Point(50, 50)));
            }

            foreach (var analogue in _settings.AnalogueInputsStaticData.Where(item => usedAnalogueInputs.Contains(item.InputNumber)))
            {
                Nodes.Add(new AnalogueInputNodeViewModel(analogue, new Point(430, 50)));
            }

            foreach (OutputChannel channel in _settings.ChannelsStaticData)
                AddOutputNodeWithOptionalMath(channel);

            // Added only if no CAN node already exists after the outputs are added.
            if (ShouldIncludeCanNodeFromSettings() && CanNodes.Count == 0)
                Nodes.Add(new CanInputNodeViewModel(new Point(430, 50)));

            if (ShouldIncludeIgnitionNodeFromSettings() && IgnitionNodes.Count == 0)
                Nodes.Add(new IgnitionOnNodeViewModel(new Point(50, 50)));

            // Connections are rebuilt before arranging, since the layout reads Connections.
            RebuildConnections(_settings);
            ApplyNodeLocations(snapshot);
            foreach (IoFlowCanvasViewModel canvas in Canvases)
            {
                // Connections are assigned to a canvas by their source node's canvas.
                AutoArrangeNodesOnCanvas(
                    Nodes.Where(node => node.CanvasId == canvas.Id).ToList(),
                    Connections.Where(connection => connection.Source.Node.CanvasId == canvas.Id).ToList());
            }
            NotifyGraphChanged(updatePinAssignments: false);
        }

        /// <summary>
        /// Positions are captured before any change so the arrangement can be undone. Connections
        /// are rebuilt first so the layout uses current links.
        /// </summary>
        [RelayCommand]
        private void AutoArrangeNodes()
        {
            Dictionary<IoFlowNodeViewModel, Avalonia.Point> beforePositions = CaptureNodeLocations();
            if (_settings != null)
                RebuildConnections(_settings);

            AutoArrangeNodesCore();
            RecordPositionUndo(beforePositions);
            NotifyGraphChanged(updatePinAssignments: false);
        }

        /// <summary>
        /// Only visible nodes and connections are arranged.
        /// </summary>
        private void AutoArrangeNodesCore()
        {
            AutoArrangeNodesOnCanvas(VisibleNodes.ToList(), VisibleConnections.ToList());
        }
    }
}
