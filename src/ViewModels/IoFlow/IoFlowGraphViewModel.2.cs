using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Cortex.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class IoFlowGraphViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the whole graph from the settings and discards any layout. Canvases are reset,
    /// every node gets a default position, and AutoArrangeNodesCore places them last. It does
    /// nothing when no settings are loaded.
    /// </summary>
    public void PopulateFromCurrentSettings()
    {
        if (_settings is null)
        {
            return;
        }

        UseControllerConfigurationValues = true;

        // The root map is cleared along with the nodes, because its logic node ids would point at
        // nodes that no longer exist.
        _outputRootLogicNodeByChannel.Clear();
        Nodes.Clear();
        Connections.Clear();
        SelectedNodes.Clear();
        SetSelectedConnection(null);
        ResetCanvases();

        var usedDigitalInputs = GetUsedDigitalInputNumbers();
        var usedAnalogueInputs = GetUsedAnalogueInputNumbers();

        foreach (var item in _settings.DigitalInputsStaticData.Where(item => usedDigitalInputs.Contains(item.InputNumber)))
        {
            // This writes to the settings item itself, so every digital input shown in the graph
            // becomes active-high in the configuration.
            item.IsActiveHigh = true;
            Nodes.Add(new DigitalInputNodeViewModel(item, new Point(50, 50)));
        }

        foreach (var item in _settings.AnalogueInputsStaticData.Where(item => usedAnalogueInputs.Contains(item.InputNumber)))
        {
            Nodes.Add(new AnalogueInputNodeViewModel(item, new Point(430, 50)));
        }

        foreach (var outputChannel in _settings.ChannelsStaticData)
        {
            AddOutputNodeWithOptionalMath(outputChannel);
        }

        if (ShouldIncludeCanNodeFromSettings())
        {
            Nodes.Add(new CanInputNodeViewModel(new Point(430, 50)));
        }

        // Here only messages with TxTrigger below 14 get a node. ApplySnapshot filters with
        // IsConfiguredCanTxMessage instead.
        foreach (var message in GetCanTxEligibleMessages().Where(message => message.TxTrigger < 14))
        {
            Nodes.Add(CreateCanTxNode(message, new Point(1240, 300)));
        }

        if (ShouldIncludeIgnitionNodeFromSettings())
        {
            Nodes.Add(new IgnitionOnNodeViewModel(new Point(50, 50)));
        }

        // The next id is one past the highest standalone logic id, e.g. ids 3 and 7 give 8. With
        // no standalone nodes, DefaultIfEmpty yields 0, so numbering starts at 1.
        _nextLogicNodeId = MathRuleNodes.Where(node => node.IsStandalone).Select(node => node.LogicNodeId).DefaultIfEmpty().Max() + 1;
        // Connections are built only after every node exists, so each endpoint can be found.
        RebuildConnections(_settings);
        AutoArrangeNodesCore();
        ClearAddNodeWarning();
        RefreshAddNodeAvailability();
    }

    private bool ShouldIncludeCanNodeFromSettings()
    {
        if (_settings is null)
        {
            return false;
        }

        // One shared CAN input node is enough for any number of CAN or CAN_PWM channels.
        if (_settings.ChannelsStaticData.Any(channel => channel.ChanType is OutputChannel.ChannelType.CAN or OutputChannel.ChannelType.CAN_PWM))
        {
            return true;
        }

        return false;
    }

    private bool ShouldIncludeIgnitionNodeFromSettings()
    {
        if (_settings is null)
        {
            return false;
        }

        return _settings.ChannelsStaticData.Any(channel => channel.InputControlPin == 66);
    }

    private HashSet<int> GetUsedDigitalInputNumbers()
    {
        var usedDigitalInputs = new HashSet<int>();
        if (_settings is null)
        {
            return usedDigitalInputs;
        }

        foreach (var outputChannel in _settings.ChannelsStaticData)
        {

            // A control pin of 0 is skipped. Pins missing from DIChannelInputPins give IndexOf -1
            // and are ignored.
            if (outputChannel.InputControlPin != 0)
            {
                var digitalChannelIndex = Array.IndexOf(InputPinCatalog.DIChannelInputPins, outputChannel.InputControlPin);
                if (digitalChannelIndex >= 0)
                {
                    // The table position is 0-based and input numbers are 1-based, so the pin at
                    // index 2 becomes input 3.
                    usedDigitalInputs.Add(digitalChannelIndex + 1);
                }
            }

            // Only non-follower MATH channels have rule operands to scan.
            if (outputChannel.ChanType != OutputChannel.ChannelType.MATH || outputChannel.IsMathFollower)
            {
                continue;
            }

            // Slots are ensured before indexing MathRules.
            outputChannel.EnsureMathRuleSlots();
            // The count is clamped to the list length. A MathRuleCount of 5 over 4 rules reads 4,
            // and the loop never indexes past the end.
            var ruleCount = Math.Min((int)outputChannel.MathRuleCount, outputChannel.MathRules.Count);
            for (var i = 0; i < ruleCount; i++)
            {
                var rule = outputChannel.MathRules[i];
                CollectUsedInputNumbersFromOperand(rule.OperandAType, rule.OperandAIndex, usedDigitalInputs, null);
                // Unary operations ignore operand B, so B's input is not counted as used.
                if (!MathRuleNodeViewModel.IsUnary(rule.Operation))
                {
                    CollectUsedInputNumbersFromOperand(rule.OperandBType, rule.OperandBIndex, usedDigitalInputs, null);
                }
            }
        }

        return usedDigitalInputs;
    }

    private HashSet<int> GetUsedAnalogueInputNumbers()
    {
        var usedAnalogueInputs = new HashSet<int>();
        if (_settings is null)
        {
            return usedAnalogueInputs;
        }

        foreach (var outputChannel in _settings.ChannelsStaticData)
        {

            if (outputChannel.InputControlPin != 0)
            {
                // Same mapping as the digital case, using the analogue pin table.
                var analogueChannelIndex = Array.IndexOf(InputPinCatalog.ANAChannelInputPins, outputChannel.InputControlPin);
                if (analogueChannelIndex >= 0)
                {
                    usedAnalogueInputs.Add(analogueChannelIndex + 1);
                }
            }

            if (outputChannel.ChanType != OutputChannel.ChannelType.MATH || outputChannel.IsMathFollower)
            {
                continue;
            }

            outputChannel.EnsureMathRuleSlots();
            var ruleCount = Math.Min((int)outputChannel.MathRuleCount, outputChannel.MathRules.Count);
            for (var i = 0; i < ruleCount; i++)
            {
                var rule = outputChannel.MathRules[i];
                CollectUsedInputNumbersFromOperand(rule.OperandAType, rule.OperandAIndex, null, usedAnalogueInputs);
                if (!MathRuleNodeViewModel.IsUnary(rule.Operation))
                {
                    CollectUsedInputNumbersFromOperand(rule.OperandBType, rule.OperandBIndex, null, usedAnalogueInputs);
                }
            }
        }

        return usedAnalogueInputs;
    }

    /// <summary>
    /// Converts a 0-based operand index to a 1-based input number. A null set skips that input
    /// kind. Other operand types add nothing.
    /// </summary>
    private static void CollectUsedInputNumbersFromOperand(
        byte operandType,
        byte operandIndex,
        HashSet<int>? digitalInputs,
        HashSet<int>? analogueInputs)
    {
        switch ((OutputChannel.MathOperandType)operandType)
        {
            case OutputChannel.MathOperandType.DigitalInput:
                digitalInputs?.Add(operandIndex + 1);
                break;
            case OutputChannel.MathOperandType.AnalogInput:
                analogueInputs?.Add(operandIndex + 1);
                break;
        }
    }

    /// <summary>
    /// Like CreateSnapshot, but output math positions come from each root's ordered logic tree. It
    /// throws if a root is missing or its tree cannot be ordered.
    /// </summary>
    public IoFlowGraphLayoutSnapshot CreateLayoutSnapshot()
    {
        var snapshot = CreateSnapshot().ToLayoutSnapshot();
        snapshot.AnalogueInputNodes = AnalogueNodes.Select(node => node.InputNumber).ToList();

        foreach (var (channelNumber, rootId) in _outputRootLogicNodeByChannel)
        {
            var root = MathRuleNodes.FirstOrDefault(node => node.IsStandalone && node.LogicNodeId == rootId);
            if (root is null || !TryBuildOrderedLogicTree(root, out var ruleNodes, out _))
            {
                throw new InvalidOperationException($"Cannot save logic node positions for output {channelNumber}.");
            }

            // Entries CreateSnapshot wrote for this channel are dropped first, so the channel's
            // positions are not listed twice.
            snapshot.NodePositions.RemoveAll(node => node.Kind == "OutputMath" && node.Id == channelNumber);
            for (var ruleIndex = 0; ruleIndex < ruleNodes.Count; ruleIndex++)
            {
                var ruleNode = ruleNodes[ruleIndex];
                snapshot.NodePositions.Add(new IoFlowNodePositionSnapshot
                {
                    Kind = "OutputMath",
                    Id = channelNumber,
                    Option = (byte)ruleIndex,
                    CanvasId = ruleNode.CanvasId,
                    X = ruleNode.Location.X,
                    Y = ruleNode.Location.Y
                });
            }
        }

        return snapshot;
    }

    public IoFlowGraphSnapshot CreateSnapshot()
    {
        var snapshot = new IoFlowGraphSnapshot
        {
            Canvases = Canvases.Select(canvas => new IoFlowCanvasSnapshot
            {
                Id = canvas.Id,
                Name = canvas.Name,
                ViewportX = canvas.ViewportLocation.X,
                ViewportY = canvas.ViewportLocation.Y,
                ViewportZoom = canvas.ViewportZoom
            }).ToList(),
            SelectedCanvasId = SelectedCanvas.Id
        };

        foreach (var node in Nodes)
        {
            // The count before the switch tells whether this node appended an entry. Nodes
            // matching no case write nothing and get no CanvasId.
            var canvasSnapshotIndex = snapshot.Nodes.Count;

            switch (node)
            {
                case DigitalInputNodeViewModel digital:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "Digital",
                        Id = digital.InputNumber,
                        X = digital.Location.X,
                        Y = digital.Location.Y
                    });
                    break;
                case AnalogueInputNodeViewModel analogue:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "Analogue",
                        Id = analogue.InputNumber,
                        X = analogue.Location.X,
                        Y = analogue.Location.Y
                    });
                    break;
                case OutputNodeViewModel output:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "Output",
                        Id = output.ChannelNumber,
                        X = output.Location.X,
                        Y = output.Location.Y
                    });
                    break;
                case CanInputNodeViewModel can:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "Can",
                        Id = 1,
                        X = can.Location.X,
                        Y = can.Location.Y
                    });
                    break;
                case CanTxNodeViewModel txNode:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "CanTx",
                        Id = txNode.MessageIndex + 1,
                        X = txNode.Location.X,
                        Y = txNode.Location.Y
                    });
                    break;
                case MathSourceNodeViewModel source:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = source.OperandType == OutputChannel.MathOperandType.CanSignal ? "CanRx" : "SystemValue",
                        Id = source.SourceIndex,
                        X = source.Location.X,
                        Y = source.Location.Y
                    });
                    break;
                case IgnitionOnNodeViewModel:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "Ignition",
                        Id = 1,
                        X = node.Location.X,
                        Y = node.Location.Y
                    });
                    break;
                // This case comes before the owner case, so a standalone rule is always saved as
                // Logic even when it has an owner channel.
                case MathRuleNodeViewModel rule when rule.IsStandalone:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "Logic",
                        Id = rule.LogicNodeId,
                        X = rule.Location.X,
                        Y = rule.Location.Y
                    });
                    snapshot.StandaloneLogicRules.Add(new IoFlowStandaloneLogicRuleSnapshot
                    {
                        LogicNodeId = rule.LogicNodeId,
                        Operation = rule.Rule.Operation,
                        HysteresisEnabled = rule.Rule.HysteresisEnabled,
                        OnThreshold = rule.Rule.OnThreshold,
                        OffThreshold = rule.Rule.OffThreshold,
                        OperandAType = rule.Rule.OperandAType,
                        OperandAIndex = rule.Rule.OperandAIndex,
                        OperandAConstant = rule.Rule.OperandAConstant,
                        OperandBType = rule.Rule.OperandBType,
                        OperandBIndex = rule.Rule.OperandBIndex,
                        OperandBConstant = rule.Rule.OperandBConstant
                    });
                    break;
                case MathRuleNodeViewModel rule when rule.OwnerChannelNumber is { } channelNumber:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "OutputMath",
                        Id = channelNumber,
                        Option = (byte)rule.RuleIndex,
                        X = rule.Location.X,
                        Y = rule.Location.Y
                    });
                    break;
            }

            if (snapshot.Nodes.Count > canvasSnapshotIndex)
            {
                snapshot.Nodes[canvasSnapshotIndex].CanvasId = node.CanvasId;
            }
        }

        foreach (var (channelNumber, logicNodeId) in _outputRootLogicNodeByChannel)
        {
            snapshot.OutputRootLogicNodeByChannel[channelNumber] = logicNodeId;
        }

        return snapshot;
    }

    /// <summary>
    /// Rebuilds nodes from a snapshot. The layout is validated before anything is cleared, so an
    /// invalid snapshot throws and leaves the current graph untouched.
    /// </summary>
    public void ApplySnapshot(IoFlowGraphSnapshot snapshot)
    {
        if (_settings is null)
        {
            return;
        }

        if (!IsCanvasLayoutValid(snapshot))
        {
            throw new ArgumentException("Invalid I/O Flow canvas layout.", nameof(snapshot));
        }

        Nodes.Clear();
        Connections.Clear();
        SelectedNodes.Clear();
        SetSelectedConnection(null);
        _outputRootLogicNodeByChannel.Clear();

        foreach (var node in snapshot.Nodes)
        {
            switch (node.Kind)
            {
                case "Digital":
                    // Ids are 1-based list positions. ElementAtOrDefault returns null for 0,
                    // negative or too-large ids, and those entries are skipped.
                    var digital = _settings.DigitalInputsStaticData.ElementAtOrDefault(node.Id - 1);
                    if (digital is not null)
                    {
                        digital.IsActiveHigh = true;
                        Nodes.Add(new DigitalInputNodeViewModel(digital, new Point(node.X, node.Y)));
                    }
                    break;
                case "Analogue":
                    var analogue = _settings.AnalogueInputsStaticData.ElementAtOrDefault(node.Id - 1);
                    if (analogue is not null)
                    {
                        Nodes.Add(new AnalogueInputNodeViewModel(analogue, new Point(node.X, node.Y)));
                    }
                    break;
                case "Output":
                    var output = _settings.ChannelsStaticData.ElementAtOrDefault(node.Id - 1);
                    if (output is not null)
                    {
                        // This may add more than one node. The position is set afterwards on the
                        // output node it created.
                        AddOutputNodeWithOptionalMath(output);
                        var outputNode = OutputNodes.FirstOrDefault(item => item.ChannelNumber == node.Id);
                        if (outputNode is not null)
                        {
                            outputNode.Location = new Point(node.X, node.Y);
                        }
                    }
                    break;
                case "Can":
                    // CAN and Ignition nodes are singletons, so repeated entries in the snapshot
                    // are dropped.
                    if (CanNodes.Count == 0)
                    {
                        Nodes.Add(new CanInputNodeViewModel(new Point(node.X, node.Y)));
                    }
                    break;
                case "CanTx":
                    var txMessage = _settings.CustomCanMessagesStaticData.ElementAtOrDefault(node.Id - 1);
                    // A message already in the graph is not added again.
                    if (txMessage is not null && IsConfiguredCanTxMessage(txMessage) && CanTxNodes.All(existing => existing.MessageIndex != txMessage.Index))
                    {
                        Nodes.Add(CreateCanTxNode(txMessage, new Point(node.X, node.Y)));
                    }
                    break;
                case "Ignition":
                    if (IgnitionNodes.Count == 0)
                    {
                        Nodes.Add(new IgnitionOnNodeViewModel(new Point(node.X, node.Y)));
                    }
                    break;
                case "Logic":
                    // The logic node is created without rule data. Its rule is filled in from
                    // StandaloneLogicRules below, once every node exists.
                    Nodes.Add(CreateMathRuleNode(node.Id, new Point(node.X, node.Y)));
                    break;
                case "CanRx":
                    if (_settings.CustomCanSignalsStaticData.Any(signal => signal.Index == node.Id && IsCanRxSignal(signal)))
                    {
                        AddMathSourceNode(OutputChannel.MathOperandType.CanSignal, (byte)node.Id, new Point(node.X, node.Y));
                    }
                    break;
                case "SystemValue":
                    if (Enum.IsDefined<OutputChannel.MathSystemValue>((OutputChannel.MathSystemValue)(byte)node.Id))
                    {
                        AddMathSourceNode(OutputChannel.MathOperandType.SystemValue, (byte)node.Id, new Point(node.X, node.Y));
                    }
                    break;
            }
        }

        // Runs after all nodes are created, so math nodes added by AddOutputNodeWithOptionalMath
        // also get their saved canvas and position.
        ApplyNodeLocations(snapshot);

        // The prior value is restored in finally, so a throw or a nested call leaves the flag as
        // it was.
        var previousFlag = _isApplyingMathRulesFromGraph;
        _isApplyingMathRulesFromGraph = true;
        try
        {
            foreach (var storedRule in snapshot.StandaloneLogicRules)
            {
                var node = MathRuleNodes.FirstOrDefault(item => item.IsStandalone && item.LogicNodeId == storedRule.LogicNodeId);
                if (node is null)
                {
                    // Stored rules whose logic node was not recreated are ignored.
                    continue;
                }

                node.Rule.Operation = storedRule.Operation;
                node.Rule.HysteresisEnabled = storedRule.HysteresisEnabled;
                node.Rule.OnThreshold = storedRule.OnThreshold;
                node.Rule.OffThreshold = storedRule.OffThreshold;
                node.Rule.OperandAType = storedRule.OperandAType;
                node.Rule.OperandAIndex = storedRule.OperandAIndex;
                node.Rule.OperandAConstant = storedRule.OperandAConstant;
                node.Rule.OperandBType = storedRule.OperandBType;
                node.Rule.OperandBIndex = storedRule.OperandBIndex;
                node.Rule.OperandBConstant = storedRule.OperandBConstant;
                // Called only after every field is written, so the accepted state is the complete
                // stored rule.
                node.AcceptCurrentRuleState();
            }
        }
        finally
        {
            _isApplyingMathRulesFromGraph = previousFlag;
        }

        // A root mapping is kept only if both the output node and the standalone logic node exist
        // in the rebuilt graph.
        foreach (var (channelNumber, logicNodeId) in snapshot.OutputRootLogicNodeByChannel)
        {
            if (OutputNodes.Any(node => node.ChannelNumber == channelNumber)
                && MathRuleNodes.Any(node => node.IsStandalone && node.LogicNodeId == logicNodeId))
            {
                _outputRootLogicNodeByChannel[channelNumber] = logicNodeId;
            }
        }

        _nextLogicNodeId = MathRuleNodes.Where(node => node.IsStandalone).Select(node => node.LogicNodeId).DefaultIfEmpty().Max() + 1;
        // Connections are rebuilt last, after rules and root mappings are in place.
        RebuildConnections(_settings);
    }

    /// <summary>
    /// Moves existing nodes onto their saved canvas and position. Snapshot entries with no matching
    /// node are ignored, and nodes absent from the snapshot keep their current placement.
    /// </summary>
    public void ApplyNodeLocations(IoFlowGraphSnapshot snapshot)
    {
        if (!IsCanvasLayoutValid(snapshot))
        {
            throw new ArgumentException("Invalid I/O Flow canvas layout.", nameof(snapshot));
        }

        RestoreCanvasLayout(snapshot);

        foreach (var node in snapshot.Nodes)
        {
            var location = node.Kind switch
            {
                "Digital" => DigitalNodes.FirstOrDefault(item => item.InputNumber == node.Id) as IoFlowNodeViewModel,
                "Analogue" => AnalogueNodes.FirstOrDefault(item => item.InputNumber == node.Id) as IoFlowNodeViewModel,
                "Output" => OutputNodes.FirstOrDefault(item => item.ChannelNumber == node.Id) as IoFlowNodeViewModel,
                "Can" => CanNodes.FirstOrDefault() as IoFlowNodeViewModel,
                "CanTx" => CanTxNodes.FirstOrDefault(item => item.MessageIndex == node.Id - 1) as IoFlowNodeViewModel,
                "Ignition" => IgnitionNodes.FirstOrDefault() as IoFlowNodeViewModel,
                "Logic" => MathRuleNodes.FirstOrDefault(item => item.IsStandalone && item.LogicNodeId == node.Id) as IoFlowNodeViewModel,
                "OutputMath" => MathRuleNodes.FirstOrDefault(item => !item.IsStandalone && item.OwnerChannelNumber == node.Id && item.RuleIndex == node.Option) as IoFlowNodeViewModel,
                "CanRx" => MathSourceNodes.FirstOrDefault(item => item.OperandType == OutputChannel.MathOperandType.CanSignal && item.SourceIndex == node.Id) as IoFlowNodeViewModel,
                "SystemValue" => MathSourceNodes.FirstOrDefault(item => item.OperandType == OutputChannel.MathOperandType.SystemValue && item.SourceIndex == node.Id) as IoFlowNodeViewModel,
                _ => null
            };

            if (location is not null)
            {
                location.CanvasId = node.CanvasId;
                location.Location = new Point(node.X, node.Y);
            }
        }

        // Runs last and can change canvases just restored from the snapshot, so connected nodes
        // share one canvas.
        KeepConnectedNodesOnSameCanvas();
    }
}
