using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cortex.Models;
using Nodify.Avalonia.Connections;

namespace Cortex.ViewModels.IoFlow
{
    public sealed partial class IoFlowGraphViewModel : ObservableObject
    {
        #region Graph style buttons
        public void ApplyNodePositions(IoFlowGraphLayoutSnapshot snapshot)
        {
            // Validation runs before any node is added, so an invalid snapshot leaves the graph
            // untouched.
            if (!IsNodePositionsValid(snapshot))
            {
                throw new ArgumentException("Invalid I/O Flow canvas layout or node positions.", nameof(snapshot));
            }

            if (_settings is not null)
            {
                // Older snapshots without an analogue node list fall back to the positions stored
                // with kind "Analogue".
                foreach (int inputNumber in snapshot.AnalogueInputNodes ?? [.. snapshot.NodePositions.Where(node => node.Kind == "Analogue").Select(node => node.Id)])
                {
                    AnalogueInput? input = _settings.AnalogueInputsStaticData.FirstOrDefault(input => input.InputNumber == inputNumber);
                    // Unknown inputs and inputs already on the graph are skipped. The fixed point
                    // is temporary, and ApplyNodeLocations below moves each node to its saved
                    // position, so nodes must exist before it runs.
                    if (input is not null && AnalogueNodes.All(node => node.InputNumber != inputNumber))
                    {
                        Nodes.Add(new AnalogueInputNodeViewModel(input, new Point(430, 50)));
                    }
                }
            }

            ApplyNodeLocations(snapshot.ToGraphSnapshot());
        }
        #endregion

        #region Add buttons
        [RelayCommand]
        private void AddNextDigitalNode()
        {
            if (_settings is null)
            {
                return;
            }

            // Picks the first digital input in static order that is not yet on the graph. If every
            // input is already shown, nothing happens.
            DigitalInput? nextInput = _settings.DigitalInputsStaticData.FirstOrDefault(input =>
                Nodes.OfType<DigitalInputNodeViewModel>().All(node => node.InputNumber != input.InputNumber));
            if (nextInput is null)
            {
                return;
            }

            nextInput.IsActiveHigh = true;
            Point location = ConsumeNextNodeSpawnLocation(new Point(50, 50), estimatedWidth: 310, estimatedHeight: 340);
            Nodes.Add(new DigitalInputNodeViewModel(nextInput, location));
            RebuildConnections(_settings);
            NotifyGraphChanged();
        }

        [RelayCommand]
        private void AddNextAnalogueNode()
        {
            if (_settings is null)
            {
                return;
            }

            AnalogueInput? nextInput = _settings.AnalogueInputsStaticData.FirstOrDefault(input =>
                Nodes.OfType<AnalogueInputNodeViewModel>().All(node => node.InputNumber != input.InputNumber));
            if (nextInput is null)
            {
                return;
            }

            Point location = ConsumeNextNodeSpawnLocation(new Point(430, 50), estimatedWidth: 310, estimatedHeight: 440);
            Nodes.Add(new AnalogueInputNodeViewModel(nextInput, location));
            RebuildConnections(_settings);
            NotifyGraphChanged();
        }

        [RelayCommand]
        private void AddNextOutputNode()
        {
            if (_settings is null)
            {
                return;
            }

            OutputChannel? nextChannel = _settings.ChannelsStaticData.FirstOrDefault(channel =>
                Nodes.OfType<OutputNodeViewModel>().All(node => node.ChannelNumber != channel.ChannelNumber));
            if (nextChannel is null)
            {
                ShowAddNodeWarning(OutputNodeAddStatus);
                return;
            }

            AddOutputNodeWithOptionalMath(nextChannel);
            RebuildConnections(_settings);
            ClearAddNodeWarning();

            NotifyGraphChanged();
        }

        [RelayCommand]
        private void AddCanInputNode()
        {
            // Only one CAN input node is allowed, and a second request is ignored without a
            // warning.
            if (_settings is null || CanNodes.Count > 0)
            {
                return;
            }

            Nodes.Add(new CanInputNodeViewModel(ConsumeNextNodeSpawnLocation(new Point(430, 50), estimatedWidth: 310, estimatedHeight: 220)));
            RebuildConnections(_settings);
            NotifyGraphChanged();
        }

        private IEnumerable<CustomCanMessage> GetCanTxEligibleMessages()
        {
            // With no settings loaded this yields an empty sequence. Results are ordered by Index
            // so the first free message is chosen predictably.
            return _settings?.CustomCanMessagesStaticData
                    .Where(IsConfiguredCanTxMessage)
                    .OrderBy(message => message.Index)
                ?? Enumerable.Empty<CustomCanMessage>();
        }

        private static bool IsConfiguredCanTxMessage(CustomCanMessage message)
        {
            // A message counts as configured only when it is marked TX and has a nonzero ID.
            return message.IsTx && message.Id != 0;
        }

        private CanTxNodeViewModel CreateCanTxNode(CustomCanMessage message, Point location)
        {
            // Each node gets a snapshot of the eligible messages. RefreshCanTxNodeMessageOptions
            // must be called when that set changes.
            IReadOnlyList<CustomCanMessage> messages = [.. GetCanTxEligibleMessages()];
            return new CanTxNodeViewModel(
                message,
                location,
                messages,
                OnCanTxNodeMessageSelectionChanged)
            {
                SettingsEdited = ApplyCanTxNodeSettings
            };
        }

        private void RefreshCanTxNodeMessageOptions()
        {
            IReadOnlyList<CustomCanMessage> messages = [.. GetCanTxEligibleMessages()];
            foreach (CanTxNodeViewModel node in CanTxNodes)
            {
                node.SetAvailableMessages(messages);
            }
        }

        private void OnCanTxNodeMessageSelectionChanged(CanTxNodeViewModel node, int previousMessageIndex, int selectedMessageIndex)
        {
            if (_settings is null)
            {
                return;
            }

            // selectedMessageIndex is used as a position in the static message list. An index out
            // of range gives null and is rejected with the same message as an unconfigured entry.
            CustomCanMessage? selectedMessage = _settings.CustomCanMessagesStaticData.ElementAtOrDefault(selectedMessageIndex);
            if (selectedMessage is null || !IsConfiguredCanTxMessage(selectedMessage))
            {
                node.SetValidationMessage("Select a configured TX message from CAN Messages.");
                node.RevertSelectedMessageToCurrent();
                return;
            }

            // Each TX message may be bound to at most one CAN TX node.
            if (CanTxNodes.Any(existing => !ReferenceEquals(existing, node) && existing.MessageIndex == selectedMessage.Index))
            {
                node.SetValidationMessage("That TX message is already assigned to another CAN TX node.");
                node.RevertSelectedMessageToCurrent();
                return;
            }

            // Undo history is cleared before the rebind, so earlier steps cannot be replayed
            // against the node's former message.
            ClearUndoHistory();
            node.RebindMessage(selectedMessage);
            node.ClearValidationMessage();
            RebuildConnections(_settings);
            NotifyGraphChanged();
        }

        [RelayCommand]
        private void AddCanTxNode()
        {
            if (_settings is null)
            {
                return;
            }

            CustomCanMessage? nextMessage = GetCanTxEligibleMessages()
                .FirstOrDefault(message => CanTxNodes.All(node => node.MessageIndex != message.Index));
            if (nextMessage is null)
            {
                ShowAddNodeWarning(CanTxNodeAddStatus);
                return;
            }

            // The node is built at the default location first, so its real content can be measured
            // before a spawn position is chosen.
            CanTxNodeViewModel node = CreateCanTxNode(nextMessage, default);
            NodeSize nodeSize = EstimateNodeSize(node);
            node.Location = ConsumeNextNodeSpawnLocation(
                new Point(1240, 300),
                nodeSize.Width,
                nodeSize.Height);

            Nodes.Add(node);
            RebuildConnections(_settings);
            ClearAddNodeWarning();
            NotifyGraphChanged();
        }

        private void ApplyCanTxNodeSettings(CanTxNodeViewModel? node)
        {
            if (node is null || SetCustomCanTxModeAction is null)
            {
                return;
            }

            int timeoutMs = node.EditTimeoutMs;
            if (node.EditIsPeriodic)
            {
                // The periodic period must be a multiple of 100 from 100 to 30,000 ms, for example
                // 2,500. Because 30,000 fits in a ushort, the cast below cannot overflow.
                if (timeoutMs is < 100 or > 30000 || timeoutMs % 100 != 0)
                {
                    node.SetValidationMessage("Periodic TX period must be between 100 and 30,000 ms in 100 ms steps.");
                    return;
                }
            }

            // In one-shot mode the message keeps its stored timeout instead of the edited value.
            ushort timeoutMsValue = node.EditIsPeriodic
                ? (ushort)timeoutMs
                : node.Message.TimeoutMs;
            bool isApplied = SetCustomCanTxModeAction(
                node.MessageIndex,
                node.EditIsPeriodic,
                timeoutMsValue);
            if (!isApplied)
            {
                node.SetValidationMessage("Unable to apply CAN TX settings.");
                // On failure the edit fields are reset from the message, so the node never shows
                // settings that were not applied.
                node.RefreshEditFieldsFromMessage();
                return;
            }

            node.ClearValidationMessage();
            NotifyGraphChanged(applyToApp: true);
        }

        [RelayCommand]
        private void AddIgnitionNode()
        {
            if (_settings is null)
            {
                return;
            }

            // Only one ignition node is allowed.
            if (IgnitionNodes.Count != 0)
            {
                ShowAddNodeWarning(IgnitionNodeAddStatus);
                return;
            }

            Nodes.Add(new IgnitionOnNodeViewModel(ConsumeNextNodeSpawnLocation(new Point(50, 50), estimatedWidth: 310, estimatedHeight: 220)));
            RebuildConnections(_settings);
            ClearAddNodeWarning();
            NotifyGraphChanged();
        }

        [RelayCommand]
        private void AddLogicNode()
        {
            // Logic node IDs are handed out in increasing order and are never reused in this
            // method.
            int logicNodeId = _nextLogicNodeId++;
            MathRuleNodeViewModel ruleNode = CreateMathRuleNode(logicNodeId, default);
            NodeSize nodeSize = EstimateNodeSize(ruleNode);
            OutputNodeViewModel? nearestOutput = OutputNodes.FirstOrDefault();
            // The new rule is placed to the left of the first output node with a 120 gap. For
            // example, an output at X 1000 and a 310-wide rule give X 570.
            Point locationBasis = nearestOutput is null
                ? new Point(430, 50)
                : new Point(nearestOutput.Location.X - nodeSize.Width - 120, nearestOutput.Location.Y);
            ruleNode.Location = ConsumeNextNodeSpawnLocation(
                locationBasis,
                nodeSize.Width,
                nodeSize.Height);
            Nodes.Add(ruleNode);
            if (_settings is not null)
            {
                RebuildConnections(_settings);
            }

            NotifyGraphChanged();
        }
        #endregion

        #region Connect nodes
        [RelayCommand]
        private async Task ConnectSelectedNodes()
        {
            // Only the first two selected nodes are used, and the first one becomes the source.
            List<IoFlowNodeViewModel> selectedNodes = SelectedNodes.OfType<IoFlowNodeViewModel>().Take(2).ToList();
            if (selectedNodes.Count < 2)
            {
                return;
            }

            await ConnectNodes(selectedNodes[0], selectedNodes[1]);
        }

        [RelayCommand]
        private async Task ConnectionCompleted(object? parameter)
        {
            IoFlowConnectorEndpoint? source = null;
            IoFlowConnectorEndpoint? target = null;

            if (parameter is not null)
            {
                TryExtractEndpointsFromParameter(parameter, out source, out target);
            }
            // A wire dropped back on its own node is ignored silently.
            if (source is null || target is null || ReferenceEquals(source.Node, target.Node))
            {
                return;
            }
            if (source.IsOutput == target.IsOutput)
            {
                ShowAddNodeWarning("Connect an output connector to an input or operand connector.");
                return;
            }

            // Endpoints are normalised so the output side is always the source, whichever end the
            // drag started from.
            IoFlowConnectorEndpoint outputEndpoint = source.IsOutput ? source : target;
            IoFlowConnectorEndpoint inputEndpoint = source.IsOutput ? target : source;
            await ConnectNodes(outputEndpoint.Node, inputEndpoint.Node, inputEndpoint.OperandA);
        }

        private void ShowConnectionValidationWarning(IoFlowNodeViewModel first, IoFlowNodeViewModel second)
        {
            OutputNodeViewModel? output = new IoFlowNodeViewModel[] { first, second }
                .OfType<OutputNodeViewModel>()
                .FirstOrDefault(output => output.Channel.ChanType == OutputChannel.ChannelType.MATH);
            bool logicOutputWithNonLogicSource = output is not null
                && (ReferenceEquals(output, first)
                    ? second is not MathRuleNodeViewModel
                    : first is not MathRuleNodeViewModel);
            ShowAddNodeWarning(logicOutputWithNonLogicSource
                ? "Logic outputs can only connect to a logic rule."
                : "That connection is not supported by the selected rule or channel.");
        }

        [RelayCommand]
        private void ItemsDragCompleted()
        {
            // The drag start locations are cleared before the undo step is recorded, so the next
            // drag starts from a fresh record.
            Dictionary<IoFlowNodeViewModel, Point>? before = _dragStartLocations;
            _dragStartLocations = null;
            RecordPositionUndo(before);
            UpdateUndoAvailability();
            NotifyGraphChanged();
        }
        #endregion

        #region Delete connections
        private void SelectConnection(object? parameter)
        {
            IoFlowConnectionViewModel? connection = ExtractConnection(parameter);
            // Selecting a connection clears node selection. A null result still clears the
            // selected connection.
            if (connection is not null)
            {
                SelectedNodes.Clear();
            }
            SetSelectedConnection(connection);
        }

        public void ClearSelection()
        {
            SelectedNodes.Clear();
            SetSelectedConnection(null);
        }

        private async Task RemoveSelectedConnection()
        {
            if (SelectedConnection is null)
            {
                return;
            }

            // The selection is copied to a local first because the removal runs later in the
            // lambda, and SelectedConnection may change meanwhile.
            IoFlowConnectionViewModel connection = SelectedConnection;
            await TrackConnectionEditAsync(
                () => RemoveConnectionCoreAsync(connection),
                connection.Target.Node as CanTxNodeViewModel);
        }

        private async Task RemoveConnection(object? parameter)
        {
            IoFlowConnectionViewModel? connection = ExtractConnection(parameter);
            if (connection is null)
            {
                return;
            }

            await TrackConnectionEditAsync(
                () => RemoveConnectionCoreAsync(connection),
                connection.Target.Node as CanTxNodeViewModel);
        }

        /// <summary>
        /// Attempts to extract endpoints value from the supplied state.
        /// </summary>
        /// <param name="parameter">The Avalonia parameter.</param>
        /// <param name="source">The source parameter.</param>
        /// <param name="target">The target parameter.</param>
        private static void TryExtractEndpointsFromParameter(
            object parameter,
            out IoFlowConnectorEndpoint? source,
            out IoFlowConnectorEndpoint? target)
        {
            source = null;
            target = null;

            if (parameter is System.Runtime.CompilerServices.ITuple tuple && tuple.Length >= 2)
            {
                source = ExtractEndpoint(tuple[0]);
                target = ExtractEndpoint(tuple[1]);
            }
            else if (parameter is PendingConnection pendingConnection)
            {
                source = ExtractEndpoint(pendingConnection.Source);
                // When the drag has not been dropped on a connector, the preview target is used
                // instead.
                target = ExtractEndpoint(pendingConnection.Target) ?? ExtractEndpoint(pendingConnection.PreviewTarget);
            }
        }

        private bool CanConnect(
            IoFlowNodeViewModel source,
            IoFlowNodeViewModel target,
            bool? operandA = null)
        {
            if (ReferenceEquals(source, target))
            {
                return false;
            }

            if (target is OutputNodeViewModel output)
            {
                // A rule already shared with this channel only has to pass the cycle check.
                // Channel-type rules apply to the remaining cases.
                if (source is MathRuleNodeViewModel ruleSource && GetSharedRuleOwner(ruleSource, output.ChannelNumber) is not null)
                {
                    return !WouldCreateOutputRootCycle(ruleSource, output.ChannelNumber);
                }

                // MATH outputs accept only a logic rule that is standalone or owned by this
                // channel. Every other source is refused, and ShowConnectionValidationWarning
                // reports that case with its own message.
                if (output.Channel.ChanType == OutputChannel.ChannelType.MATH)
                {
                    if (source is MathRuleNodeViewModel standaloneRule
                        && (standaloneRule.IsStandalone || standaloneRule.OwnerChannelNumber == output.ChannelNumber))
                    {
                        return !WouldCreateOutputRootCycle(standaloneRule, output.ChannelNumber);
                    }

                    return false;
                }

                if (source is MathRuleNodeViewModel ownedRule)
                {
                    return (ownedRule.IsStandalone || ownedRule.OwnerChannelNumber == output.ChannelNumber)
                        && !WouldCreateOutputRootCycle(ownedRule, output.ChannelNumber);
                }

                // Non-MATH outputs also accept the CAN input node or any node that exposes an
                // input pin.
                return source is CanInputNodeViewModel || TryGetInputPin(source, out _);
            }

            // MATH rule (input side)
            if (target is MathRuleNodeViewModel ruleTarget)
            {
                // Direction-specific endpoints already know the semantic operand. Unbound drags fill only
                // empty operand slots.
                if (operandA == false && ruleTarget.IsUnaryOperation)
                {
                    return false;
                }

                // A nonzero operand type counts as filled. An unbound drag is refused once A is
                // filled and B is either filled or not used by a unary rule.
                if (!operandA.HasValue && ruleTarget.Rule.OperandAType != 0
                    && (ruleTarget.IsUnaryOperation || ruleTarget.Rule.OperandBType != 0))
                {
                    return false;
                }

                return source switch
                {
                    DigitalInputNodeViewModel or AnalogueInputNodeViewModel => true,
                    OutputNodeViewModel ownerOutput =>
                        ownerOutput.ChannelNumber != ruleTarget.OwnerChannelNumber
                        && !IsOutputSourceUsedByTargetLogicTree(ownerOutput.ChannelNumber, ruleTarget)
                        && !WouldCreateOutputDependencyCycle(ruleTarget, ownerOutput.ChannelNumber),
                    MathRuleNodeViewModel sourceRule => CanConnectMathRules(sourceRule, ruleTarget),
                    MathSourceNodeViewModel chain => chain.OperandType == OutputChannel.MathOperandType.SystemValue
                        || (_settings?.CustomCanSignalsStaticData.Any(signal =>
                            signal.SystemInfoIndex == chain.SourceIndex && signal.Index == chain.IndexValue) ?? false),
                    _ => false
                };
            }

            // CAN TX nodes accept only output nodes, and nothing else can be a target.
            return target is CanTxNodeViewModel && source is OutputNodeViewModel;
        }

        private bool CanConnectMathRules(
            MathRuleNodeViewModel sourceRule,
            MathRuleNodeViewModel targetRule)
        {
            if (sourceRule.IsStandalone || targetRule.IsStandalone)
            {
                // A source can cross only between standalone rules or, once owned, within the same channel.
                return sourceRule.IsStandalone && targetRule.IsStandalone;
            }

            return sourceRule.OwnerChannelNumber == targetRule.OwnerChannelNumber;
        }

        private static bool HasOwnedMathRuleCycle(OutputChannel channel)
        {
            // The rule count is clamped to the declared count, the rules actually stored and at
            // most 8, so a corrupt MathRuleCount cannot index past MathRules.
            int ruleCount = Math.Clamp(
                (int)channel.MathRuleCount,
                0,
                Math.Min(channel.MathRules.Count, 8));
            // visiting holds the rules on the current depth-first path, and visited holds every
            // rule already explored. Meeting a rule that is still in visiting means a loop.
            var visiting = new HashSet<int>();
            var visited = new HashSet<int>();

            bool Visit(int ruleIndex)
            {
                if (visiting.Contains(ruleIndex))
                {
                    return true;
                }

                if (!visited.Add(ruleIndex))
                {
                    return false;
                }

                visiting.Add(ruleIndex);
                OutputChannel.MathRule rule = channel.MathRules[ruleIndex];
                // Only type 4 operands are followed as rule references. Indexes at or beyond
                // ruleCount are ignored rather than treated as a loop.
                if (rule.OperandAType == 4 && rule.OperandAIndex < ruleCount && Visit(rule.OperandAIndex))
                {
                    return true;
                }

                if (rule.OperandBType == 4 && rule.OperandBIndex < ruleCount && Visit(rule.OperandBIndex))
                {
                    return true;
                }

                visiting.Remove(ruleIndex);
                return false;
            }

            // Every rule is tried as a start point, so loops among rules the root never reaches
            // are still found.
            for (int ruleIndex = 0; ruleIndex < ruleCount; ruleIndex++)
            {
                if (Visit(ruleIndex))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies only to standalone rules. It is true when the source channel's own root logic
        /// tree already contains the target rule, because feeding that channel's output back into
        /// its own tree is refused.
        /// </summary>
        private bool IsOutputSourceUsedByTargetLogicTree(int channelNumber, MathRuleNodeViewModel targetRule)
        {
            return _outputRootLogicNodeByChannel.TryGetValue(channelNumber, out int rootLogicNodeId)
                && targetRule.IsStandalone
                && LogicTreeUsesNode(rootLogicNodeId, targetRule.LogicNodeId);
        }

        /// <summary>
        /// The channels that would consume targetRule are its owner, or, for a standalone rule,
        /// every channel whose root logic tree includes it. The wire is refused if the source
        /// channel already depends on any of them.
        /// </summary>
        private bool WouldCreateOutputDependencyCycle(MathRuleNodeViewModel targetRule, int sourceChannelNumber)
        {
            IEnumerable<int> dependentChannels = targetRule.OwnerChannelNumber is { } ownerChannelNumber
                ? [ownerChannelNumber]
                : _outputRootLogicNodeByChannel
                    .Where(pair => LogicTreeUsesNode(pair.Value, targetRule.LogicNodeId))
                    .Select(pair => pair.Key);
            return dependentChannels.Any(channelNumber =>
                HasOutputDependencyPath(sourceChannelNumber, channelNumber, new HashSet<int>()));
        }

        /// <summary>
        /// Walks the rule tree under rootRule. The answer is true if any output operand already
        /// depends on outputChannelNumber, so wiring the root to that output would close a loop.
        /// </summary>
        private bool WouldCreateOutputRootCycle(MathRuleNodeViewModel rootRule, int outputChannelNumber)
        {
            var visitedRules = new HashSet<MathRuleNodeViewModel>();

            bool Visit(MathRuleNodeViewModel ruleNode)
            {
                if (!visitedRules.Add(ruleNode))
                {
                    return false;
                }

                foreach ((byte operandType, byte operandIndex) in new[]
                {
                    (ruleNode.Rule.OperandAType, ruleNode.Rule.OperandAIndex),
                    (ruleNode.Rule.OperandBType, ruleNode.Rule.OperandBIndex)
                })
                {
                    if (operandType == 1 && HasOutputDependencyPath(operandIndex + 1, outputChannelNumber, new HashSet<int>()))
                    {
                        return true;
                    }
                    if (operandType == 4)
                    {
                        // Standalone rules refer to each other by LogicNodeId, while owned rules
                        // refer to rules of the same owner channel by RuleIndex.
                        MathRuleNodeViewModel? operandRule = ruleNode.IsStandalone
                            ? MathRuleNodes.FirstOrDefault(candidate => candidate.IsStandalone && candidate.LogicNodeId == operandIndex)
                            : MathRuleNodes.FirstOrDefault(candidate =>
                                candidate.OwnerChannelNumber == ruleNode.OwnerChannelNumber
                                && candidate.RuleIndex == operandIndex);
                        if (operandRule is not null && Visit(operandRule))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            return Visit(rootRule);
        }

        private bool HasOutputDependencyPath(
            int sourceChannelNumber,
            int targetChannelNumber,
            HashSet<int> visitedChannels)
        {
            // Reaching the target channel, including the source itself, counts as a path. A wire
            // that would make a channel feed itself is therefore reported as a cycle.
            if (sourceChannelNumber == targetChannelNumber)
            {
                return true;
            }

            // visitedChannels is shared across the whole recursion, so channels that follow each
            // other in a ring end the search instead of recursing forever.
            if (_settings is null || !visitedChannels.Add(sourceChannelNumber))
            {
                return false;
            }

            OutputChannel? channel = _settings.ChannelsStaticData.FirstOrDefault(channel =>
                channel.ChannelNumber == sourceChannelNumber);
            // Only MATH channels take inputs from other channels, so any other channel type ends
            // the path.
            if (channel?.ChanType != OutputChannel.ChannelType.MATH)
            {
                return false;
            }

            if (channel.IsMathFollower)
            {
                // MathFollowChannel is zero-based. For example, a follow value of 1 continues the
                // search at channel number 2.
                return HasOutputDependencyPath(channel.MathFollowChannel + 1, targetChannelNumber, visitedChannels);
            }

            int ruleCount = Math.Clamp(
                (int)channel.MathRuleCount,
                0,
                Math.Min(channel.MathRules.Count, 8));
            // A root rule outside the clamped range means the channel has no usable rule tree.
            if (channel.MathRootRule >= ruleCount)
            {
                return false;
            }

            var visitedRules = new HashSet<int>();

            bool VisitRule(int ruleIndex)
            {
                if (!visitedRules.Add(ruleIndex))
                {
                    return false;
                }

                OutputChannel.MathRule rule = channel.MathRules[ruleIndex];
                foreach ((byte operandType, byte operandIndex) in new[]
                {
                    (rule.OperandAType, rule.OperandAIndex),
                    (rule.OperandBType, rule.OperandBIndex)
                })
                {
                    // Type 1 operands are passed on as channel numbers after adding one, so a
                    // zero-based index of 0 becomes channel 1.
                    if (operandType == 1
                        && HasOutputDependencyPath(operandIndex + 1, targetChannelNumber, visitedChannels))
                    {
                        return true;
                    }

                    if (operandType == 4
                        && operandIndex < ruleCount
                        && VisitRule(operandIndex))
                    {
                        return true;
                    }
                }

                return false;
            }

            return VisitRule(channel.MathRootRule);
        }

        /// <summary>
        /// Attempts to extract endpoint value from the supplied state.
        /// </summary>
        /// <param name="value">The Avalonia value.</param>
        private static IoFlowConnectorEndpoint? ExtractEndpoint(object? value)
        {
            if (value is IoFlowConnectorEndpoint endpoint)
            {
                return endpoint;
            }

            if (value is Connector connector)
            {
                return connector.DataContext as IoFlowConnectorEndpoint;
            }

            if (value is null)
            {
                return null;
            }

            // Any other object with a DataContext property is read by reflection, and null is
            // returned if the property is absent or holds another type.
            PropertyInfo? property = value.GetType().GetProperty("DataContext");
            return property?.GetValue(value) as IoFlowConnectorEndpoint;
        }

        /// <summary>
        /// Attempts to extract connection value from the supplied state.
        /// </summary>
        /// <param name="value">The Avalonia value.</param>
        private static IoFlowConnectionViewModel? ExtractConnection(object? value)
        {
            if (value is IoFlowConnectionViewModel connection)
            {
                return connection;
            }

            if (value is Nodify.Avalonia.Connections.Connection nodifyConnection
                && nodifyConnection.DataContext is IoFlowConnectionViewModel nodifyConnectionViewModel)
            {
                return nodifyConnectionViewModel;
            }

            if (value is null)
            {
                return null;
            }

            PropertyInfo? property = value.GetType().GetProperty("DataContext");
            return property?.GetValue(value) as IoFlowConnectionViewModel;
        }

        public async Task ConnectNodes(
            IoFlowNodeViewModel source,
            IoFlowNodeViewModel target,
            bool? operandA = null)
        {
            await TrackConnectionEditAsync(
                () => ConnectNodesCoreAsync(source, target, operandA),
                target as CanTxNodeViewModel);
        }
        #endregion
    }
}
