using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using Cortex.Models;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class IoFlowGraphViewModel : ObservableObject
{
    private void AutoArrangeNodesOnCanvas(
        IReadOnlyList<IoFlowNodeViewModel> nodes,
        IReadOnlyList<IoFlowConnectionViewModel> connections)
    {
        var outputNodes = nodes.OfType<OutputNodeViewModel>().ToList();
        if (nodes.Count == 0)
            return;

        var incoming = nodes.ToDictionary(node => node, _ => new List<IoFlowNodeViewModel>());
        var outgoing = nodes.ToDictionary(node => node, _ => new List<IoFlowNodeViewModel>());
        foreach (var connection in connections)
        {
            var source = connection.Source.Node;
            var target = connection.Target.Node;
            // Connections to nodes outside the list are ignored on that side.
            if (outgoing.TryGetValue(source, out var sourceTargets))
                sourceTargets.Add(target);
            if (incoming.TryGetValue(target, out var targetSources))
                targetSources.Add(source);
        }

        var depthByNode = new Dictionary<IoFlowNodeViewModel, int>();
        foreach (var output in outputNodes)
            depthByNode[output] = 0;
        foreach (var output in outputNodes)
        {
            // Each output walk gets a fresh visited set seeded with that output, one for each
            // direction.
            TraverseDepth(output, 0, -1, new HashSet<IoFlowNodeViewModel> { output });
            TraverseDepth(output, 0, 1, new HashSet<IoFlowNodeViewModel> { output });
        }
        foreach (var node in nodes)
        {
            if (!depthByNode.ContainsKey(node))
                depthByNode[node] = outputNodes.Count == 0 ? 0 : 1;
        }

        var sizeByNode = nodes.ToDictionary(node => node, EstimateNodeSize);
        var maxWidthByDepth = depthByNode
            .GroupBy(pair => pair.Value)
            .ToDictionary(group => group.Key, group => group.Max(pair => sizeByNode[pair.Key].Width));

        const double logicColumnSpacing = 240;
        var sortedDepths = maxWidthByDepth.Keys.OrderBy(depth => depth).ToList();
        var xByDepth = new Dictionary<int, double>();
        xByDepth[0] = 1220;

        foreach (var depth in sortedDepths.Where(depth => depth > 0))
        {
            var previousDepth = depth - 1;
            while (!maxWidthByDepth.ContainsKey(previousDepth))
                previousDepth--;
            // Depths can skip numbers, so the nearest lower depth that exists is used. Depth 0
            // always exists when there are nodes, which ends the search. For example, depth 0 at
            // 1220 with width 310 puts depth 1 at 1220 + 310 + 240 = 1770.
            xByDepth[depth] = xByDepth[previousDepth] + maxWidthByDepth[previousDepth] + logicColumnSpacing;
        }
        // The negative depths are walked from -1 downward, because each one is placed relative to
        // the column on its right.
        foreach (var depth in sortedDepths.Where(depth => depth < 0).OrderByDescending(depth => depth))
        {
            var previousDepth = depth + 1;
            while (!maxWidthByDepth.ContainsKey(previousDepth))
                previousDepth++;
            // Negative columns use their own width, so each column's right edge sits 240 left of
            // its neighbour. For example, with depth 0 at 1220 and depth -1 at width 310, depth -1
            // lands at 1220 - 310 - 240 = 670.
            xByDepth[depth] = xByDepth[previousDepth] - maxWidthByDepth[depth] - logicColumnSpacing;
        }

        var positions = new Dictionary<IoFlowNodeViewModel, Point>();
        var orderedOutputs = outputNodes
            .OrderBy(GetOutputLayoutGroupKey)
            .ThenBy(node => node.ChannelNumber)
            .ToList();
        // Outputs are stacked from y = 70 with a 60 gap. The running Y then continues below them
        // for unconnected nodes.
        double nextOutputY = 70;
        foreach (var output in orderedOutputs)
        {
            positions[output] = new Point(xByDepth[0], SnapDown(nextOutputY));
            nextOutputY += sizeByNode[output].Height + 60;
        }

        // First pass in list order, so only neighbours placed earlier take part in the average. A
        // node with none is stacked below the outputs with a 30 gap.
        foreach (var node in nodes)
        {
            if (positions.ContainsKey(node))
                continue;

            double total = 0;
            var count = 0;
            foreach (var neighbour in incoming[node].Concat(outgoing[node]).Distinct())
            {
                if (!positions.TryGetValue(neighbour, out var neighbourPosition))
                    continue;
                total += neighbourPosition.Y + sizeByNode[neighbour].Height / 2;
                count++;
            }

            var y = count > 0
                ? total / count - sizeByNode[node].Height / 2
                : nextOutputY;
            if (count == 0)
                nextOutputY += sizeByNode[node].Height + 30;
            positions[node] = new Point(xByDepth[depthByNode[node]], SnapDown(y));
        }

        // Five smoothing rounds move every non-output node to the mean centre of all its
        // neighbours. Outputs stay fixed as anchors.
        for (var iteration = 0; iteration < 5; iteration++)
        {
            foreach (var node in nodes)
            {
                if (node is OutputNodeViewModel)
                    continue;

                double total = 0;
                var count = 0;
                foreach (var neighbour in incoming[node].Concat(outgoing[node]).Distinct())
                {
                    total += positions[neighbour].Y + sizeByNode[neighbour].Height / 2;
                    count++;
                }
                if (count == 0)
                    continue;
                var y = total / count - sizeByNode[node].Height / 2;
                positions[node] = new Point(xByDepth[depthByNode[node]], SnapDown(y));
            }

            foreach (var depth in sortedDepths)
                RelaxDepthPositions(depth);
        }

        // Locations are written only once, at the end, so the intermediate passes do not move
        // nodes on screen.
        foreach (var (node, point) in positions)
            node.Location = point;
    }

    /// <summary>
    /// Outputs driven by the same root logic node sort together, then those on the same input pin,
    /// then CAN-driven ones. Zero padding keeps numeric order under string sorting.
    /// </summary>
    private string GetOutputLayoutGroupKey(OutputNodeViewModel outputNode)
    {
        if (_outputRootLogicNodeByChannel.TryGetValue(outputNode.ChannelNumber, out var rootLogicNodeId))
            return $"LOGIC:{rootLogicNodeId:D4}";

        // Pin 66 gets a named key instead of a numbered one.
        if (outputNode.Channel.InputControlPin == 66)
            return "INPUT:IGNITION";

        if (outputNode.Channel.InputControlPin != 0)
            return $"INPUT:{outputNode.Channel.InputControlPin:D3}";

        return outputNode.Channel.ChanType switch
        {
            OutputChannel.ChannelType.CAN or OutputChannel.ChannelType.CAN_PWM => "INPUT:CAN",
            _ => $"CHANNEL:{outputNode.ChannelNumber:D3}"
        };
    }

    /// <summary>
    /// The per-type minimum covers nodes that have not been measured yet. A larger measured size
    /// wins.
    /// </summary>
    private static NodeSize EstimateNodeSize(IoFlowNodeViewModel node)
    {
        NodeSize minimum = node switch
        {
            DigitalInputNodeViewModel => new NodeSize(310, 340),
            MathRuleNodeViewModel => new NodeSize(310, 460),
            AnalogueInputNodeViewModel => new NodeSize(310, 440),
            OutputNodeViewModel => new NodeSize(310, 500),
            CanTxNodeViewModel => new NodeSize(310, 360),
            MathSourceNodeViewModel => new NodeSize(310, 400),
            _ => new NodeSize(310, 220)
        };

        return new NodeSize(
            Math.Max(minimum.Width, node.MeasuredSize.Width),
            Math.Max(minimum.Height, node.MeasuredSize.Height));
    }

    public void UpdateLiveChannelSamples(IReadOnlyList<OutputChannel> liveChannels)
    {
        // One timestamp is shared by every history this tick, so the samples line up across
        // charts.
        var now = IoFlowLiveHistory.Now;
        if (_live != null)
        {
            foreach (var node in MathSourceNodes)
            {
                node.UpdateLiveState(_live);
                node.LiveHistory.Record(now, node.GetLiveChartValue(_live));
            }
        }

        // Results are cleared first, so any rule not refreshed below shows nothing instead of the
        // previous tick's values.
        foreach (var rule in MathRuleNodes)
            rule.ClearLiveResults();

        foreach (var node in OutputNodes)
        {
            // ChannelNumber is 1-based. A channel with no live entry records null, which leaves a
            // gap in its history.
            var index = node.ChannelNumber - 1;
            if (index < 0 || index >= liveChannels.Count)
            {
                node.UpdateLiveState(null, null);
                node.LiveHistory.Record(now, null);
                continue;
            }

            var liveChannel = liveChannels[index];
            node.UpdateLiveState(liveChannel, ControllerChannels?.ElementAtOrDefault(index));
            node.UpdateLiveCurrent(liveChannel.CurrentValue);
            node.LiveHistory.Record(now, (double)liveChannel.CurrentValue);
            // When the saved math setup differs from the controller's, the affected rules are only
            // flagged as pending. They keep the results cleared above rather than showing live
            // values for a different configuration.
            if (node.IsMathChannel && !MathConfigurationMatches(node.Channel, liveChannel))
            {
                foreach (var rule in MathRuleNodes.Where(rule => rule.IsStandalone))
                    rule.MarkPendingControllerConfiguration();

                if (_outputRootLogicNodeByChannel.TryGetValue(node.ChannelNumber, out var pendingRootId))
                {
                    var pendingRoot = MathRuleNodes
                        .FirstOrDefault(rule => rule.IsStandalone && rule.LogicNodeId == pendingRootId);
                    if (pendingRoot != null &&
                        TryBuildOrderedLogicTree(pendingRoot, out var pendingRules, out _))
                    {
                        foreach (var rule in pendingRules)
                            rule.MarkPendingControllerConfiguration();
                    }
                }
                continue;
            }
            if (liveChannel.ChanType != OutputChannel.ChannelType.MATH)
                continue;

            var ownedRules = MathRuleNodes.Where(rule => rule.IsStandalone).ToArray();
            foreach (var ownedRule in ownedRules)
            {
                // Standalone rules are indexed by RuleIndex straight into the channel's MathRules,
                // which is why the slot mapper passed below is the identity.
                var usedRules = ownedRules
                    .Where(candidate => candidate.RuleIndex != ownedRule.RuleIndex &&
                        UsesRuleIndex(candidate.Rule, ownedRule.RuleIndex))
                    .Select(candidate => $"Rule {candidate.RuleIndex + 1}")
                    .ToArray();
                var box = MathRuntimeDisplayFormatter.FormatRuleEvaluation(
                    ownedRule.Rule,
                    liveChannel.MathRules[ownedRule.RuleIndex],
                    _live,
                    node.ChannelNumber,
                    ruleIndex => ruleIndex);
                ownedRule.UpdateLiveResult(
                    node.ChannelNumber,
                    liveChannel.MathRules[ownedRule.RuleIndex],
                    ownedRule.RuleIndex == liveChannel.MathRootRule,
                    liveChannel.MathOutputMode,
                    liveChannel.MathError,
                    liveChannel.MathCalculatedRootValue,
                    usedRules,
                    box,
                    MathRuntimeDisplayFormatter.FormatOperand(
                        ownedRule.Rule, true, _live, node.ChannelNumber),
                    MathRuntimeDisplayFormatter.FormatOperand(
                        ownedRule.Rule, false, _live, node.ChannelNumber),
                    _live);
            }

            if (_outputRootLogicNodeByChannel.TryGetValue(node.ChannelNumber, out var rootLogicNodeId))
            {
                var rootRule = MathRuleNodes
                    .FirstOrDefault(rule => rule.IsStandalone && rule.LogicNodeId == rootLogicNodeId);
                if (rootRule != null &&
                    TryBuildOrderedLogicTree(rootRule, out var runtimeRules, out _))
                {
                    // Rules pair with live results by position in the ordered tree. Capping at the
                    // shorter list keeps either side from being indexed past its end.
                    var ruleCount = Math.Min(runtimeRules.Count, liveChannel.MathRules.Count);
                    // Maps each tree node's LogicNodeId to its slot in the ordered tree. Operand
                    // references then resolve to runtime slots, or to null when a rule is outside
                    // this tree.
                    var runtimeRuleIndices = runtimeRules
                        .Select((rule, index) => (rule.LogicNodeId, index))
                        .ToDictionary(item => item.LogicNodeId, item => item.index);
                    for (var ruleSlot = 0; ruleSlot < ruleCount; ruleSlot++)
                    {
                        var ruleNode = runtimeRules[ruleSlot];
                        // The id is only cast to byte when it fits, so ids above 255 can never
                        // wrap around and match a different dependency.
                        var usedRules = runtimeRules
                            .Where(candidate => candidate.LogicNodeId != ruleNode.LogicNodeId &&
                                candidate.LogicNodeId <= byte.MaxValue &&
                                GetRuleDependencies(candidate).Contains((byte)ruleNode.LogicNodeId))
                            .Select(candidate => candidate.Title)
                            .ToArray();
                        var runtimeBox = MathRuntimeDisplayFormatter.FormatRuleEvaluation(
                            ruleNode.Rule,
                            liveChannel.MathRules[ruleSlot],
                            _live,
                            node.ChannelNumber,
                            ruleIndex => runtimeRuleIndices.TryGetValue(ruleIndex, out var runtimeIndex)
                                ? runtimeIndex
                                : null);
                        ruleNode.UpdateLiveResult(
                            node.ChannelNumber,
                            liveChannel.MathRules[ruleSlot],
                            ruleNode.LogicNodeId == rootRule.LogicNodeId,
                            liveChannel.MathOutputMode,
                            liveChannel.MathError,
                            liveChannel.MathCalculatedRootValue,
                            usedRules,
                            runtimeBox,
                            MathRuntimeDisplayFormatter.FormatOperand(
                                ruleNode.Rule, true, _live, node.ChannelNumber,
                                ruleIndex => runtimeRuleIndices.TryGetValue(ruleIndex, out var runtimeIndex)
                                    ? runtimeIndex
                                    : null),
                            MathRuntimeDisplayFormatter.FormatOperand(
                                ruleNode.Rule, false, _live, node.ChannelNumber,
                                ruleIndex => runtimeRuleIndices.TryGetValue(ruleIndex, out var runtimeIndex)
                                    ? runtimeIndex
                                    : null),
                            _live);
                    }
                }
            }
        }
        // InputNumber is 1-based. A missing input or missing live data records null.
        foreach (var node in DigitalNodes)
        {
            var input = _live?.DigitalInputsLiveData.ElementAtOrDefault(node.InputNumber - 1);
            node.UpdateLiveState(input);
            node.LiveHistory.Record(
                now,
                input?.LiveElectricalState is bool state ? (state ? 1d : 0d) : null);
        }

        foreach (var node in AnalogueNodes)
        {
            var input = _live?.AnalogueInputsLiveData.ElementAtOrDefault(node.InputNumber - 1);
            node.UpdateLiveState(input);
            node.LiveHistory.Record(
                now,
                input?.InputValue ?? input?.InputVoltage);
        }

        // This runs after the rule results are refreshed, so it records this tick's values.
        foreach (var node in MathRuleNodes)
            node.LiveHistory.Record(now, node.LiveChartValue);

        foreach (var node in CanTxNodes)
        {
            // TxTrigger is used directly as a 0-based channel index, and out-of-range triggers
            // record null.
            var txChannel = liveChannels.ElementAtOrDefault(node.Message.TxTrigger);
            node.LiveHistory.Record(now, txChannel == null ? null : txChannel.Enabled != 0 ? 1 : 0);
        }
    }

    public void SynchronizeCanTxNodesFromSettings(DataStructures settings)
    {
        // The stale nodes are copied first so the collection is not changed while it is
        // enumerated. Removing them from the selection too keeps it from holding nodes that left
        // the graph.
        foreach (var node in CanTxNodes.Where(node => !IsConfiguredCanTxMessage(node.Message)).ToList())
        {
            SelectedNodes.Remove(node);
            Nodes.Remove(node);
        }

        foreach (var message in settings.CustomCanMessagesStaticData)
        {
            if (message.TxTrigger >= 14 ||
                !IsConfiguredCanTxMessage(message) ||
                CanTxNodes.Any(node => node.MessageIndex == message.Index))
            {
                continue;
            }

            var preferredLocation = new Point(1240, 300);
            if (message.IsEnabled && message.TxTrigger != 255)
            {
                // Triggers are 0-based while channel numbers are 1-based. The node spawns 120 to
                // the right of the output's estimated right edge.
                var output = OutputNodes.FirstOrDefault(node => node.ChannelNumber == message.TxTrigger + 1);
                if (output != null)
                {
                    var size = EstimateNodeSize(output);
                    preferredLocation = new Point(output.Location.X + size.Width + 120, output.Location.Y);
                }
            }

            var node = CreateCanTxNode(message, default);
            var nodeSize = EstimateNodeSize(node);
            // The spot is clamped into the viewport first, then moved to the nearest free place.
            node.Location = FindNearestAvailableSpawnLocation(
                ClampToSpawnViewport(preferredLocation, nodeSize.Width, nodeSize.Height),
                nodeSize.Width,
                nodeSize.Height,
                null,
                null,
                true);
            Nodes.Add(node);
        }
    }
}
