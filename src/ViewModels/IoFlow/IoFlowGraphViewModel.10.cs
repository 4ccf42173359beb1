using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Cortex.Models;
using Cortex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class IoFlowGraphViewModel : ObservableObject
{
    /// <summary>
    /// Deletion runs in a fixed order: detach removed sources from rules, drop channel-owned rule
    /// blocks, unlink removed logic rules, remove the nodes, then synchronize and rebuild. A CAN TX
    /// node whose assignment can't be cleared stays in the graph.
    /// </summary>
    private async Task DeleteSelectedAsync()
    {
        if (SelectedNodes.Count == 0)
        {
            return;
        }

        var toRemove = SelectedNodes.OfType<IoFlowNodeViewModel>().ToList();
        var mathChanged = false;
        var mathSynchronizationRequired = false;
        // The previous flag value is restored in finally, so an outer caller keeps its state even
        // if an exception escapes.
        var wasApplyingMathRulesFromGraph = _isApplyingMathRulesFromGraph;
        _isApplyingMathRulesFromGraph = true;
        try
        {
            // Rule blocks are not cleared as sources here; they are handled in the later steps.
            foreach (var removedNode in toRemove.Where(static node => node is not MathRuleNodeViewModel))
            {
                if (_settings is not null)
                {
                    foreach (var channel in _settings.ChannelsStaticData.Where(item => item.Enabled))
                    {
                        // Only the first MathRuleCount rules are scanned; later slots are left
                        // untouched.
                        foreach (var rule in channel.MathRules.Take(channel.MathRuleCount))
                        {
                            if (ClearSourceFromMathRule(rule, false, removedNode))
                            {
                                mathSynchronizationRequired = true;
                                mathChanged = true;
                            }
                        }
                    }
                }

                var standaloneRuleBlocks = MathRuleNodes
                    .Where(rule => rule.IsStandalone && !toRemove.Contains(rule));
                foreach (var standaloneRuleBlock in standaloneRuleBlocks)
                {
                    // Snapshots before and after show whether the operand actually referenced the
                    // removed node, so unaffected blocks don't trigger a synchronization.
                    var ruleValuesBeforeRemoval = CaptureMathRuleValues(standaloneRuleBlock.Rule);
                    RemoveSourceFromRuleOperand(standaloneRuleBlock, removedNode);
                    if (ruleValuesBeforeRemoval == CaptureMathRuleValues(standaloneRuleBlock.Rule))
                    {
                        continue;
                    }

                    mathSynchronizationRequired = true;
                    mathChanged |= !standaloneRuleBlock.IsStandalone;
                }
            }
        }
        finally
        {
            _isApplyingMathRulesFromGraph = wasApplyingMathRulesFromGraph;
        }

        // The null-forgiving owner assumes every non-standalone rule block has an owner channel.
        var orphanedChannelRuleBlocks = toRemove
            .OfType<MathRuleNodeViewModel>()
            .Where(rule => !rule.IsStandalone);
        foreach (var rulesByChannel in orphanedChannelRuleBlocks
                     .GroupBy(static rule => rule.OwnerChannel!))
        {
            // All rule indexes for one channel are passed in a single call.
            RemoveChannelMathRules(
                rulesByChannel.Key,
                rulesByChannel.Select(static rule => rule.RuleIndex).ToHashSet());
            mathChanged = true;
        }

        var removedLogicRules = toRemove.OfType<MathRuleNodeViewModel>()
            .Where(static rule => rule.IsStandalone)
            .ToArray();
        var wasApplyingLogicMathRules = _isApplyingMathRulesFromGraph;
        _isApplyingMathRulesFromGraph = true;
        try
        {
            foreach (var removedRule in removedLogicRules)
            {
                // ToArray is required because the dictionary is modified inside the loop.
                var channelNumbers = _outputRootLogicNodeByChannel
                    .Where(pair => pair.Value == removedRule.LogicNodeId)
                    .Select(pair => pair.Key)
                    .ToArray();
                foreach (var channelNumber in channelNumbers)
                {
                    _outputRootLogicNodeByChannel.Remove(channelNumber);
                    var outputChannel = _settings?.ChannelsStaticData.FirstOrDefault(item => item.ChannelNumber == channelNumber);
                    if (outputChannel is null)
                    {
                        continue;
                    }

                    DisconnectOutputChannel(outputChannel);
                    foreach (var mathRule in outputChannel.MathRules)
                    {
                        // Every rule slot is reset, not just the first MathRuleCount.
                        RestoreMathRuleValues(mathRule, default);
                    }

                    mathChanged = true;
                }

                foreach (var standaloneRuleBlock in MathRuleNodes
                             .Where(rule => rule.IsStandalone && !removedLogicRules.Contains(rule)))
                {
                    RemoveSourceFromRuleOperand(standaloneRuleBlock, removedRule);
                }
            }
        }
        finally
        {
            _isApplyingMathRulesFromGraph = wasApplyingLogicMathRules;
        }

        foreach (var node in toRemove)
        {
            // Channel-owned rule blocks were handled above and are not removed from Nodes here.
            if (node is MathRuleNodeViewModel { IsStandalone: false })
            {
                continue;
            }

            // Only a message that is enabled or has a trigger other than 255 needs clearing.
            if (node is CanTxNodeViewModel canTxNode &&
                (canTxNode.Message.IsEnabled || canTxNode.Message.TxTrigger != 255))
            {
                if (SetCustomCanTxStateAction is not null &&
                    !await SetCustomCanTxStateAction(canTxNode.MessageIndex, 255, false))
                {
                    ShowAddNodeWarning("Unable to remove the CAN TX assignment. The node has been retained.");
                    continue;
                }

                // Without an action, the message is cleared locally instead.
                if (SetCustomCanTxStateAction is null)
                {
                    canTxNode.Message.IsEnabled = false;
                    canTxNode.Message.TxTrigger = 255;
                }

                mathChanged = true;
            }

            if (node is OutputNodeViewModel outputNode)
            {
                _outputRootLogicNodeByChannel.Remove(outputNode.ChannelNumber);

                // ToList snapshots the matches before Nodes is modified.
                foreach (var ruleNode in MathRuleNodes
                             .Where(rule => rule.OwnerChannelNumber == outputNode.ChannelNumber)
                             .ToList())
                {
                    Nodes.Remove(ruleNode);
                }
            }

            // InputNumber is 1-based; a value of 0 would index out of range. A pin of 0 means the
            // node has no input binding.
            var removedInputPin = node switch
            {
                DigitalInputNodeViewModel digitalInput =>
                    InputPinCatalog.DIChannelInputPins[digitalInput.InputNumber - 1],
                AnalogueInputNodeViewModel analogueInput =>
                    InputPinCatalog.ANAChannelInputPins[analogueInput.InputNumber - 1],
                IgnitionOnNodeViewModel => (byte)66,
                _ => (byte)0,
            };
            if (removedInputPin != 0 && _settings is not null)
            {
                foreach (var channel in _settings.ChannelsStaticData
                             .Where(channel => channel.InputControlPin == removedInputPin))
                {
                    // A removed IO node invalidates its scalar input binding.
                    DisconnectOutputChannel(channel, preserveInputValues: true);
                    mathChanged = true;
                }
            }

            Nodes.Remove(node);
        }

        if (removedLogicRules.Length != 0 || mathSynchronizationRequired)
        {
            // A failed synchronization only warns; the deletion itself still stands.
            if (!TrySynchronizeMappedMathOutputs(out var warning))
            {
                ShowAddNodeWarning(warning);
            }

            // While any output keeps a root logic node, the change is always reported as a math
            // change.
            mathChanged |= _outputRootLogicNodeByChannel.Count > 0;
        }

        SelectedNodes.Clear();
        SetSelectedConnection(null);
        if (_settings is not null)
        {
            RebuildConnections(_settings);
        }

        NotifyGraphChanged(mathChanged);
    }
}
