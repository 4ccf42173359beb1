/*
 * Exercises the I/O Flow editor through IoFlowGraphViewModel as MainWindowViewModel builds it,
 * checking that adding, wiring, removing and moving nodes both change the graph and write through
 * to the configuration's channels. Every window model in a test uses the same layout file in the
 * test's folder, so a second one restores the layout the first saved. Helpers create the model,
 * optionally from a prepared configuration, skip confirmation prompts, run add commands and find
 * output nodes by channel. Some tests show MainWindow and answer its dialogs through queued UI
 * jobs; the rest drive commands and ConnectNodes directly.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Cortex.Models;
using Cortex.Services;
using Cortex.ViewModels;
using Cortex.ViewModels.IoFlow;
using Cortex.Views;
using Xunit;

namespace Configurator.Tests;

/// <summary>
/// The I/O Flow editor's jobs, through the graph as the main window's view model builds it. Each
/// test keeps its layout store in its own temporary folder.
/// </summary>
public sealed class IoFlowGraphTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test starts with no saved layout.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("cortex-ioflow-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Each call builds a new store on the same path, so the later model reads what the earlier one
    /// wrote.
    /// </summary>
    private MainWindowViewModel CreateWindowModel(Action<DataStructures>? configure = null)
    {
        var store = new IoFlowGraphStore(Path.Combine(_folder, "ioflow-graph.json"));
        if (configure is null)
            return new MainWindowViewModel(store);
        // A new configuration comes with a new graph, filled from it.
        var vm = new MainWindowViewModel(store);
        var configuration = new DataStructures();
        configure(configuration);
        // Assigning Configuration, not editing the default one, is what rebuilds the graph from
        // the prepared data.
        vm.Configuration = configuration;
        return vm;
    }

    /// <summary>
    /// Replaces the prompt with one that always agrees, so remove and delete commands run without a
    /// dialog.
    /// </summary>
    private static IoFlowGraphViewModel Confirming(MainWindowViewModel vm)
    {
        vm.IoFlowGraph.ConfirmAction = (_, _, _, _) => Task.FromResult(true);
        return vm.IoFlowGraph;
    }

    /// <summary>
    /// Returns the last node of type T; if the command added nothing, that is an older node or Last
    /// throws.
    /// </summary>
    private static T Add<T>(IoFlowGraphViewModel graph, ICommand command) where T : IoFlowNodeViewModel
    {
        command.Execute(null);
        return graph.Nodes.OfType<T>().Last();
    }

    /// <summary>
    /// Single throws when no output node, or more than one, has that channel.
    /// </summary>
    private static OutputNodeViewModel Output(IoFlowGraphViewModel graph, int channel) =>
        graph.OutputNodes.Single(node => node.ChannelNumber == channel);

    [AvaloniaFact]
    public async Task AddsEachNodeKindAndRefusesASecondSingletonOrNoFreeChannel()
    {
        // A TX message and an enabled signal give the CAN TX and CAN input add commands something
        // to use.
        var graph = Confirming(CreateWindowModel(configuration =>
        {
            configuration.CustomCanMessagesStaticData[1].IsTx = true;
            configuration.CustomCanMessagesStaticData[1].Id = 0x120;
            configuration.CustomCanSignalsStaticData[0].IsEnabled = true;
        }));
        // A new graph starts with all 14 output channels, so no output can be added.
        Assert.Equal(14, graph.OutputNodes.Count);
        Assert.False(graph.CanAddOutputNode);
        graph.AddNextOutputNodeCommand.Execute(null);
        Assert.Equal("All output channels are already on the graph.", graph.AddNodeWarning);

        graph.SelectedNodes.Add(Output(graph, 5));
        await graph.RemoveSelectedNodesCommand.ExecuteAsync(null);
        Assert.True(graph.CanAddOutputNode);
        // Removing output 5 frees its channel, and the next add takes it back.
        Assert.Equal(5, Add<OutputNodeViewModel>(graph, graph.AddNextOutputNodeCommand).ChannelNumber);

        // Digital inputs are numbered from 1 in the order they are added.
        Assert.Equal(1, Add<DigitalInputNodeViewModel>(graph, graph.AddNextDigitalNodeCommand).InputNumber);
        Assert.Equal(2, Add<DigitalInputNodeViewModel>(graph, graph.AddNextDigitalNodeCommand).InputNumber);
        Assert.Equal(1, Add<AnalogueInputNodeViewModel>(graph, graph.AddNextAnalogueNodeCommand).InputNumber);
        Assert.True(Add<MathRuleNodeViewModel>(graph, graph.AddLogicNodeCommand).IsStandalone);
        Assert.Equal(OutputChannel.MathOperandType.CanSignal, Add<MathSourceNodeViewModel>(graph, graph.AddCanRxNodeCommand).OperandType);
        Assert.Equal(OutputChannel.MathOperandType.SystemValue, Add<MathSourceNodeViewModel>(graph, graph.AddSystemValueNodeCommand).OperandType);
        // The CAN TX node takes the only TX message, index 1, after which no more can be added.
        Assert.Equal(1, Add<CanTxNodeViewModel>(graph, graph.AddCanTxNodeCommand).MessageIndex);
        Assert.False(graph.CanAddCanTxNode);

        graph.AddCanInputNodeCommand.Execute(null);
        graph.AddCanInputNodeCommand.Execute(null);
        // The second add leaves a single CAN node.
        Assert.Single(graph.CanNodes);
        graph.AddIgnitionNodeCommand.Execute(null);
        // The first ignition node is added without a warning; only the second is refused.
        Assert.False(graph.HasAddNodeWarning);
        graph.AddIgnitionNodeCommand.Execute(null);
        Assert.Single(graph.IgnitionNodes);
        Assert.Equal("Only one ignition node is allowed.", graph.AddNodeWarning);

        // Every new node is shown on the selected canvas, each at its own place.
        var added = graph.Nodes.Where(node => node is not OutputNodeViewModel).ToList();
        Assert.All(graph.Nodes, node => Assert.Equal(graph.SelectedCanvas.Id, node.CanvasId));
        Assert.Equal(graph.Nodes.Count, graph.VisibleNodes.Count);
        // No two added nodes share a location.
        Assert.Equal(added.Count, added.Select(node => node.Location).Distinct().Count());
    }

    [AvaloniaFact]
    public void NewNodesSpawnInsideTheViewportTheViewReports()
    {
        var graph = CreateWindowModel().IoFlowGraph;
        // The origin and size describe the visible area; new nodes must land inside it.
        graph.SetSpawnViewport(new Point(5000, 3000), new Size(800, 600));
        var first = Add<DigitalInputNodeViewModel>(graph, graph.AddNextDigitalNodeCommand);
        var second = Add<DigitalInputNodeViewModel>(graph, graph.AddNextDigitalNodeCommand);
        Assert.All([first.Location, second.Location], location =>
            Assert.True(new Rect(5000, 3000, 800, 600).Contains(location)));
        // Consecutive nodes spawn apart even in the same viewport.
        Assert.NotEqual(first.Location, second.Location);
    }

    [AvaloniaFact]
    public async Task ConnectingAnInputSetsTheChannelPinAndDisconnectingClearsIt()
    {
        var vm = CreateWindowModel();
        var graph = vm.IoFlowGraph;
        var digital = Add<DigitalInputNodeViewModel>(graph, graph.AddNextDigitalNodeCommand);
        // Wiring digital input 1 into output 1 writes that input's pin as the channel's control
        // pin.
        await graph.ConnectNodes(digital, Output(graph, 1));
        Assert.Equal(InputPinCatalog.DIChannelInputPins[0], vm.Configuration.ChannelsStaticData[0].InputControlPin);
        var connection = Assert.Single(graph.Connections);
        Assert.Same(digital, connection.Source.Node);

        await graph.RemoveConnectionCommand.ExecuteAsync(connection);
        // Removing the wire sets the control pin back to 0.
        Assert.Equal(0, vm.Configuration.ChannelsStaticData[0].InputControlPin);
        Assert.Empty(graph.Connections);
    }

    [AvaloniaFact]
    public async Task RefusesAWrongTypeOrACycleWithAWarning()
    {
        // Channel index 1 is a MATH channel, so only a logic rule may drive it.
        var vm = CreateWindowModel(configuration => configuration.ChannelsStaticData[1].ChanType = OutputChannel.ChannelType.MATH);
        var graph = vm.IoFlowGraph;
        var digital = Add<DigitalInputNodeViewModel>(graph, graph.AddNextDigitalNodeCommand);
        await graph.ConnectNodes(digital, Output(graph, 2));
        Assert.Equal("Logic outputs can only connect to a logic rule.", graph.AddNodeWarning);
        // The refused connection writes nothing to the channel.
        Assert.Equal(0, vm.Configuration.ChannelsStaticData[1].InputControlPin);

        var rule = Add<MathRuleNodeViewModel>(graph, graph.AddLogicNodeCommand);
        // Output 1 feeds operand A of the rule, so wiring the rule back into output 1 would form a
        // loop.
        await graph.ConnectNodes(Output(graph, 1), rule, true);
        await graph.ConnectNodes(rule, Output(graph, 1));
        Assert.Equal("That connection is not supported by the selected rule or channel.", graph.AddNodeWarning);
        // The refusal leaves channel 0 as the Digital type it started with.
        Assert.Equal(OutputChannel.ChannelType.Digital, vm.Configuration.ChannelsStaticData[0].ChanType);
    }

    [AvaloniaFact]
    public void ShowingADigitalInputKeepsItsActiveLowPolarity()
    {
        var vm = CreateWindowModel(configuration =>
        {
            configuration.ChannelsStaticData[0].InputControlPin = InputPinCatalog.DIChannelInputPins[0];
            // Every digital input is active low before the graph is built.
            foreach (var input in configuration.DigitalInputsStaticData) input.IsActiveHigh = false;
        });
        var graph = vm.IoFlowGraph;
        Add<DigitalInputNodeViewModel>(graph, graph.AddNextDigitalNodeCommand);
        graph.RestoreAllNodesCommand.Execute(null);
        // Rebuilding all nodes and then applying the graph's own snapshot must not flip the
        // polarity.
        graph.ApplySnapshot(graph.CreateSnapshot());
        Assert.All(vm.Configuration.DigitalInputsStaticData, input => Assert.False(input.IsActiveHigh));
    }

    [AvaloniaFact]
    public void AThresholdEditClampsAfterTheInputRangeShrinks()
    {
        var vm = CreateWindowModel(configuration =>
        {
            var channel = configuration.ChannelsStaticData[0];
            (channel.ChanType, channel.InputControlPin, channel.OnThreshold, channel.OffThreshold) =
                (OutputChannel.ChannelType.Analogue, InputPinCatalog.ANAChannelInputPins[0], 100, 80);
            configuration.AnalogueInputsStaticData[0].ChanType = AnalogueInput.AnalogueChannelType.NTC;
        });
        var output = Output(vm.IoFlowGraph, 1);
        // The input switches from NTC to raw voltage, so the old thresholds of 100 and 80 no
        // longer fit its range.
        vm.Configuration.AnalogueInputsStaticData[0].ChanType = AnalogueInput.AnalogueChannelType.RawVoltage;
        output.OnThresholdValue = 3;
        output.OffThresholdValue = 2;
        // On is set again after Off so the final pair does not depend on how the first edit met
        // the old off threshold of 80.
        output.OnThresholdValue = 3;
        Assert.Equal((3f, 2f), (output.Channel.OnThreshold, output.Channel.OffThreshold));
    }

    [AvaloniaFact]
    public void ARuleOnADisabledCanSignalKeepsOneUnavailableSource()
    {
        var graph = CreateWindowModel(configuration =>
        {
            var channel = configuration.ChannelsStaticData[2];
            (channel.ChanType, channel.MathRuleCount) = (OutputChannel.ChannelType.MATH, 1);
            channel.MathRules[0].OperandAType = (byte)OutputChannel.MathOperandType.CanSignal;
        }).IoFlowGraph;
        graph.AutoArrangeNodesCommand.Execute(null);
        // Auto-arrange builds a single source node for that operand and marks it unavailable.
        Assert.False(Assert.Single(graph.MathSourceNodes).IsAvailable);
    }

    [AvaloniaFact]
    public async Task ALogicTreeFeedingAnOutputWritesItsMathRules()
    {
        var vm = CreateWindowModel();
        var graph = vm.IoFlowGraph;
        var first = Add<DigitalInputNodeViewModel>(graph, graph.AddNextDigitalNodeCommand);
        var second = Add<DigitalInputNodeViewModel>(graph, graph.AddNextDigitalNodeCommand);
        var inner = Add<MathRuleNodeViewModel>(graph, graph.AddLogicNodeCommand);
        var root = Add<MathRuleNodeViewModel>(graph, graph.AddLogicNodeCommand);
        root.Rule.Operation = (byte)OutputChannel.MathOperation.AND;
        // The inner rule takes the first input on A; the root takes the inner rule on A and the
        // second input on B.
        await graph.ConnectNodes(first, inner, true);
        await graph.ConnectNodes(inner, root, true);
        await graph.ConnectNodes(second, root, false);
        await graph.ConnectNodes(root, Output(graph, 3));

        var channel = vm.Configuration.ChannelsStaticData[2];
        Assert.Equal(OutputChannel.ChannelType.MATH, channel.ChanType);
        // Two rules are written: the inner one at index 0 and the root at index 1.
        Assert.Equal(2, channel.MathRuleCount);
        Assert.Equal(1, channel.MathRootRule);
        Assert.Equal((byte)OutputChannel.MathOperandType.DigitalInput, channel.MathRules[0].OperandAType);
        Assert.Equal((byte)OutputChannel.MathOperation.AND, channel.MathRules[1].Operation);
        // The root's A operand points at rule index 0, the inner rule.
        Assert.Equal((4, 0), (channel.MathRules[1].OperandAType, channel.MathRules[1].OperandAIndex));
        // The root's B operand points at index 1, the second digital input.
        Assert.Equal((5, 1), (channel.MathRules[1].OperandBType, channel.MathRules[1].OperandBIndex));

        // An edit on a node of the tree reaches the channel; one that makes a loop is undone.
        inner.Rule.Operation = (byte)OutputChannel.MathOperation.NOT;
        Assert.Equal((byte)OutputChannel.MathOperation.NOT, channel.MathRules[0].Operation);
        // Pointing the inner rule at the root closes a loop through both rules.
        inner.Rule.OperandAIndex = (byte)root.LogicNodeId;
        inner.Rule.OperandAType = (byte)OutputChannel.MathOperandType.Rule;
        Assert.Equal("The logic chain contains a cycle at Logic 1.", graph.AddNodeWarning);
        // The loop is undone by restoring the operand type, and the warning names the rule where
        // the cycle was found.
        Assert.Equal((byte)OutputChannel.MathOperandType.DigitalInput, inner.Rule.OperandAType);
    }

    [AvaloniaFact]
    public async Task DeletingSelectedNodesAsksInTheMainWindowAndClearsTheirWiring()
    {
        var vm = CreateWindowModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var graph = vm.IoFlowGraph;
        var digital = Add<DigitalInputNodeViewModel>(graph, graph.AddNextDigitalNodeCommand);
        await graph.ConnectNodes(digital, Output(graph, 1));
        graph.SelectedNodes.Add(digital);

        // Starts the removal, runs queued jobs so the dialog opens, clicks the named button, then
        // waits for the removal to end.
        async Task AnswerAsync(string button)
        {
            Task removal = graph.RemoveSelectedNodesCommand.ExecuteAsync(null);
            Dispatcher.UIThread.RunJobs();
            var dialog = Assert.IsType<ConfirmationDialogWindow>(Assert.Single(window.OwnedWindows));
            Assert.Equal("Remove node", dialog.Title);
            dialog.GetLogicalDescendants().OfType<Button>().Single(item => item.Name == button)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await removal;
        }

        // Cancel keeps the node and its wiring.
        await AnswerAsync("CancelButton");
        Assert.Contains(digital, graph.Nodes);
        await AnswerAsync("ConfirmButton");
        Assert.DoesNotContain(digital, graph.Nodes);
        // Confirming removes the node and clears the channel pin its wire had set.
        Assert.Equal(0, vm.Configuration.ChannelsStaticData[0].InputControlPin);
        Assert.Empty(graph.Connections);
    }

    [AvaloniaFact]
    public async Task DeletingAnOwnedRuleRenumbersTheRestAndDeletingTheRootTakesTheLogicOff()
    {
        // Channel index 2 holds three rules: rule 2 is the root and ANDs rules 0 and 1.
        var vm = CreateWindowModel(configuration =>
        {
            var channel = configuration.ChannelsStaticData[2];
            channel.ChanType = OutputChannel.ChannelType.MATH;
            channel.MathRuleCount = 3;
            channel.MathRootRule = 2;
            (channel.MathRules[0].OperandAType, channel.MathRules[1].OperandAType) = (5, 2);
            channel.MathRules[2].Operation = (byte)OutputChannel.MathOperation.AND;
            (channel.MathRules[2].OperandAType, channel.MathRules[2].OperandAIndex) = (4, 0);
            (channel.MathRules[2].OperandBType, channel.MathRules[2].OperandBIndex) = (4, 1);
        });
        var graph = Confirming(vm);
        var channel = vm.Configuration.ChannelsStaticData[2];
        Assert.Equal(3, graph.MathRuleNodes.Count);
        var rootPlace = graph.MathRuleNodes.Single(node => node.RuleIndex == 2).Location;

        // Rule 0 is owned by the channel, so removing it renumbers the rules after it.
        graph.SelectedNodes.Add(graph.MathRuleNodes.Single(node => node.RuleIndex == 0));
        await graph.RemoveSelectedNodesCommand.ExecuteAsync(null);
        // The old root becomes rule 1, and the count drops to two.
        Assert.Equal((2, 1), (channel.MathRuleCount, channel.MathRootRule));
        // The root's operand that pointed at the removed rule is cleared to type 0, index 0.
        Assert.Equal((0, 0), (channel.MathRules[1].OperandAType, channel.MathRules[1].OperandAIndex));
        // The operand that pointed at old rule 1 now points at its new index 0.
        Assert.Equal((4, 0), (channel.MathRules[1].OperandBType, channel.MathRules[1].OperandBIndex));
        // Renumbering keeps the root node where it was on the canvas.
        Assert.Equal(rootPlace, graph.MathRuleNodes.Single(node => node.RuleIndex == 1).Location);

        graph.SelectedNodes.Add(graph.MathRuleNodes.Single(node => node.RuleIndex == 1));
        await graph.RemoveSelectedNodesCommand.ExecuteAsync(null);
        // Removing the root takes the logic off the channel, which goes back to Digital.
        Assert.Equal(OutputChannel.ChannelType.Digital, channel.ChanType);
        Assert.Empty(graph.MathRuleNodes);
    }

    [AvaloniaFact]
    public async Task UndoRestoresAMoveAndAConnection()
    {
        var vm = CreateWindowModel();
        var graph = vm.IoFlowGraph;
        var digital = Add<DigitalInputNodeViewModel>(graph, graph.AddNextDigitalNodeCommand);
        var start = digital.Location;
        // Drag start and completion bracket the move, so it is recorded as one undo step.
        graph.ItemsDragStartedCommand.Execute(null);
        digital.Location = new Point(start.X + 100, start.Y + 50);
        graph.ItemsDragCompletedCommand.Execute(null);
        await graph.ConnectNodes(digital, Output(graph, 1));

        // Undo runs newest first: the connection goes first, which also clears the channel pin.
        await graph.UndoCommand.ExecuteAsync(null);
        Assert.Equal(0, vm.Configuration.ChannelsStaticData[0].InputControlPin);
        Assert.Empty(graph.Connections);
        await graph.UndoCommand.ExecuteAsync(null);
        Assert.Equal(start, digital.Location);
        // After the two undos nothing is left to undo.
        Assert.False(graph.CanUndo);
    }

    [AvaloniaFact]
    public async Task CanvasesAddUpToTheLimitRefuseDeletingAUsedOneAndMoveAConnectedGroup()
    {
        var graph = Confirming(CreateWindowModel());
        var digital = Add<DigitalInputNodeViewModel>(graph, graph.AddNextDigitalNodeCommand);
        await graph.ConnectNodes(digital, Output(graph, 1));
        var first = graph.SelectedCanvas;
        graph.AddCanvasCommand.Execute(null);
        var second = graph.SelectedCanvas;
        Assert.NotSame(first, second);
        // A new canvas is selected at once and shows none of the existing nodes.
        Assert.Empty(graph.VisibleNodes);
        while (graph.CanAddCanvas)
            graph.AddCanvasCommand.Execute(null);
        Assert.Equal(IoFlowGraphViewModel.MaximumCanvasCount, graph.Canvases.Count);
        graph.AddCanvasCommand.Execute(null);
        // Adds past the limit are refused with a warning that names the maximum.
        Assert.Equal("A maximum of 20 canvases is allowed.", graph.AddNodeWarning);

        // Canvas 1 holds nodes, so deleting it is refused and it stays in the list.
        graph.DeleteCanvasTabCommand.Execute(first);
        Assert.Contains(first, graph.Canvases);
        Assert.StartsWith("Cannot delete \"Canvas 1\" because it is not empty.", graph.AddNodeWarning);
        // The last canvas is empty, so it can be deleted.
        graph.DeleteCanvasTabCommand.Execute(graph.Canvases.Last());
        Assert.Equal(IoFlowGraphViewModel.MaximumCanvasCount - 1, graph.Canvases.Count);

        // The output wired to the selected input goes along.
        graph.SelectedCanvas = first;
        graph.SelectedNodes.Add(digital);
        // Output 1 is wired to the selected input, so it moves to the second canvas as well.
        await graph.MoveSelectedNodesToCanvasCommand.ExecuteAsync(second);
        Assert.Equal((second.Id, second.Id), (digital.CanvasId, Output(graph, 1).CanvasId));
        Assert.DoesNotContain(digital, graph.VisibleNodes);
    }

    [AvaloniaFact]
    public async Task AutoArrangePutsSourcesLeftOfOutputsAndRestoreAllRebuildsTheNodes()
    {
        var graph = Confirming(CreateWindowModel());
        var digital = Add<DigitalInputNodeViewModel>(graph, graph.AddNextDigitalNodeCommand);
        var rule = Add<MathRuleNodeViewModel>(graph, graph.AddLogicNodeCommand);
        await graph.ConnectNodes(digital, rule, true);
        await graph.ConnectNodes(rule, Output(graph, 2));
        graph.AutoArrangeNodesCommand.Execute(null);
        // Sources sit left of the rule and the rule left of the output it drives.
        Assert.True(digital.Location.X < rule.Location.X && rule.Location.X < Output(graph, 2).Location.X);
        // Nodes sharing a column never share a row.
        Assert.All(graph.Nodes.GroupBy(node => node.Location.X), column =>
            Assert.Equal(column.Count(), column.Select(node => node.Location.Y).Distinct().Count()));

        graph.SelectedNodes.Add(Output(graph, 7));
        await graph.RemoveSelectedNodesCommand.ExecuteAsync(null);
        Assert.Equal(13, graph.OutputNodes.Count);
        // Restoring all nodes brings back output 7, and the existing connection is kept.
        graph.RestoreAllNodesCommand.Execute(null);
        Assert.Equal(14, graph.OutputNodes.Count);
        Assert.Contains(graph.Connections, connection => connection.Target.Node == Output(graph, 2));
    }

    [AvaloniaFact]
    public void TheLayoutIsSavedOnEachChangeAndRestoredAtStart()
    {
        var graph = CreateWindowModel().IoFlowGraph;
        var analogue = Add<AnalogueInputNodeViewModel>(graph, graph.AddNextAnalogueNodeCommand);
        graph.AddCanvasCommand.Execute(null);
        graph.SelectedCanvas = graph.Canvases[0];
        graph.ItemsDragStartedCommand.Execute(null);
        // The move sits between drag start and completion, which is when the layout is written.
        Output(graph, 4).Location = new Point(2000, 900);
        graph.ItemsDragCompletedCommand.Execute(null);

        // A new model on the same layout file restores the moved output, the added node and both
        // canvases.
        var restored = CreateWindowModel().IoFlowGraph;
        Assert.Equal(new Point(2000, 900), Output(restored, 4).Location);
        Assert.Equal(analogue.Location, restored.AnalogueNodes.Single().Location);
        Assert.Equal(2, restored.Canvases.Count);
    }

    [AvaloniaFact]
    public async Task AConfigurationFileCarriesTheGraph()
    {
        var vm = CreateWindowModel();
        var graph = vm.IoFlowGraph;
        var digital = Add<DigitalInputNodeViewModel>(graph, graph.AddNextDigitalNodeCommand);
        var rule = Add<MathRuleNodeViewModel>(graph, graph.AddLogicNodeCommand);
        rule.Rule.Operation = (byte)OutputChannel.MathOperation.NOT;
        await graph.ConnectNodes(digital, rule, true);
        await graph.ConnectNodes(rule, Output(graph, 6));
        graph.AddCanvasCommand.Execute(null);
        graph.Canvases[1].Name = "Lights";
        string path = Path.Combine(_folder, "graph.pdm");
        // The graph layout and canvas names travel inside the saved .pdm file.
        Assert.True(vm.SaveConfiguration(path));

        var opened = CreateWindowModel();
        // The file is opened by a second model, so the graph can only come from the file.
        Assert.True(opened.OpenConfiguration(path));
        var reopened = opened.IoFlowGraph;
        var reopenedRule = reopened.MathRuleNodes.Single(node => node.IsStandalone);
        Assert.Equal((byte)OutputChannel.MathOperation.NOT, reopenedRule.Rule.Operation);
        Assert.Equal(rule.Location, reopenedRule.Location);
        Assert.Contains(reopened.Connections, connection => connection.Source.Node == reopenedRule && connection.Target.Node == Output(reopened, 6));
        Assert.Equal(["Canvas 1", "Lights"], reopened.Canvases.Select(canvas => canvas.Name));
        // A freshly opened file starts with an empty undo history.
        Assert.False(reopened.CanUndo);
    }
}
