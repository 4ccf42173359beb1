/*
 * Drives the main window headlessly to check the Settings tab. Each test builds a fresh
 * MainWindowViewModel over a temporary layout file, shows the window, selects the Settings tab and
 * pumps the dispatcher before querying the visual tree. Tests act either through view-model and
 * control commands (adding nodes, canvases, connections) or through simulated mouse and key input.
 * They then call Settle so bindings, layout and rendering catch up before asserting on controls
 * found by name. Dispose closes the window, drains posted work and deletes the layout file, so
 * each test starts with its own layout file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Cortex.Services;
using Cortex.ViewModels;
using Cortex.ViewModels.IoFlow;
using Cortex.Views;
using Nodify.Avalonia;
using Nodify.Avalonia.Connections;
using Xunit;

namespace Configurator.Tests;

/// <summary>
/// The Settings tab (IoFlow and CAN Messages) in the main window, as the program opens it.
/// </summary>
public class IoFlowViewTests : IDisposable
{
    /// <summary>
    /// A unique file name per test instance keeps the graph store's layout apart from the user's
    /// and from other tests; Dispose deletes it.
    /// </summary>
    private readonly string _layoutPath = Path.Combine(Path.GetTempPath(), $"ioflow-view-{Guid.NewGuid():N}.json");

    /// <summary>
    /// Kept so Dispose can close the window that OpenSettingsTab opened; it stays null when a test
    /// never opens one.
    /// </summary>
    private MainWindow? _window;

    public void Dispose()
    {
        // The node cards' charts hand each redraw to a pool thread about 50 ms after a change, and
        // that thread posts it to the UI thread. Close the window and let those posts land now:
        // one that lands while the next test sets up its UI thread takes that thread's place.
        _window?.Close();
        // Pumps jobs for about 300 ms in 10 ms steps, well past the roughly 50 ms chart delay, so
        // late posts run here and not in the next test.
        for (var end = DateTime.UtcNow.AddMilliseconds(300); DateTime.UtcNow < end; Thread.Sleep(10))
            Dispatcher.UIThread.RunJobs();
        // File.Delete does not throw when the store never wrote the file.
        File.Delete(_layoutPath);
    }

    /// <summary>
    /// Returns the window, its view model and the single IoFlowTabView inside it. The view is
    /// looked up after Settle so the selected tab's content has been created and laid out.
    /// </summary>
    private (MainWindow Window, MainWindowViewModel State, IoFlowTabView View) OpenSettingsTab()
    {
        var state = new MainWindowViewModel(new IoFlowGraphStore(_layoutPath));
        // The fixed 1400x900 size gives the editor and minimap real bounds for the tests that
        // click at computed points.
        var window = _window = new MainWindow { DataContext = state, Width = 1400, Height = 900 };
        window.Show();
        var tabs = window.FindControl<TabControl>("MainTabs")!;
        // Single throws unless exactly one tab hosts a SettingsTabView.
        tabs.SelectedItem = tabs.Items.OfType<TabItem>().Single(tab => tab.Content is SettingsTabView);
        Settle();
        return (window, state, window.GetVisualDescendants().OfType<IoFlowTabView>().Single());
    }

    /// <summary>
    /// Runs queued UI jobs, forces one render tick so layout and render-driven updates happen, then
    /// runs the jobs that tick posted. Every test calls it after each change it makes.
    /// </summary>
    private static void Settle()
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    private static T Named<T>(IoFlowTabView view, string name) where T : Control => view.FindControl<T>(name)!;

    /// <summary>
    /// Gathers the Text of every TextBlock under root, so tests can check what a panel or grid
    /// displays.
    /// </summary>
    private static IEnumerable<string?> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text);

    /// <summary>
    /// Executes the editor's connection-completed command with a (source, target) tuple, then
    /// settles so the Connection visual exists before the test looks for it.
    /// </summary>
    private static void Wire(IoFlowTabView view, IoFlowConnectorEndpoint source, IoFlowConnectorEndpoint target)
    {
        Named<NodifyEditor>(view, "IoFlowEditor").ConnectionCompletedCommand!.Execute((source, target));
        Settle();
    }

    [AvaloniaFact]
    public void IoFlow_tab_shows_the_graph_nodes_as_cards_at_their_locations()
    {
        var (_, state, view) = OpenSettingsTab();
        var editor = Named<NodifyEditor>(view, "IoFlowEditor");
        var nodes = state.IoFlowGraph.VisibleNodes;
        Assert.NotEmpty(nodes);

        // Moves one node to a known point, so the test can check that container locations follow
        // the view model after Settle.
        nodes[0].Location = new Point(420, 180);
        Settle();

        var containers = editor.ItemContainers.ToList();
        Assert.Equal(nodes.Count, containers.Count);
        Assert.All(containers, container =>
        {
            // Each container's Location must match its node view model's, and each container must
            // hold exactly one card.
            Assert.Equal(((IoFlowNodeViewModel)container.DataContext!).Location, container.Location);
            Assert.Single(container.GetVisualDescendants().OfType<IoFlowNodeCard>());
        });
        Assert.Contains(new Point(420, 180), containers.Select(container => container.Location));
        // A positive height shows that the card's measured size was written back to the view
        // model.
        Assert.True(nodes[0].MeasuredSize.Height > 0);
    }

    [AvaloniaFact]
    public void Right_click_canvas_menu_adds_a_node_card()
    {
        var (window, state, view) = OpenSettingsTab();
        var surface = Named<Border>(view, "IoFlowSurfaceBorder");
        // Counted before the click so the assertion checks the increase, whatever number of nodes
        // the graph starts with.
        int before = view.GetVisualDescendants().OfType<IoFlowNodeCard>().Count();
        // Headless mouse input takes window coordinates, so the point (40, 40) in the editor is
        // translated into the window.
        var click = Named<NodifyEditor>(view, "IoFlowEditor").TranslatePoint(new Point(40, 40), window)!.Value;
        window.MouseDown(click, MouseButton.Right);
        window.MouseUp(click, MouseButton.Right);
        // A right click on the editor opens the ContextMenu attached to the surrounding border.
        Assert.True(surface.ContextMenu!.IsOpen);

        var item = surface.ContextMenu.Items.OfType<MenuItem>().Single(menu => (string?)menu.Header == "Add logic rule node");
        // Runs the menu item's command with its parameter instead of clicking the item.
        item.Command!.Execute(item.CommandParameter);
        surface.ContextMenu.Close();
        Settle();

        // Exactly one MathRuleNodeViewModel must exist, so the "Add logic rule node" entry creates
        // that type.
        Assert.Single(state.IoFlowGraph.VisibleNodes.OfType<MathRuleNodeViewModel>());
        Assert.Equal(before + 1, view.GetVisualDescendants().OfType<IoFlowNodeCard>().Count());
    }

    /// <summary>
    /// Each case looks up an add command by property name and runs it. The test then checks that
    /// the properties panel shows the new node's title and a text specific to that node type.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("AddNextDigitalNodeCommand", "Digital input channel")]
    [InlineData("AddNextAnalogueNodeCommand", "Analogue input channel")]
    [InlineData("AddCanInputNodeCommand", "For Custom CAN logic rule inputs, add decoded CAN RX signal nodes.")]
    [InlineData("AddIgnitionNodeCommand", "Ignition input source. Connect this node to output channels.")]
    [InlineData("AddCanTxNodeCommand", "Period (ms)")]
    [InlineData("AddSystemValueNodeCommand", "Source assignment")]
    [InlineData("AddLogicNodeCommand", "Operation")]
    [InlineData("AddNextOutputNodeCommand", "Input channel type")]
    public void Selecting_a_node_shows_its_properties_panel(string addCommand, string panelText)
    {
        var (_, state, view) = OpenSettingsTab();
        var graph = state.IoFlowGraph;
        var message = state.Configuration.CustomCanMessagesStaticData[0];
        (message.Id, message.IsTx, message.IsEnabled) = (0x123, true, true);
        graph.Nodes.Remove(graph.Nodes.OfType<OutputNodeViewModel>().First());
        // Snapshotting before the add lets Except find exactly the nodes the command created.
        var before = graph.Nodes.ToList();

        // Reflection turns the InlineData name into the graph's ICommand property; a misspelt name
        // fails on the null returned by GetProperty.
        var command = (System.Windows.Input.ICommand)graph.GetType().GetProperty(addCommand)!.GetValue(graph)!;
        command.Execute(null);
        Settle();
        // Assert.Single on the difference requires the command to add exactly one node.
        var added = Assert.Single(graph.Nodes.Except(before));
        // Clearing first leaves the new node as the only selection, which the panel must take as
        // its content.
        graph.SelectedNodes.Clear();
        graph.SelectedNodes.Add(added);
        Settle();

        var panel = Named<ContentControl>(view, "IoFlowNodeProperties");
        Assert.Same(added, panel.Content);
        Assert.Contains(added.Title, Texts(panel));
        Assert.Contains(panelText, Texts(panel));
    }

    [AvaloniaFact]
    public void Wiring_two_connectors_draws_a_connection_and_ctrl_z_undoes_it()
    {
        var (_, state, view) = OpenSettingsTab();
        var graph = state.IoFlowGraph;
        graph.AddNextDigitalNodeCommand.Execute(null);
        Settle();
        var source = graph.Nodes.OfType<DigitalInputNodeViewModel>().Single();
        var target = graph.Nodes.OfType<OutputNodeViewModel>().First();

        Wire(view, source.OutputConnector, target.InputConnector);

        var line = Assert.Single(view.GetVisualDescendants().OfType<Connection>());
        // The line's ends must equal the connectors' Anchor points. NotEqual(default) ensures the
        // anchor was computed and not left at (0, 0).
        Assert.Equal(source.OutputConnector.Anchor, line.Source);
        Assert.Equal(target.InputConnector.Anchor, line.Target);
        Assert.NotEqual(default, line.Source);

        // A Ctrl+Z key-down raised on the view must undo the wiring, removing the connection from
        // both the graph and the visuals.
        view.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Z, KeyModifiers = KeyModifiers.Control });
        Settle();

        Assert.Empty(graph.Connections);
        Assert.Empty(view.GetVisualDescendants().OfType<Connection>());
    }

    [AvaloniaFact]
    public void A_canvas_tab_is_added_renamed_and_deleted()
    {
        var (_, state, view) = OpenSettingsTab();
        var graph = state.IoFlowGraph;
        // Recorded before the canvas is added, so the end of the test can check that deleting a
        // canvas moves no node.
        var locations = graph.Nodes.Select(node => node.Location).ToList();

        Named<Button>(view, "IoFlowAddCanvasTab").Command!.Execute(null);
        Settle();
        // Skip(1) leaves every canvas after the first, and Single requires the button to have
        // added exactly one.
        var canvas = Assert.Single(graph.Canvases.Skip(1));
        // The header grid with class canvasTabHeader bound to the new canvas holds both its
        // context menu and its inline rename TextBox.
        var header = Named<TabStrip>(view, "IoFlowCanvasTabs").GetVisualDescendants().OfType<Grid>()
            .Single(grid => grid.Classes.Contains("canvasTabHeader") && grid.DataContext == canvas);

        var rename = header.ContextMenu!.Items.OfType<MenuItem>().Single(item => (string?)item.Header == "Rename");
        // Raises Click and does not run a command, so the Rename item's click handling is what
        // shows the TextBox.
        rename.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Settle();
        var editor = header.Children.OfType<TextBox>().Single();
        Assert.True(editor.IsVisible);
        editor.Text = "Pumps";
        // Enter must commit the edited text to canvas.Name and hide the TextBox again.
        editor.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Settle();
        Assert.Equal("Pumps", canvas.Name);
        Assert.False(editor.IsVisible);
        Assert.Contains("Pumps", Texts(header));

        header.ContextMenu.Open(header);
        var delete = header.ContextMenu.Items.OfType<MenuItem>().Single(item => (string?)item.Header == "Delete");
        delete.Command!.Execute(delete.CommandParameter);
        Settle();
        Assert.DoesNotContain(canvas, graph.Canvases);
        // The comparison is in order, so every node must keep its exact location after the canvas
        // is deleted.
        Assert.Equal(locations, graph.Nodes.Select(node => node.Location));
    }

    [AvaloniaFact]
    public void Clicking_the_minimap_pans_the_editor()
    {
        var (window, _, view) = OpenSettingsTab();
        var editor = Named<NodifyEditor>(view, "IoFlowEditor");
        var minimap = Named<IoFlowMinimap>(view, "IoFlowMinimap");
        // The minimap must be bound to this editor, or clicking it could not pan the editor.
        Assert.Same(editor, minimap.Editor);
        var before = editor.ViewportLocation;

        // Picks a point 5 px inside the minimap's bottom-right corner, in window coordinates. A
        // press, a 10 px drag and a release there must change the editor's ViewportLocation.
        var point = minimap.TranslatePoint(new Point(minimap.Bounds.Width - 5, minimap.Bounds.Height - 5), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseMove(point - new Vector(10, 10));
        window.MouseUp(point - new Vector(10, 10), MouseButton.Left);
        Settle();

        Assert.NotEqual(before, editor.ViewportLocation);
    }

    [AvaloniaFact]
    public void Can_messages_tab_lists_the_configured_messages_and_signals()
    {
        var (window, state, _) = OpenSettingsTab();
        // Names set on the first entries of the static data lists must appear as cell text once
        // the grids are shown.
        state.Configuration.CustomCanMessagesStaticData[0].Name = "EngineData";
        state.Configuration.CustomCanSignalsStaticData[0].Name = "EngineRpm";
        var tabs = window.GetVisualDescendants().OfType<TabControl>().Single(tab => tab.Name == "SettingsTabs");
        // Index 1 selects the CAN Messages page of the inner SettingsTabs control.
        tabs.SelectedIndex = 1;
        Settle();

        var grids = window.GetVisualDescendants().OfType<DataGrid>().ToList();
        Assert.Contains("EngineData", Texts(grids.Single(grid => grid.Name == "CanMessagesGrid")));
        Assert.Contains("EngineRpm", Texts(grids.Single(grid => grid.Name == "CanSignalsGrid")));
    }
}
