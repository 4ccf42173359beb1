using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Cortex.Controls;
using Cortex.ViewModels.IoFlow;
using Nodify.Avalonia;
using Nodify.Avalonia.Connections;

namespace Cortex.Views;

/// <summary>
/// I/O Flow tab surface: canvas tabs, the node editor with its context menu, the node
/// properties panel and the canvas preview.
/// </summary>
public partial class IoFlowTabView : UserControl
{
    /// <summary>
    /// Builds the whole view in code. The name scope is attached and completed only after the
    /// layout exists, because every Build method registers its named controls into it. Complete
    /// must stay last, since a completed scope takes no further registrations. The key handler
    /// listens on Direct and Bubble, so key presses from any child reach it unless a child has
    /// already handled them.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        AddHandler(KeyDownEvent, OnIoFlowUndoKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddIoFlowStyles();
        Content = BuildIoFlowLayout(nameScope);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// argb is 0xAARRGGBB, so 0x00FFFFFF is fully transparent and a 0xFF prefix is opaque. An
    /// immutable brush can be shared by many setters and controls.
    /// </summary>
    private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

    private void AddIoFlowStyles()
    {
        // Canvas tab strip.
        Styles.Add(new Style(x => x.Name("IoFlowCanvasTabs").Descendant().OfType<TabStripItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 14d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 5, 12, 5)),
                new Setter(Layoutable.MinHeightProperty, 32d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 2, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6, 6, 0, 0)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 0)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0x00FFFFFF)),
                new Setter(TemplatedControl.BackgroundProperty, Solid(0x00FFFFFF)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFA99BC2)),
            },
        });
        // Hover and pressed looks are set on the template's PART_LayoutRoot border rather than on
        // the item, so they land on the element the tab template paints. TextElement.Foreground
        // set there flows to the header text inside it.
        Styles.Add(new Style(x => x.Name("IoFlowCanvasTabs").Descendant().OfType<TabStripItem>()
            .Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Solid(0xFF1B1E24)),
                new Setter(Border.BorderBrushProperty, Solid(0xFF443553)),
                new Setter(TextElement.ForegroundProperty, Solid(0xFFF0E7FF)),
            },
        });
        Styles.Add(new Style(x => x.Name("IoFlowCanvasTabs").Descendant().OfType<TabStripItem>()
            .Class(":pressed").Template().OfType<Border>().Name("PART_LayoutRoot"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Solid(0xFF1B1E24)),
                new Setter(Border.BorderBrushProperty, Solid(0xFF443553)),
                new Setter(TextElement.ForegroundProperty, Solid(0xFFF0E7FF)),
            },
        });
        Styles.Add(new Style(x => x.Name("IoFlowCanvasTabs").Descendant().OfType<TabStripItem>().Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF1B1E24)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF443553)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFF0E7FF)),
            },
        });
        // Avalonia gives later-added styles precedence, so these selected-and-hover and
        // selected-and-pressed rules must stay after the plain hover and pressed rules above to
        // win on a selected tab.
        Styles.Add(new Style(x => x.Name("IoFlowCanvasTabs").Descendant().OfType<TabStripItem>()
            .Class(":selected").Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Solid(0xFF1B1E24)),
            },
        });
        Styles.Add(new Style(x => x.Name("IoFlowCanvasTabs").Descendant().OfType<TabStripItem>()
            .Class(":selected").Class(":pressed").Template().OfType<Border>().Name("PART_LayoutRoot"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Solid(0xFF1B1E24)),
            },
        });
        // Moves the selected tab's PART_SelectedPipe to the top edge. The negative margins widen
        // it 6 past each side and lift it 4 above its slot.
        Styles.Add(new Style(x => x.Name("IoFlowCanvasTabs").Descendant().OfType<TabStripItem>()
            .Class(":selected").Template().OfType<Border>().Name("PART_SelectedPipe"))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Layoutable.MarginProperty, new Thickness(-6, -4, -6, 0)),
                new Setter(Border.BackgroundProperty, Solid(0xFFC8A7FF)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Name("IoFlowAddCanvasTab"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0x00FFFFFF)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFA99BC2)),
                new Setter(TemplatedControl.FontSizeProperty, 16d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 2, 10, 2)),
                new Setter(Layoutable.MinHeightProperty, 28d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(4, 0, 0, 1)),
            },
        });

        // Node cards.
        Styles.Add(new Style(x => x.OfType<Border>().Class("ioFlowNode"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(2)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Decorator.PaddingProperty, new Thickness(12)),
                new Setter(Layoutable.MinWidthProperty, 260d),
                new Setter(Layoutable.MaxWidthProperty, 340d),
                new Setter(Border.BackgroundProperty, Solid(0xFF221C34)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 6 16 0 #33000000")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("mathRuleResult"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Solid(0xFF2A1F3E)),
                new Setter(Border.BorderBrushProperty, Solid(0xFF5A4A78)),
            },
        });

        // Segmented choice lists.
        Styles.Add(new Style(x => x.OfType<Border>().Class("segmentedTrack"))
        {
            Setters =
            {
                new Setter(Decorator.PaddingProperty, new Thickness(3)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Border.BorderBrushProperty, Solid(0xFF443553)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.BackgroundProperty, Solid(0x33000000)),
            },
        });
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("segmentedChoice"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            },
        });
        // The item template is replaced by BuildSegmentedChoiceItemTemplate, so the state rules
        // below set Background, BorderBrush and Foreground on the item itself. The 120 ms brush
        // transition animates those Background changes.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("segmentedChoice").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(1, 0, 1, 0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6, 12, 6)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0x00FFFFFF)),
                new Setter(TemplatedControl.BackgroundProperty, Solid(0x00FFFFFF)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFA99BC2)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<ListBoxItem>(BuildSegmentedChoiceItemTemplate)),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition
                    {
                        Property = TemplatedControl.BackgroundProperty,
                        Duration = TimeSpan.FromMilliseconds(120),
                    },
                }),
            },
        });
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("segmentedChoice").Descendant().OfType<ListBoxItem>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0x18FFFFFF)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFF0E7FF)),
            },
        });
        // Comes after the hover rule, so a selected item under the pointer keeps the selected
        // gradient and foreground.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("segmentedChoice").Descendant().OfType<ListBoxItem>().Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromUInt32(0xFF5A4280), 0),
                        new GradientStop(Color.FromUInt32(0xFF443061), 1),
                    },
                }),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0x88C8A7FF)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFF0E7FF)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            },
        });

        // Properties panel.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("ioFlowFieldLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.ForegroundProperty, Solid(0xFFD0C3E8)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("settingGroup"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Solid(0x0DFFFFFF)),
                new Setter(Border.BorderBrushProperty, Solid(0x1FC8A7FF)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(10, 8, 10, 8)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("ioFlowProperties").Child().OfType<StackPanel>())
        {
            Setters =
            {
                new Setter(StackPanel.SpacingProperty, 10d),
            },
        });
        Styles.Add(new Style(x => x.Name("IoFlowPropertiesPanel").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            },
        });
        // Is<> also matches subclasses, so every templated control in the panel, such as text
        // boxes and combo boxes, gets size 14. OfType<> would match only the exact
        // TemplatedControl type.
        Styles.Add(new Style(x => x.Name("IoFlowPropertiesPanel").Descendant().Is<TemplatedControl>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 14d),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("nodePropertiesTitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 20d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("retryCountGroup"))
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 0),
                new Setter(Grid.ColumnSpanProperty, 2),
            },
        });
        // A group carrying both classes matches both rules. This later rule wins and moves the
        // group into column 1 alone, instead of spanning columns 0 and 1.
        Styles.Add(new Style(x => x.OfType<Border>().Class("retryCountGroup").Class("withDuty"))
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 1),
                new Setter(Grid.ColumnSpanProperty, 1),
            },
        });
        // Only direct SliderValueEditor children of a sliderWithValue grid move to column 1,
        // beside the slider. A min width of 44 keeps the value box from shrinking further.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("sliderWithValue").Child().OfType<SliderValueEditor>())
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 1),
                new Setter(Layoutable.MinWidthProperty, 44d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        Styles.Add(new Style(x => x.Name("IoFlowSurfaceBorder").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14d),
            },
        });

        // Connectors and connections.
        Styles.Add(new Style(x => x.Is<Connector>().Class("ioFlowConnector"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 10d),
                new Setter(Layoutable.HeightProperty, 24d),
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF2C2238)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF544060)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<Connector>(BuildConnectorTemplate)),
            },
        });
        Styles.Add(new Style(x => x.Is<Connector>().Class("ioFlowConnector").Class(":isconnected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF463452)),
            },
        });
        // Placed after :isconnected, so hover and drag-over highlighting win on a connector that
        // is already connected.
        Styles.Add(new Style(x => x.Is<Connector>().Class("ioFlowConnector").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF68517F)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF9377B0)),
            },
        });
        Styles.Add(new Style(x => x.Is<Connector>().Class("ioFlowConnector").Class(":isoverelement"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF68517F)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF9377B0)),
            },
        });
        Styles.Add(new Style(x => x.OfType<PendingConnection>())
        {
            Setters =
            {
                new Setter(PendingConnection.StrokeProperty, Solid(0xFF9580AD)),
                new Setter(PendingConnection.StrokeThicknessProperty, 4d),
            },
        });

        // Item containers: the node card draws its own chrome, including the selection shadow.
        Styles.Add(new Style(x => x.OfType<ItemContainer>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0x00000000)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
            },
        });
        // A selected container is cleared again, because the plain rule above doesn't override
        // styles that target the selected state.
        Styles.Add(new Style(x => x.OfType<ItemContainer>().PropertyEquals(ItemContainer.IsSelectedProperty, true))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0x00000000)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
            },
        });
        // The selected card's shadow depends on both the editor zoom and the node's BorderHex, and
        // the MultiBinding recomputes it when either changes. ViewportZoom comes from the nearest
        // NodifyEditor ancestor. BorderHex resolves on the card's own DataContext, the node view
        // model.
        Styles.Add(new Style(x => x.OfType<ItemContainer>().PropertyEquals(ItemContainer.IsSelectedProperty, true)
            .Descendant().OfType<Border>().Class("ioFlowNode"))
        {
            Setters =
            {
                new Setter(Border.BoxShadowProperty, new MultiBinding
                {
                    Converter = NodeSelectionShadowConverter,
                    Bindings =
                    {
                        new Binding("ViewportZoom")
                        {
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                            {
                                AncestorType = typeof(NodifyEditor),
                            },
                        },
                        new Binding("BorderHex"),
                    },
                }),
            },
        });
    }

    private Control BuildIoFlowLayout(INameScope nameScope)
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(5),
        };

        // Header with hints, toolbar and warnings.
        var headerPanel = new StackPanel { Spacing = 8 };
        headerPanel.Children.Add(new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Text = "I/O Flow",
        });
        headerPanel.Children.Add(new TextBlock
        {
            Foreground = Solid(0xFFD0C3E8),
            TextWrapping = TextWrapping.Wrap,
            Text = "Right-click the canvas for add/import/remove/arrange actions. Drag between connection ports to wire nodes. Ctrl+Z for undo.",
        });
        headerPanel.Children.Add(CreateWarningBanner("IoFlowGraph.HasAddNodeWarning", "IoFlowGraph.AddNodeWarning"));

        var autoArrangeButton = new Button { Content = "Auto arrange" };
        autoArrangeButton.Bind(Button.CommandProperty, new Binding("IoFlowGraph.AutoArrangeNodesCommand"));
        ToolTip.SetTip(autoArrangeButton, "Automatically repositions nodes into a clean layout grouped by connected sources.");

        var undoButton = new Button { Name = "IoFlowUndoButton" };
        // In a code-built tree, setting Name alone doesn't add the control to the scope. Each
        // named control is registered explicitly so it can be found by name.
        nameScope.Register("IoFlowUndoButton", undoButton);
        undoButton.Content = "Undo";
        undoButton.Bind(Button.CommandProperty, new Binding("IoFlowGraph.UndoCommand"));
        ToolTip.SetTip(undoButton, "Undo the last node move, auto arrange, or connection change (Ctrl+Z). Up to 10 actions are retained.");

        var actionPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actionPanel.Children.Add(autoArrangeButton);
        actionPanel.Children.Add(undoButton);
        headerPanel.Children.Add(actionPanel);
        // These paths resolve against the view's own DataContext, not against IoFlowGraph.
        headerPanel.Children.Add(CreateWarningBanner("HasIoFlowControllerMismatchWarning", "IoFlowControllerMismatchWarning"));

        var header = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(10),
            BorderBrush = Solid(0xFF443553),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0xFF141722), 0),
                    new GradientStop(Color.FromUInt32(0xFF221C34), 0.5),
                    new GradientStop(Color.FromUInt32(0xFF302042), 1),
                },
            },
            Child = headerPanel,
        };
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // Body: canvas | splitter | side panels.
        var body = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 320 },
                new ColumnDefinition { Width = new GridLength(8, GridUnitType.Pixel) },
                new ColumnDefinition { Width = new GridLength(480, GridUnitType.Pixel), MinWidth = 380 },
            },
        };
        Grid.SetRow(body, 1);
        root.Children.Add(body);

        // The canvas frame must be built before the side panels. BuildSidePanels looks the editor
        // up by name to bind the minimap, and that lookup returns null if the editor isn't
        // registered yet.
        body.Children.Add(BuildCanvasFrame(nameScope));

        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1);
        body.Children.Add(splitter);

        body.Children.Add(BuildSidePanels(nameScope));

        return root;
    }

    private Control BuildCanvasFrame(INameScope nameScope)
    {
        // Canvas tab bar.
        var tabStrip = new TabStrip { Name = "IoFlowCanvasTabs" };
        nameScope.Register("IoFlowCanvasTabs", tabStrip);
        tabStrip.Bind(ItemsControl.ItemsSourceProperty, new Binding("IoFlowGraph.Canvases"));
        // Two-way, so clicking a tab sets SelectedCanvas, and a view-model change to
        // SelectedCanvas selects its tab.
        tabStrip.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding("IoFlowGraph.SelectedCanvas") { Mode = BindingMode.TwoWay });
        tabStrip.ItemTemplate = new FuncDataTemplate<IoFlowCanvasViewModel>(BuildCanvasTabTemplate);

        var addCanvasButton = new Button { Name = "IoFlowAddCanvasTab" };
        nameScope.Register("IoFlowAddCanvasTab", addCanvasButton);
        addCanvasButton.Content = "+";
        addCanvasButton.Bind(Button.CommandProperty, new Binding("IoFlowGraph.AddCanvasCommand"));
        // With a command bound, the button is enabled only when CanAddCanvas is true and the
        // command can also execute.
        addCanvasButton.Bind(InputElement.IsEnabledProperty, new Binding("IoFlowGraph.CanAddCanvas"));
        ToolTip.SetTip(addCanvasButton, "Add a canvas (up to 20).");
        AutomationProperties.SetName(addCanvasButton, "Add canvas");

        var tabPanel = new StackPanel { Orientation = Orientation.Horizontal };
        tabPanel.Children.Add(tabStrip);
        tabPanel.Children.Add(addCanvasButton);

        var tabBar = new ScrollViewer { Name = "IoFlowCanvasTabBar" };
        nameScope.Register("IoFlowCanvasTabBar", tabBar);
        Grid.SetRow(tabBar, 0);
        // The -1 bottom margin and ZIndex 1 let the tab bar overlap the surface's 1-pixel top
        // border. A tab drawn with no bottom border (1,1,1,0) then sits over that line instead of
        // above it.
        tabBar.Margin = new Thickness(8, 6, 8, -1);
        tabBar.ZIndex = 1;
        tabBar.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Vertical scrolling is disabled so the bar stays one row tall. Extra tabs overflow
        // horizontally instead.
        tabBar.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        tabBar.Content = tabPanel;

        // Editor surface.
        var surface = new Border { Name = "IoFlowSurfaceBorder" };
        nameScope.Register("IoFlowSurfaceBorder", surface);
        Grid.SetRow(surface, 1);
        surface.BorderBrush = Solid(0xFF443553);
        surface.BorderThickness = new Thickness(0, 1, 0, 0);
        // The bottom radius of 9 is the frame's 10 minus its 1-pixel border, so the surface
        // corners follow the frame's inner edge.
        surface.CornerRadius = new CornerRadius(0, 0, 9, 9);
        surface.Background = new SolidColorBrush { Color = Color.FromUInt32(0xFF1B1E24) };
        surface.ContextMenu = BuildCanvasContextMenu(nameScope);

        var editorHost = new Grid { Margin = new Thickness(8) };
        editorHost.Children.Add(BuildEditor(nameScope));
        surface.Child = editorHost;

        var frameGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        frameGrid.Children.Add(tabBar);
        frameGrid.Children.Add(surface);

        var frame = new Border { Name = "IoFlowCanvasFrame" };
        nameScope.Register("IoFlowCanvasFrame", frame);
        frame.BorderBrush = Solid(0xFF443553);
        frame.BorderThickness = new Thickness(1);
        frame.CornerRadius = new CornerRadius(10);
        frame.Background = Solid(0xFF15171D);
        // Clips the panned editor content and the overlapping tab bar to the frame.
        frame.ClipToBounds = true;
        frame.Child = frameGrid;
        return frame;
    }

    private ContextMenu BuildCanvasContextMenu(INameScope nameScope)
    {
        var menu = new ContextMenu();

        menu.Items.Add(CreateMenuItem("Undo (Ctrl+Z)", "IoFlowGraph.UndoCommand", null));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Add digital input node", "IoFlowGraph.AddNextDigitalNodeCommand",
            "Add the next available digital input node to the canvas."));
        menu.Items.Add(CreateMenuItem("Add analogue input node", "IoFlowGraph.AddNextAnalogueNodeCommand",
            "Add the next available analogue input node to the canvas."));

        var ignitionItem = CreateMenuItem("Add ignition input node", "IoFlowGraph.AddIgnitionNodeCommand", null);
        ignitionItem.Bind(InputElement.IsEnabledProperty, new Binding("IoFlowGraph.CanAddIgnitionNode"));
        ignitionItem.Bind(ToolTip.TipProperty, new Binding("IoFlowGraph.IgnitionNodeAddStatus"));
        menu.Items.Add(ignitionItem);

        menu.Items.Add(CreateMenuItem("Add CAN message input node", "IoFlowGraph.AddCanInputNodeCommand",
            "Add a CAN input source node for CAN-driven logic."));

        var canRxItem = CreateMenuItem("Add CAN RX signal node", "IoFlowGraph.AddCanRxNodeCommand", null);
        canRxItem.Bind(InputElement.IsEnabledProperty, new Binding("IoFlowGraph.CanAddCanRxNode"));
        ToolTip.SetTip(canRxItem, "Add the next enabled decoded receive signal. CAN RX signals connect only to logic rule operands.");
        menu.Items.Add(canRxItem);

        var systemValueItem = CreateMenuItem("Add system value node", "IoFlowGraph.AddSystemValueNodeCommand", null);
        systemValueItem.Bind(InputElement.IsEnabledProperty, new Binding("IoFlowGraph.CanAddSystemValueNode"));
        ToolTip.SetTip(systemValueItem, "Add the next controller system value for use by logic rule operands.");
        menu.Items.Add(systemValueItem);

        var canTxItem = CreateMenuItem("Add CAN TX node", "IoFlowGraph.AddCanTxNodeCommand", null);
        canTxItem.Bind(InputElement.IsEnabledProperty, new Binding("IoFlowGraph.CanAddCanTxNode"));
        canTxItem.Bind(ToolTip.TipProperty, new Binding("IoFlowGraph.CanTxNodeAddStatus"));
        menu.Items.Add(canTxItem);

        var outputItem = CreateMenuItem("Add output channel node", "IoFlowGraph.AddNextOutputNodeCommand", null);
        outputItem.Bind(InputElement.IsEnabledProperty, new Binding("IoFlowGraph.CanAddOutputNode"));
        outputItem.Bind(ToolTip.TipProperty, new Binding("IoFlowGraph.OutputNodeAddStatus"));
        menu.Items.Add(outputItem);

        menu.Items.Add(CreateMenuItem("Add logic rule node", "IoFlowGraph.AddLogicNodeCommand",
            "Add a logic rule node for combining inputs."));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Remove selected nodes", "IoFlowGraph.RemoveSelectedNodesCommand",
            "Remove selected nodes. Removing a CAN TX node also disables its transmission and clears its channel assignment; Save to controller to persist."));

        var moveToCanvasItem = new MenuItem { Name = "IoFlowMoveToCanvasMenu" };
        nameScope.Register("IoFlowMoveToCanvasMenu", moveToCanvasItem);
        moveToCanvasItem.Header = "Move selected nodes to canvas";
        menu.Items.Add(moveToCanvasItem);

        menu.Items.Add(CreateMenuItem("Auto arrange", "IoFlowGraph.AutoArrangeNodesCommand",
            "Automatically repositions nodes into a clean layout grouped by connected sources."));
        menu.Items.Add(CreateMenuItem("Restore all nodes", "IoFlowGraph.RestoreAllNodesCommand",
            "Restore any hidden or removed nodes back onto the canvas."));

        return menu;
    }

    private NodifyEditor BuildEditor(INameScope nameScope)
    {
        var editor = new NodifyEditor { Name = "IoFlowEditor" };
        nameScope.Register("IoFlowEditor", editor);
        // Viewport location and zoom are bound through SelectedCanvas, so each canvas keeps its
        // own pan and zoom, and switching tabs brings them back.
        editor.Bind(NodifyEditor.ViewportLocationProperty,
            new Binding("IoFlowGraph.SelectedCanvas.ViewportLocation") { Mode = BindingMode.TwoWay });
        editor.Bind(NodifyEditor.ViewportZoomProperty,
            new Binding("IoFlowGraph.SelectedCanvas.ViewportZoom") { Mode = BindingMode.TwoWay });
        // Connections are drawn above the node cards.
        editor.DisplayConnectionsOnTop = true;
        editor.Bind(ItemsControl.ItemsSourceProperty, new Binding("IoFlowGraph.VisibleNodes"));
        editor.Bind(NodifyEditor.ConnectionsProperty, new Binding("IoFlowGraph.VisibleConnections"));
        editor.Bind(NodifyEditor.ConnectionCompletedCommandProperty, new Binding("IoFlowGraph.ConnectionCompletedCommand"));
        editor.Bind(NodifyEditor.RemoveConnectionCommandProperty, new Binding("IoFlowGraph.RemoveConnectionCommand"));
        editor.Bind(NodifyEditor.ItemsDragStartedCommandProperty, new Binding("IoFlowGraph.ItemsDragStartedCommand"));
        editor.Bind(NodifyEditor.ItemsDragCompletedCommandProperty, new Binding("IoFlowGraph.ItemsDragCompletedCommand"));
        editor.Bind(NodifyEditor.SelectedItemsProperty, new Binding("IoFlowGraph.SelectedNodes"));
        editor.ContainerPrepared += OnIoFlowContainerPrepared;
        editor.ContainerClearing += OnIoFlowContainerClearing;
        // This handler sits below the view-level handler added in InitializeComponent, so it sees
        // bubbling key presses first. Marking one handled stops the view's handler from running
        // for it.
        editor.AddHandler(KeyDownEvent, OnIoFlowEditorKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Tiled background grid: faint fill, fine lines every 10 and stronger lines every 50 units.
        editor.Background = new DrawingBrush
        {
            Stretch = Stretch.None,
            TileMode = TileMode.Tile,
            DestinationRect = RelativeRect.Parse("0,0,100,100"),
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
            Drawing = new DrawingGroup
            {
                Children =
                {
                    new GeometryDrawing
                    {
                        // DestinationRect has no percent signs, so each tile is 100×100 units and
                        // repeats from the top-left. Strong lines are drawn only on each tile's
                        // top and left edges plus the 50 midlines, so neighbouring tiles don't
                        // double the seam lines.
                        Brush = Solid(0x0A000000),
                        Geometry = Geometry.Parse("M0,0 L100,0 100,100 0,100 Z"),
                    },
                    new GeometryDrawing
                    {
                        Geometry = Geometry.Parse("M10,0 L10,100 M20,0 L20,100 M30,0 L30,100 M40,0 L40,100 M50,0 L50,100 M60,0 L60,100 M70,0 L70,100 M80,0 L80,100 M90,0 L90,100 M0,10 L100,10 M0,20 L100,20 M0,30 L100,30 M0,40 L100,40 M0,50 L100,50 M0,60 L100,60 M0,70 L100,70 M0,80 L100,80 M0,90 L100,90"),
                        Pen = new Pen { Brush = Solid(0x2D7A889A), Thickness = 0.6 },
                    },
                    new GeometryDrawing
                    {
                        Geometry = Geometry.Parse("M0,0 L100,0 M0,50 L100,50 M0,0 L0,100 M50,0 L50,100"),
                        Pen = new Pen { Brush = Solid(0x557A889A), Thickness = 0.9 },
                    },
                },
            },
        };

        editor.ConnectionTemplate = new FuncDataTemplate<IoFlowConnectionViewModel>(BuildConnectionTemplate);
        // Based on the application's ItemContainer theme when one is found. With no such resource,
        // or no Application, BasedOn is null and containers get only these two setters.
        // ClipToBounds is false so card shadows, including the selection shadow, can draw outside
        // the container.
        editor.ItemContainerTheme = new ControlTheme(typeof(ItemContainer))
        {
            BasedOn = Application.Current?.FindResource(typeof(ItemContainer)) as ControlTheme,
            Setters =
            {
                new Setter(ItemContainer.IsDraggableProperty, true),
                new Setter(Visual.ClipToBoundsProperty, false),
            },
        };
        // Accepts any item type, so one template-building method serves every node view model.
        editor.ItemTemplate = new FuncDataTemplate<object>(BuildNodeTemplate);
        return editor;
    }

    private Control BuildSidePanels(INameScope nameScope)
    {
        var side = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 8,
        };
        Grid.SetColumn(side, 2);

        // Node properties.
        var nodeProperties = new ContentControl { Name = "IoFlowNodeProperties" };
        nameScope.Register("IoFlowNodeProperties", nodeProperties);
        // The panel shows whatever SelectedNode holds. Avalonia uses the first template here whose
        // type matches, so a derived node type must be added before its base. A node of any other
        // type gets the default presentation.
        nodeProperties.Bind(ContentControl.ContentProperty, new Binding("IoFlowGraph.SelectedNode"));
        nodeProperties.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<DigitalInputNodeViewModel>(BuildDigitalInputNodeProperties));
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<AnalogueInputNodeViewModel>(BuildAnalogueInputNodeProperties));
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<CanInputNodeViewModel>(BuildCanInputNodeProperties));
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<CanTxNodeViewModel>(BuildCanTxNodeProperties));
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<IgnitionOnNodeViewModel>(BuildIgnitionOnNodeProperties));
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<OutputNodeViewModel>(BuildOutputNodeProperties));
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<MathSourceNodeViewModel>(BuildMathSourceNodeProperties));
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<MathRuleNodeViewModel>(BuildMathRuleNodeProperties));

        var noSelectionHint = new TextBlock();
        Grid.SetRow(noSelectionHint, 1);
        // The hint and the scroller share row 1. The '!' negation makes exactly one of them
        // visible at a time.
        noSelectionHint.Bind(Visual.IsVisibleProperty, new Binding("!IoFlowGraph.HasSelectedNode"));
        noSelectionHint.Text = "Select a single node to edit its settings.";
        noSelectionHint.Foreground = Solid(0xFFD0C3E8);
        noSelectionHint.TextWrapping = TextWrapping.Wrap;

        // Horizontal scrolling is disabled so content is measured to the panel width, which lets
        // the wrapping text styles take effect.
        var propertiesScroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Grid.SetRow(propertiesScroller, 1);
        propertiesScroller.Bind(Visual.IsVisibleProperty, new Binding("IoFlowGraph.HasSelectedNode"));
        propertiesScroller.Content = nodeProperties;

        var propertiesGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 10,
        };
        propertiesGrid.Children.Add(new TextBlock
        {
            Text = "Node properties",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
        });
        propertiesGrid.Children.Add(noSelectionHint);
        propertiesGrid.Children.Add(propertiesScroller);

        var propertiesPanel = new Border { Name = "IoFlowPropertiesPanel" };
        nameScope.Register("IoFlowPropertiesPanel", propertiesPanel);
        propertiesPanel.MinWidth = 380;
        propertiesPanel.BorderBrush = Solid(0xFF443553);
        propertiesPanel.BorderThickness = new Thickness(1);
        propertiesPanel.CornerRadius = new CornerRadius(10);
        propertiesPanel.Background = Solid(0xFF221C34);
        propertiesPanel.Padding = new Thickness(12);
        TextElement.SetForeground(propertiesPanel, Solid(0xFFE9E1F8));
        propertiesPanel.Child = propertiesGrid;
        side.Children.Add(propertiesPanel);

        // Canvas preview.
        var minimap = new IoFlowMinimap { Name = "IoFlowMinimap" };
        nameScope.Register("IoFlowMinimap", minimap);
        Grid.SetRow(minimap, 1);
        // The editor is fetched once, at build time, as a fixed binding source. If the editor
        // wasn't registered in this scope first, the source is null and stays null.
        minimap.Bind(IoFlowMinimap.EditorProperty, new Binding { Source = FindEditor(nameScope) });
        ToolTip.SetTip(minimap, "Overview of this canvas. Click or drag to pan; the outlined area is the visible viewport.");
        AutomationProperties.SetName(minimap, "Canvas overview navigation");

        var minimapGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,160"),
            RowSpacing = 8,
        };
        minimapGrid.Children.Add(new TextBlock
        {
            Text = "Canvas preview",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = Solid(0xFFE9E1F8),
        });
        minimapGrid.Children.Add(minimap);

        var minimapPanel = new Border { Name = "IoFlowMinimapPanel" };
        nameScope.Register("IoFlowMinimapPanel", minimapPanel);
        Grid.SetRow(minimapPanel, 1);
        minimapPanel.Background = Solid(0xEE24262B);
        minimapPanel.BorderBrush = Solid(0x665A4A78);
        minimapPanel.BorderThickness = new Thickness(1);
        minimapPanel.CornerRadius = new CornerRadius(10);
        minimapPanel.Padding = new Thickness(10);
        minimapPanel.Child = minimapGrid;
        side.Children.Add(minimapPanel);

        return side;
    }

    /// <summary>
    /// Returns null when nothing is registered under that name yet.
    /// </summary>
    private static NodifyEditor? FindEditor(INameScope nameScope) => nameScope.Find<NodifyEditor>("IoFlowEditor");

    /// <summary>
    /// The banner shows only while the bool at visiblePath is true. Both paths resolve against the
    /// current DataContext.
    /// </summary>
    private static Border CreateWarningBanner(string visiblePath, string textPath)
    {
        var text = new TextBlock
        {
            Foreground = Solid(0xFFD7B66B),
            TextWrapping = TextWrapping.Wrap,
        };
        text.Bind(TextBlock.TextProperty, new Binding(textPath));

        var banner = new Border();
        banner.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        banner.Background = Solid(0x332A1100);
        banner.BorderBrush = Solid(0xFFD7B66B);
        banner.BorderThickness = new Thickness(1);
        banner.CornerRadius = new CornerRadius(6);
        banner.Padding = new Thickness(8, 6, 8, 6);
        banner.Child = text;
        return banner;
    }

    /// <summary>
    /// With a null tip no tooltip is set, which leaves callers free to set or bind their own.
    /// </summary>
    private static MenuItem CreateMenuItem(string header, string commandPath, string? tip)
    {
        var item = new MenuItem { Header = header };
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        if (tip is not null)
        {
            ToolTip.SetTip(item, tip);
        }
        return item;
    }
}
