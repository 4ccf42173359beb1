/*
 * Builds the whole I/O Flow tab in code rather than markup. InitializeComponent adds the Ctrl+Z
 * handler and the style rules, builds the layout while filling one NameScope, then attaches and
 * completes that scope. The layout is a header with actions and warnings, a canvas frame holding
 * the tab strip and a Nodify editor, and a side column with a properties area and a minimap.
 * Almost every control binds by path into the DataContext, mostly under IoFlowGraph, and the
 * code-behind handlers reach the same graph through the IoFlowGraph property. The properties area
 * picks a panel builder by the selected node's view model type. The canvas frame, and so the
 * editor, must be built before the side panels, because the minimap looks the editor up by name.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Cortex.Controls;
using Cortex.Models;
using Cortex.ViewModels;
using Cortex.ViewModels.IoFlow;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using Nodify.Avalonia;
using Nodify.Avalonia.Connections;
using SkiaSharp;

namespace Cortex.Views;

/// <summary>
/// I/O Flow tab surface: canvas tabs, the node editor with its context menu, the node
/// properties panel and the canvas preview.
/// </summary>
public partial class IoFlowTabView : UserControl
{
    /// <summary>
    /// The key handler is added to the view itself, so Ctrl+Z pressed anywhere inside can bubble up
    /// to it. Styles are added before Content is set, so new controls are styled as they attach.
    /// The scope is attached to the view and completed only after BuildIoFlowLayout has registered
    /// every named control in it.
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
    /// Wraps a packed ARGB value in an immutable brush. The top byte is alpha, so values starting
    /// with 0x00 give a fully transparent brush. Immutable brushes can be shared by any number of
    /// setters and controls.
    /// </summary>
    private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// Each rule is scoped by a control name or a style class that the builders below assign, so
    /// these rules only reach controls tagged in this view. When two rules match the same property
    /// at the same priority, the one added later wins, and several of the rules below depend on
    /// that order.
    /// </summary>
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
        // Hover and press rules reach into the item's template and set the PART_LayoutRoot border
        // directly. The theme colours that part with its own template rules, and values set on the
        // TabStripItem alone would not reach it.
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
        // The pressed state uses the same three brushes as hover, so pressing a tab does not
        // change its look beyond hovering.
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
        // The selected tab sets its colours on the item itself. The two rules that follow set the
        // same background on the template border for a selected tab that is also hovered or
        // pressed, so the selected fill holds in those combined states.
        Styles.Add(new Style(x => x.Name("IoFlowCanvasTabs").Descendant().OfType<TabStripItem>().Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF1B1E24)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF443553)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFF0E7FF)),
            },
        });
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
        // Moves the selection pipe to the top of the selected tab. The negative side and top
        // margins stretch it slightly past the tab's edges, so it reads as a cap over the rounded
        // corners.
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
        // Matches the add button by the name that BuildCanvasFrame both sets and registers.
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
        // Colours any Border that carries the mathRuleResult class. As a type-and-class rule, it
        // applies wherever such a border appears in this view.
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
        // The ListBox itself is transparent and unpadded, so the surrounding segmentedTrack border
        // gives the track look and the segments sit right against its padding.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("segmentedChoice"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            },
        });
        // The item template is replaced by BuildSegment, so the state rules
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
                    new FuncControlTemplate<ListBoxItem>(BuildSegment)),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition
                    {
                        // Only Background is animated. Foreground and border changes between
                        // states switch at once.
                        Property = TemplatedControl.BackgroundProperty,
                        Duration = TimeSpan.FromMilliseconds(120),
                    },
                }),
            },
        });
        // Hover uses a mostly transparent white fill rather than a solid colour, so the track
        // colour still shows through the segment.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("segmentedChoice").Descendant().OfType<ListBoxItem>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0x18FFFFFF)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFF0E7FF)),
            },
        });
        // Added after the hover rule, so a selected segment under the pointer keeps the gradient,
        // since both rules set Background at the same priority. The gradient uses relative points
        // and runs top to bottom, so it scales with any segment size.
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
        // This is the card look for every settingGroup border. The panel builders wrap each field
        // or set of fields in one of these.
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
        // Matches only a StackPanel that is the direct child of an ioFlowProperties border. A
        // Spacing set in code on that panel is a local value and takes precedence over this
        // setter.
        Styles.Add(new Style(x => x.OfType<Border>().Class("ioFlowProperties").Child().OfType<StackPanel>())
        {
            Setters =
            {
                new Setter(StackPanel.SpacingProperty, 10d),
            },
        });
        // Every TextBlock under the properties panel gets size 14 and wrapping, so long labels and
        // live texts fit the narrow column. The nodePropertiesTitle rule is added later, so it
        // overrides the size for titles.
        Styles.Add(new Style(x => x.Name("IoFlowPropertiesPanel").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            },
        });
        // Is<TemplatedControl> also matches subclasses, so combo boxes, text boxes and toggles in
        // the panel all get the same size.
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
        // A retry group normally spans both columns of the duty/retry grid, starting at column 0.
        Styles.Add(new Style(x => x.OfType<Border>().Class("retryCountGroup"))
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 0),
                new Setter(Grid.ColumnSpanProperty, 2),
            },
        });
        // This rule is added after the plain retry rule, so when the withDuty class is present it
        // moves the group into column 1 alone, beside the duty group.
        Styles.Add(new Style(x => x.OfType<Border>().Class("retryCountGroup").Class("withDuty"))
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 1),
                new Setter(Grid.ColumnSpanProperty, 1),
            },
        });
        // Places the value editor in the second column of a sliderWithValue grid.
        // CreateOutputSlider and the CAN TX period row add the editor without a column, so only
        // this rule puts it beside the slider. The MinWidth here yields to the 62 that those
        // builders set locally.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("sliderWithValue").Child().OfType<SliderValueEditor>())
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 1),
                new Setter(Layoutable.MinWidthProperty, 44d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Text inside the editor surface, such as node cards, gets the same base size as the
        // properties panel.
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
                    new FuncControlTemplate<Connector>(BuildConnector)),
            },
        });
        // The connected state changes only the fill. The hover and drag-over rules are added
        // later, so a connected port under the pointer shows the hover colours.
        Styles.Add(new Style(x => x.Is<Connector>().Class("ioFlowConnector").Class(":isconnected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF463452)),
            },
        });
        Styles.Add(new Style(x => x.Is<Connector>().Class("ioFlowConnector").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF68517F)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF9377B0)),
            },
        });
        // A port under a connection being dragged gets the same look as one under the pointer.
        Styles.Add(new Style(x => x.Is<Connector>().Class("ioFlowConnector").Class(":isoverelement"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF68517F)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF9377B0)),
            },
        });
        // Styles the line drawn while a connection is being dragged from a port.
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
        // A selected container keeps a zero border, margin and transparent border brush, so the
        // card's shadow is the only selection cue on screen.
        Styles.Add(new Style(x => x.OfType<ItemContainer>().PropertyEquals(ItemContainer.IsSelectedProperty, true))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0x00000000)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
            },
        });
        // The shadow is recomputed whenever the editor zoom or the node's BorderHex changes.
        // ViewportZoom is read from the nearest NodifyEditor ancestor. BorderHex resolves against
        // the card border's DataContext, which is its node.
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

    /// <summary>
    /// Returns a two-row grid with the auto-sized header above and the body taking the remaining
    /// height. Every named control built along the way is registered in the given scope, which
    /// InitializeComponent attaches afterwards.
    /// </summary>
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
        // The banner's visibility and its text come from two separate paths under IoFlowGraph.
        headerPanel.Children.Add(CreateWarningBanner("IoFlowGraph.HasAddNodeWarning", "IoFlowGraph.AddNodeWarning"));

        var autoArrangeButton = new Button { Content = "Auto arrange" };
        // Both action buttons bind their commands by path, so they enable and disable with the
        // commands' own CanExecute.
        autoArrangeButton.Bind(Button.CommandProperty, new Binding("IoFlowGraph.AutoArrangeNodesCommand"));
        ToolTip.SetTip(autoArrangeButton, "Automatically repositions nodes into a clean layout grouped by connected sources.");

        var undoButton = new Button { Name = "IoFlowUndoButton" };
        // Registered by name so it can be found in the view's scope. The button binds the same
        // UndoCommand that Ctrl+Z runs.
        nameScope.Register("IoFlowUndoButton", undoButton);
        undoButton.Content = "Undo";
        undoButton.Bind(Button.CommandProperty, new Binding("IoFlowGraph.UndoCommand"));
        // The retained count appears only in this tooltip text; this view sets no limit itself.
        ToolTip.SetTip(undoButton, "Undo the last node move, auto arrange, or connection change (Ctrl+Z). Up to 10 actions are retained.");

        var actionPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actionPanel.Children.Add(autoArrangeButton);
        actionPanel.Children.Add(undoButton);
        headerPanel.Children.Add(actionPanel);
        // This banner's two paths sit directly on the view's DataContext, not under IoFlowGraph.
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
        // The canvas column takes all remaining width but never drops below 320. The side column
        // starts at 480 and stops shrinking at 380. The 8-pixel column between them holds the
        // splitter.
        Grid.SetRow(body, 1);
        root.Children.Add(body);

        // The frame lands in column 0 by default. It is built before the side panels so the editor
        // is already registered when the minimap looks it up.
        body.Children.Add(BuildCanvasFrame(nameScope));

        // A column splitter trades width between the columns on either side of it, the canvas and
        // the side panels.
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1);
        body.Children.Add(splitter);

        body.Children.Add(BuildSidePanels(nameScope));

        return root;
    }

    /// <summary>
    /// Returns the bordered canvas frame: a scrolling tab bar over the editor surface, both inside
    /// one clipped border.
    /// </summary>
    private Control BuildCanvasFrame(INameScope nameScope)
    {
        // Canvas tab bar.
        var tabStrip = new TabStrip { Name = "IoFlowCanvasTabs" };
        nameScope.Register("IoFlowCanvasTabs", tabStrip);
        // Tabs come from the canvas list. Selection is two-way, so picking a tab changes
        // SelectedCanvas, and a change made in the view model moves the highlight.
        tabStrip.Bind(ItemsControl.ItemsSourceProperty, new Binding("IoFlowGraph.Canvases"));
        tabStrip.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding("IoFlowGraph.SelectedCanvas") { Mode = BindingMode.TwoWay });
        // Each tab header is built by BuildCanvasTabHeader with its IoFlowCanvasViewModel as
        // DataContext.
        tabStrip.ItemTemplate = new FuncDataTemplate<IoFlowCanvasViewModel>(BuildCanvasTabHeader);

        var addCanvasButton = new Button { Name = "IoFlowAddCanvasTab" };
        nameScope.Register("IoFlowAddCanvasTab", addCanvasButton);
        addCanvasButton.Content = "+";
        addCanvasButton.Bind(Button.CommandProperty, new Binding("IoFlowGraph.AddCanvasCommand"));
        // Enabled state is bound to CanAddCanvas as well as coming from the command, so the button
        // greys out whenever that flag is false.
        addCanvasButton.Bind(InputElement.IsEnabledProperty, new Binding("IoFlowGraph.CanAddCanvas"));
        ToolTip.SetTip(addCanvasButton, "Add a canvas (up to 20).");
        AutomationProperties.SetName(addCanvasButton, "Add canvas");

        var tabPanel = new StackPanel { Orientation = Orientation.Horizontal };
        tabPanel.Children.Add(tabStrip);
        tabPanel.Children.Add(addCanvasButton);

        // Tabs scroll sideways once they outgrow the frame. Vertical scrolling is disabled so the
        // bar keeps its own height.
        var tabBar = new ScrollViewer { Name = "IoFlowCanvasTabBar" };
        nameScope.Register("IoFlowCanvasTabBar", tabBar);
        Grid.SetRow(tabBar, 0);
        // The bottom margin of -1 pulls the bar one pixel down over the surface's top border, and
        // ZIndex 1 draws the bar above the surface. Together they let the selected tab's fill
        // cover that line, so the tab joins the canvas.
        tabBar.Margin = new Thickness(8, 6, 8, -1);
        tabBar.ZIndex = 1;
        tabBar.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        tabBar.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        tabBar.Content = tabPanel;

        // Editor surface.
        var surface = new Border { Name = "IoFlowSurfaceBorder" };
        nameScope.Register("IoFlowSurfaceBorder", surface);
        Grid.SetRow(surface, 1);
        surface.BorderBrush = Solid(0xFF443553);
        surface.BorderThickness = new Thickness(0, 1, 0, 0);
        surface.CornerRadius = new CornerRadius(0, 0, 9, 9);
        surface.Background = new SolidColorBrush { Color = Color.FromUInt32(0xFF1B1E24) };
        // The editor's right-click handler also opens this menu; it finds it as the ContextMenu of
        // the editor's first Border ancestor, which is this surface.
        surface.ContextMenu = BuildCanvasContextMenu(nameScope);

        // The margin keeps the editor clear of the surface's rounded lower corners.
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
        // Clipping keeps children from drawing past the frame's rounded corners.
        frame.ClipToBounds = true;
        frame.Child = frameGrid;
        return frame;
    }

    /// <summary>
    /// Every entry binds its command by path. Entries whose availability can change also bind
    /// IsEnabled, and several bind their tooltip to a status text, so the reason an entry is
    /// disabled shows on hover.
    /// </summary>
    private ContextMenu BuildCanvasContextMenu(INameScope nameScope)
    {
        var menu = new ContextMenu();

        menu.Items.Add(CreateMenuItem("Undo (Ctrl+Z)", "IoFlowGraph.UndoCommand", null));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Add digital input node", "IoFlowGraph.AddNextDigitalNodeCommand",
            "Add the next available digital input node to the canvas."));
        menu.Items.Add(CreateMenuItem("Add analogue input node", "IoFlowGraph.AddNextAnalogueNodeCommand",
            "Add the next available analogue input node to the canvas."));

        // No fixed tip is passed because the tooltip is bound to IgnitionNodeAddStatus right
        // after.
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

        // The submenu is generated from the canvas list, with one entry per canvas showing its
        // Name.
        var moveToCanvasItem = new MenuItem { Name = "IoFlowMoveToCanvasMenu" };
        nameScope.Register("IoFlowMoveToCanvasMenu", moveToCanvasItem);
        moveToCanvasItem.Header = "Move selected nodes to canvas";
        // One sub-item per canvas; the item's own canvas is the command parameter.
        moveToCanvasItem.Bind(ItemsControl.ItemsSourceProperty, new Binding("IoFlowGraph.Canvases"));
        moveToCanvasItem.DisplayMemberBinding = new Binding("Name");
        // Generated sub-items carry a canvas as DataContext, so the command binding uses the view
        // itself as Source and walks down through the view's DataContext. The selector matches
        // only direct MenuItem children of this named item, so other menu entries are not
        // affected.
        moveToCanvasItem.Styles.Add(new Style(x => x.Name("IoFlowMoveToCanvasMenu").Child().OfType<MenuItem>())
        {
            Setters =
            {
                new Setter(MenuItem.CommandProperty,
                    new Binding("DataContext.IoFlowGraph.MoveSelectedNodesToCanvasCommand") { Source = this }),
                new Setter(MenuItem.CommandParameterProperty, new Binding()),
            },
        });
        menu.Items.Add(moveToCanvasItem);

        menu.Items.Add(CreateMenuItem("Auto arrange", "IoFlowGraph.AutoArrangeNodesCommand",
            "Automatically repositions nodes into a clean layout grouped by connected sources."));
        menu.Items.Add(CreateMenuItem("Restore all nodes", "IoFlowGraph.RestoreAllNodesCommand",
            "Restore any hidden or removed nodes back onto the canvas."));

        return menu;
    }

    /// <summary>
    /// Creates the Nodify editor for the selected canvas and connects its items, connections,
    /// selection, drags and viewport to the graph view model.
    /// </summary>
    private NodifyEditor BuildEditor(INameScope nameScope)
    {
        var editor = new NodifyEditor { Name = "IoFlowEditor" };
        nameScope.Register("IoFlowEditor", editor);
        // Location and zoom are stored on each canvas and bound two-way through SelectedCanvas, so
        // switching tabs restores each canvas's own pan and zoom.
        editor.Bind(NodifyEditor.ViewportLocationProperty,
            new Binding("IoFlowGraph.SelectedCanvas.ViewportLocation") { Mode = BindingMode.TwoWay });
        editor.Bind(NodifyEditor.ViewportZoomProperty,
            new Binding("IoFlowGraph.SelectedCanvas.ViewportZoom") { Mode = BindingMode.TwoWay });
        editor.DisplayConnectionsOnTop = true;
        // Nodify takes the right button for panning. With a custom context menu it leaves a right
        // click that did not pan unhandled, and that click opens the surface's canvas menu.
        editor.HasCustomContextMenu = true;
        // A handler added with += is not called for an event already marked handled, so only
        // right-button releases that Nodify left alone get here.
        editor.PointerReleased += (_, e) =>
        {
            // The first Border among the editor's logical ancestors is the surface border, and its
            // ContextMenu opens at that surface. If there is no such Border or it has no menu,
            // nothing happens and the event stays unhandled.
            if (e.InitialPressMouseButton == MouseButton.Right && editor.FindLogicalAncestorOfType<Border>() is { ContextMenu: { } menu } surface)
            {
                menu.Open(surface);
                e.Handled = true;
            }
        };
        // The editor shows the VisibleNodes and VisibleConnections collections rather than a full
        // node set.
        editor.Bind(ItemsControl.ItemsSourceProperty, new Binding("IoFlowGraph.VisibleNodes"));
        editor.Bind(NodifyEditor.ConnectionsProperty, new Binding("IoFlowGraph.VisibleConnections"));
        // Finished connections, removals and the start and end of item drags all go to graph
        // commands instead of being handled in this view.
        editor.Bind(NodifyEditor.ConnectionCompletedCommandProperty, new Binding("IoFlowGraph.ConnectionCompletedCommand"));
        editor.Bind(NodifyEditor.RemoveConnectionCommandProperty, new Binding("IoFlowGraph.RemoveConnectionCommand"));
        editor.Bind(NodifyEditor.ItemsDragStartedCommandProperty, new Binding("IoFlowGraph.ItemsDragStartedCommand"));
        editor.Bind(NodifyEditor.ItemsDragCompletedCommandProperty, new Binding("IoFlowGraph.ItemsDragCompletedCommand"));
        // The editor's selected items are bound to SelectedNodes, which is how the graph learns
        // the current selection.
        editor.Bind(NodifyEditor.SelectedItemsProperty, new Binding("IoFlowGraph.SelectedNodes"));
        // These two hooks bind each node container's location and report its size; both handlers
        // are below.
        editor.ContainerPrepared += OnIoFlowContainerPrepared;
        editor.ContainerClearing += OnIoFlowContainerClearing;
        // The visible part of the canvas is reported, so new nodes spawn where the user looks.
        editor.PropertyChanged += (_, e) =>
        {
            if (e.Property == NodifyEditor.ViewportLocationProperty || e.Property == NodifyEditor.ViewportSizeProperty)
            {
                // Location and size are sent together on either change. The call is skipped while
                // the DataContext is not a MainWindowViewModel.
                IoFlowGraph?.SetSpawnViewport(editor.ViewportLocation, editor.ViewportSize);
            }
        };
        // Direct and Bubble together catch key presses aimed at the editor and those bubbling up
        // from inside it.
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
                        // Each tile is 100 by 100 units, set by the absolute DestinationRect, and
                        // this square is its faint fill. In the last drawing, each tile's lines at
                        // 0 sit against the previous tile's edge, so with the lines at 50 they
                        // form a strong line every 50 units.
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

        // Connections are drawn by BuildConnectionTemplate, which receives each
        // IoFlowConnectionViewModel.
        editor.ConnectionTemplate = new FuncDataTemplate<IoFlowConnectionViewModel>(BuildConnectionTemplate);
        // The theme is based on the application's ItemContainer theme when one is found, so
        // containers keep their default look and only gain dragging and unclipped drawing.
        // ClipToBounds false lets the card's selection shadow, which spreads outside the card,
        // show in full.
        editor.ItemContainerTheme = new ControlTheme(typeof(ItemContainer))
        {
            BasedOn = Application.Current?.FindResource(typeof(ItemContainer)) as ControlTheme,
            Setters =
            {
                new Setter(ItemContainer.IsDraggableProperty, true),
                new Setter(Visual.ClipToBoundsProperty, false),
            },
        };
        // Every item gets an IoFlowNodeCard. The template ignores the item, so the card works from
        // the DataContext it inherits.
        editor.ItemTemplate = new FuncDataTemplate<object>(BuildNodeCard);
        return editor;
    }

    /// <summary>
    /// Returns the side column, with node properties in the star row and the canvas preview in the
    /// auto row below it.
    /// </summary>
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
        // Content is the selected node itself. The data templates that follow pick a panel by the
        // node's runtime type, and that panel's bindings then resolve against the node.
        nodeProperties.Bind(ContentControl.ContentProperty, new Binding("IoFlowGraph.SelectedNode"));
        nodeProperties.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Templates are tried in the order added, and each FuncDataTemplate<T> matches any
        // instance of T. A node type that derives from an earlier entry's type would therefore get
        // that earlier panel.
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<DigitalInputNodeViewModel>((_, _) => BuildDigitalInputProperties()));
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<AnalogueInputNodeViewModel>((_, _) => CreateAnalogueInputPropertiesPanel()));
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<CanInputNodeViewModel>((_, _) => BuildSystemCanInputProperties()));
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<CanTxNodeViewModel>((_, _) => NodePropertyPanels.BuildCanTxProperties()));
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<IgnitionOnNodeViewModel>((_, _) => NodePropertyPanels.BuildIgnitionProperties()));
        // The output panel builder is given the node and scope directly. The other builders ignore
        // both and rely on the inherited DataContext.
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<OutputNodeViewModel>(BuildOutputNodeProperties));
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<MathSourceNodeViewModel>((_, _) => BuildMathSourceProperties()));
        nodeProperties.DataTemplates.Add(new FuncDataTemplate<MathRuleNodeViewModel>((_, _) => NodePropertyPanels.BuildMathRuleProperties()));

        var noSelectionHint = new TextBlock();
        Grid.SetRow(noSelectionHint, 1);
        // The hint and the scroller share row 1 and bind opposite values of HasSelectedNode, the
        // hint through the ! negation, so only one of them shows at a time.
        noSelectionHint.Bind(Visual.IsVisibleProperty, new Binding("!IoFlowGraph.HasSelectedNode"));
        noSelectionHint.Text = "Select a single node to edit its settings.";
        noSelectionHint.Foreground = Solid(0xFFD0C3E8);
        noSelectionHint.TextWrapping = TextWrapping.Wrap;

        // Horizontal scrolling is disabled so panels are measured to the column width and their
        // text wraps instead of running wide.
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
        // Sets an inherited text foreground for everything inside the panel. Controls with their
        // own Foreground keep theirs.
        TextElement.SetForeground(propertiesPanel, Solid(0xFFE9E1F8));
        propertiesPanel.Child = propertiesGrid;
        side.Children.Add(propertiesPanel);

        // Canvas preview.
        var minimap = new IoFlowMinimap { Name = "IoFlowMinimap" };
        nameScope.Register("IoFlowMinimap", minimap);
        Grid.SetRow(minimap, 1);
        // The editor is looked up once, here, and passed as a fixed Source. The binding has no
        // path, so it hands over the editor object itself, or null if nothing is registered under
        // that name.
        minimap.Bind(IoFlowMinimap.EditorProperty, new Binding { Source = FindEditor(nameScope) });
        ToolTip.SetTip(minimap, "Overview of this canvas. Click or drag to pan; the outlined area is the visible viewport.");
        AutomationProperties.SetName(minimap, "Canvas overview navigation");

        // The minimap row has a fixed height of 160, and the heading row sizes to its text.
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
    /// Returns null when no NodifyEditor is registered under that name.
    /// </summary>
    private static NodifyEditor? FindEditor(INameScope nameScope) => nameScope.Find<NodifyEditor>("IoFlowEditor");

    /// <summary>
    /// Builds a warning border that binds its visibility and its text to two separate paths, so the
    /// text can stay set while the flag hides the banner.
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
    /// A null tip sets no tooltip. Callers pass null when they bind ToolTip.Tip afterwards or set a
    /// different tip themselves.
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

	/// <summary>
	/// Control template for each segmented-choice item: one Border whose look comes from the item's
	/// own properties through TemplateBindings, with a ContentPresenter inside. Because the border
	/// reads the item's Background and BorderBrush, the state rules and the brush transition in the
	/// styles change what is drawn.
	/// </summary>
	private static Control BuildSegment(TemplatedControl parent, INameScope scope)
	{
		var segment = new Border { Name = "PART_Segment" };
		scope.Register("PART_Segment", segment);
		segment.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
		segment.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
		segment.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
		segment.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
		segment.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

		var content = new ContentPresenter();
		segment.Child = content;
		content.Name = "SegmentContent";
		scope.Register("SegmentContent", content);
		// Content and ContentTemplate are passed through, so the ListBox's ItemTemplate, such as
		// BuildLabelItem, renders inside the segment.
		content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
		content.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
		content.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
		content.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
		content.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
		return segment;
	}

	/// <summary>
	/// Template for ioFlowConnector ports: a transparent panel at the full port size with a smaller
	/// rounded pip centred in it. The style sizes the port at 10 by 24 while the pip is 6 by 18, so
	/// the port is easier to hit than it looks.
	/// </summary>
	private static Control BuildConnector(TemplatedControl parent, INameScope scope)
	{
		var panel = new Panel();
		// A panel with no background is not hit-tested, so the transparent brush makes the whole
		// port area respond to the pointer, not just the pip.
		panel.SetValue(Panel.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);

		var connector = new Border();
		panel.Children.Add(connector);
		connector.Name = "Connector";
		scope.Register("Connector", connector);
		connector.SetValue(Layoutable.WidthProperty, 6.0, BindingPriority.Template);
		connector.SetValue(Layoutable.HeightProperty, 18.0, BindingPriority.Template);
		connector.SetValue(Border.CornerRadiusProperty, new CornerRadius(3.0), BindingPriority.Template);
		connector.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
		connector.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
		// Only the pip takes the connector's background and border, so the connected and hover
		// rules recolour the pip.
		connector.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
		connector.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
		connector.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
		return panel;
	}

	/// <summary>
	/// Builds one header per canvas, with that IoFlowCanvasViewModel as DataContext. The name text
	/// and a hidden TextBox share the grid's only cell, so the editor, once shown, sits over the
	/// name.
	/// </summary>
	private Control BuildCanvasTabHeader(object? item, INameScope scope)
	{
		var header = new Grid();
		header.Classes.Add("canvasTabHeader");
		// A transparent background makes the whole header hit-testable, not just the text glyphs,
		// so a right-click anywhere on it opens the menu.
		header.Background = Brushes.Transparent;
		ToolTip.SetTip(header, "Right-click this tab to rename it or delete it. Only empty canvases can be deleted.");
		// The 2000 ms delay keeps the help tip from popping up on every quick pass over the tabs.
		ToolTip.SetShowDelay(header, 2000);

		var contextMenu = new ContextMenu();
		header.ContextMenu = contextMenu;

		var renameItem = new MenuItem();
		contextMenu.Items.Add(renameItem);
		renameItem.Header = "Rename";
		// The menu item's Tag carries this header's own name editor (set below, once it exists),
		// so the rename handler edits this tab and not another one.
		renameItem.Click += OnRenameCanvasClick;

		var deleteItem = new MenuItem();
		contextMenu.Items.Add(deleteItem);
		deleteItem.Header = "Delete";
		// The item's DataContext is the canvas itself, so the delete command is reached through
		// the view's own DataContext instead.
		deleteItem.Bind(MenuItem.CommandProperty, new Binding("DataContext.IoFlowGraph.DeleteCanvasTabCommand") { Source = this });
		// An empty Binding passes the tab's own DataContext, its canvas, as the delete parameter.
		deleteItem.Bind(MenuItem.CommandParameterProperty, new Binding());

		var canvasName = new TextBlock();
		header.Children.Add(canvasName);
		// The shown name is bound to the canvas Name, so it updates as soon as a rename handler
		// writes a new name.
		canvasName.Bind(TextBlock.TextProperty, new Binding("Name"));
		canvasName.FontSize = 14.0;
		canvasName.VerticalAlignment = VerticalAlignment.Center;

		var editor = new TextBox();
		header.Children.Add(editor);
		editor.Name = "CanvasNameEditor";
		// Each header is built with its own scope, so the same name is registered once per tab
		// without clashing.
		scope.Register("CanvasNameEditor", editor);
		renameItem.Tag = editor;
		editor.Classes.Add("canvasNameEditor");
		editor.FontSize = 14.0;
		editor.IsVisible = false;
		editor.MinWidth = 120.0;
		// The key and focus handlers commit or cancel the edit and hide the editor again.
		editor.KeyDown += OnCanvasNameKeyDown;
		editor.LostFocus += OnCanvasNameLostFocus;
		return header;
	}

	/// <summary>
	/// Returns a fresh card for each item; neither argument is used.
	/// </summary>
	private static Control BuildNodeCard(object? item, INameScope scope)
	{
		return new IoFlowNodeCard();
	}

    /// <summary>
    /// Builds the styles, layout and name scope through InitializeComponent.
    /// </summary>
    public IoFlowTabView() => InitializeComponent();

    /// <summary>
    /// Builds a new, independent panel on every call and keeps no reference to it. The bindings
    /// have no source, so they resolve against the DataContext inherited where the panel is placed.
    /// That context must expose Title, AvailableSources, SelectedSource, Input and LiveStatusText.
    /// </summary>
    private static Control BuildDigitalInputProperties()
    {
        var root = new Border();
        root.Classes.Add("ioFlowProperties");

        var content = new StackPanel { Spacing = 6d };
        root.Child = content;

        var titleGroup = new Border();
        titleGroup.Classes.Add("settingGroup");
        content.Children.Add(titleGroup);

        var title = new TextBlock();
        title.Classes.Add("nodePropertiesTitle");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleGroup.Child = title;

        var channelGroup = new Border();
        channelGroup.Classes.Add("settingGroup");
        content.Children.Add(channelGroup);

        var channelPanel = new StackPanel { Spacing = 6d };
        channelGroup.Child = channelPanel;

        var channelLabel = new TextBlock { Text = "Digital input channel" };
        channelLabel.Classes.Add("ioFlowFieldLabel");
        channelPanel.Children.Add(channelLabel);

        // Lists AvailableSources by their Label and writes the chosen source back to
        // SelectedSource.
        var sourceSelector = new ComboBox();
        sourceSelector.Classes.Add("nodeSourceSelector");
        sourceSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableSources"));
        sourceSelector.DisplayMemberBinding = new Binding("Label");
        sourceSelector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSource") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(sourceSelector, "Select the physical input. Existing wires follow this node; channels already on the canvas are excluded.");
        channelPanel.Children.Add(sourceSelector);

        var modeGroup = new Border();
        modeGroup.Classes.Add("settingGroup");
        content.Children.Add(modeGroup);

        var modePanel = new StackPanel { Spacing = 6d };
        modeGroup.Child = modePanel;

        var modeLabel = new TextBlock { Text = "Electrical mode" };
        modeLabel.Classes.Add("ioFlowFieldLabel");
        modePanel.Children.Add(modeLabel);

        // A one-way text, so the mode shows but cannot be changed here.
        var modeText = new TextBlock();
        // Input.IsActiveHigh true gives the active-high text and false gives the active-low text.
        modeText.Bind(TextBlock.TextProperty, new Binding("Input.IsActiveHigh") { Converter = new FuncValueConverter<bool, string>(high => high ? "Active high (fixed)" : "Active low (fixed)") });
        modePanel.Children.Add(modeText);

        var stateGroup = new Border();
        stateGroup.Classes.Add("settingGroup");
        content.Children.Add(stateGroup);

        var statePanel = new StackPanel { Spacing = 6d };
        stateGroup.Child = statePanel;

        var stateLabel = new TextBlock { Text = "Live state" };
        stateLabel.Classes.Add("ioFlowFieldLabel");
        statePanel.Children.Add(stateLabel);

        var stateText = new TextBlock();
        // LiveStatusText is shown as plain text and changes whenever the node reports a new value
        // for it.
        stateText.Bind(TextBlock.TextProperty, new Binding("LiveStatusText"));
        statePanel.Children.Add(stateText);

        return root;
    }

    /// <summary>
    /// Builds the properties panel shown for an analogue input node.
    /// </summary>
    private static Control CreateAnalogueInputPropertiesPanel()
    {
        // Controls are created first and placed later, each wrapped in a settingGroup in the order
        // the content stack adds them.
        var title = new TextBlock();
        title.Classes.Add("nodePropertiesTitle");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var sourceSelector = new ComboBox
        {
            DisplayMemberBinding = new Binding("Label")
        };
        sourceSelector.Classes.Add("nodeSourceSelector");
        sourceSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableSources"));
        sourceSelector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSource") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(sourceSelector, "Select the physical input and edit its existing settings. Connected operands and outputs follow this node.");

        var liveVoltage = new TextBlock();
        liveVoltage.Bind(TextBlock.TextProperty, new Binding("LiveVoltageText"));

        var liveValue = new TextBlock();
        liveValue.Bind(TextBlock.TextProperty, new Binding("LiveValueText"));

        // Items show their Label while SelectedValueBinding maps each item to its Type. The
        // two-way SelectedValue therefore exchanges a type value with Input.ChanType, not the
        // option object.
        var typeSelector = new ComboBox
        {
            DisplayMemberBinding = new Binding("Label"),
            SelectedValueBinding = new Binding("Type")
        };
        // The list comes from the DataContext of the nearest UserControl ancestor rather than from
        // the node. That ancestor is this view when no other UserControl lies between.
        typeSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.AnalogueChannelTypes")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        typeSelector.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("Input.ChanType") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(typeSelector, "Select the analogue input mode used to interpret this source signal.");

        var unitsSelector = new ComboBox
        {
            DisplayMemberBinding = new Binding("Label"),
            SelectedValueBinding = new Binding("Units")
        };
        // Visibility is bound here and again on the group and the label, all to
        // Input.IsUnitsSelectable, so the whole field disappears together.
        unitsSelector.Bind(Visual.IsVisibleProperty, new Binding("Input.IsUnitsSelectable"));
        unitsSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredAnalogueUnits"));
        unitsSelector.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("Input.Units") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(unitsSelector, "Select engineering units for this analogue input.");

        // Items are the option values themselves, so SelectedItem maps straight onto
        // Input.CalibrationPoints.
        var calibrationPointsSelector = new ComboBox();
        calibrationPointsSelector.Bind(Visual.IsVisibleProperty, new Binding("Input.IsCalibrationMode"));
        calibrationPointsSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("AnalogueCalibrationPointOptions"));
        calibrationPointsSelector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Input.CalibrationPoints") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(calibrationPointsSelector, "Choose whether this analogue input uses two-point or three-point calibration.");

        // Three columns and four rows: row 0 holds headings, and rows 1 to 3 hold one calibration
        // point each, with the point number, voltage and scaled value in columns 0, 1 and 2.
        var calibrationGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 8,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto")
        };
        calibrationGrid.Bind(Visual.IsVisibleProperty, new Binding("Input.IsCalibrationMode"));
        calibrationGrid.Children.Add(CreateAnalogueGridLabel("Pt", 0, 0));
        calibrationGrid.Children.Add(CreateAnalogueGridLabel("Volts", 0, 1));
        calibrationGrid.Children.Add(CreateAnalogueGridLabel("Value", 0, 2));
        calibrationGrid.Children.Add(CreateAnalogueGridLabel("1", 1, 0));
        calibrationGrid.Children.Add(CreateAnalogueCalibrationBox(1, 1, "Input.CalibrationVolt1", "Voltage at calibration point 1."));
        calibrationGrid.Children.Add(CreateAnalogueCalibrationBox(1, 2, "Input.CalibrationValue1", "Scaled value at calibration point 1."));
        calibrationGrid.Children.Add(CreateAnalogueGridLabel("2", 2, 0));
        calibrationGrid.Children.Add(CreateAnalogueCalibrationBox(2, 1, "Input.CalibrationVolt2", "Voltage at calibration point 2."));
        calibrationGrid.Children.Add(CreateAnalogueCalibrationBox(2, 2, "Input.CalibrationValue2", "Scaled value at calibration point 2."));
        // Row 3 is point 3. Its label and both boxes follow Input.IsThreePointCalibration, so in
        // two-point mode the row is empty and its Auto height collapses.
        var thirdPointLabel = CreateAnalogueGridLabel("3", 3, 0);
        thirdPointLabel.Bind(Visual.IsVisibleProperty, new Binding("Input.IsThreePointCalibration"));
        calibrationGrid.Children.Add(thirdPointLabel);
        calibrationGrid.Children.Add(CreateAnalogueCalibrationBox(3, 1, "Input.CalibrationVolt3", "Voltage at calibration point 3 for three-point calibration.", "Input.IsThreePointCalibration"));
        calibrationGrid.Children.Add(CreateAnalogueCalibrationBox(3, 2, "Input.CalibrationValue3", "Scaled value at calibration point 3 for three-point calibration.", "Input.IsThreePointCalibration"));

        // Two equal columns, with labels in row 0 and the minimum and maximum boxes in row 1.
        var rangeGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 8,
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        rangeGrid.Bind(Visual.IsVisibleProperty, new Binding("Input.IsCalibrationMode"));
        rangeGrid.Children.Add(CreateAnalogueFieldLabel("Range minimum"));
        var rangeMaxLabel = CreateAnalogueFieldLabel("Range maximum");
        Grid.SetColumn(rangeMaxLabel, 1);
        rangeGrid.Children.Add(rangeMaxLabel);
        var rangeMin = CreateAnalogueTextBox("analogueRangeMin", "Input.ConfigRangeMin");
        Grid.SetRow(rangeMin, 1);
        rangeGrid.Children.Add(rangeMin);
        var rangeMax = CreateAnalogueTextBox("analogueRangeMax", "Input.ConfigRangeMax");
        Grid.SetRow(rangeMax, 1);
        Grid.SetColumn(rangeMax, 1);
        rangeGrid.Children.Add(rangeMax);

        var content = new StackPanel { Spacing = 6 };
        // Each field set goes into its own settingGroup. The optional second argument binds the
        // group's visibility, so mode-specific groups hide as a whole.
        content.Children.Add(CreateAnalogueSettingGroup(title));
        content.Children.Add(CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
            CreateAnalogueFieldLabel("Analogue input channel"),
            sourceSelector)));
        content.Children.Add(CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
            CreateAnalogueFieldLabel("Live voltage"),
            liveVoltage,
            CreateAnalogueFieldLabel("Live value"),
            liveValue)));
        content.Children.Add(CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
            CreateAnalogueFieldLabel("Input type"),
            typeSelector)));
        content.Children.Add(CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
            CreateAnalogueFieldLabel("Units", "Input.IsUnitsSelectable"),
            unitsSelector), "Input.IsUnitsSelectable"));
        content.Children.Add(CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
            CreateAnalogueFieldLabel("Calibration points", "Input.IsCalibrationMode"),
            calibrationPointsSelector,
            calibrationGrid), "Input.IsCalibrationMode"));
        content.Children.Add(CreateAnalogueSettingGroup(rangeGrid, "Input.IsCalibrationMode"));
        // The two NTC groups show only in NTC mode; the calibration and range groups show only in
        // calibration mode.
        content.Children.Add(CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
            CreateAnalogueFieldLabel("NTC Beta"),
            CreateAnalogueTextBox("analogueNtcBeta", "Input.NtcBeta")), "Input.IsNtcMode"));
        content.Children.Add(CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
            CreateAnalogueFieldLabel("NTC resistance at 25°C (ohms)"),
            CreateAnalogueTextBox("analogueNtcResistance", "Input.NtcNominalResistance")), "Input.IsNtcMode"));
        // The pull switches are hidden by their group, their label and the switch itself, all
        // bound to Input.AllowPullResistors.
        content.Children.Add(CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
            CreateAnalogueFieldLabel("Pull-up resistor", "Input.AllowPullResistors"),
            CreateAnaloguePullSwitch("Input.PullUpEnable", "Enable an internal pull-up resistor for this input.")), "Input.AllowPullResistors"));
        content.Children.Add(CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
            CreateAnalogueFieldLabel("Pull-down resistor", "Input.AllowPullResistors"),
            CreateAnaloguePullSwitch("Input.PullDownEnable", "Enable an internal pull-down resistor for this input.")), "Input.AllowPullResistors"));

        var root = new Border { Child = content };
        root.Classes.Add("ioFlowProperties");
        return root;
    }

    /// <summary>
    /// Wraps one control in a settingGroup border. A non-null visibilityPath binds the group's
    /// IsVisible, and null leaves visibility untouched.
    /// </summary>
    private static Border CreateAnalogueSettingGroup(Control child, string? visibilityPath = null)
    {
        var group = new Border();
        group.Classes.Add("settingGroup");
        if (visibilityPath != null)
        {
            group.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        }

        group.Child = child;
        return group;
    }

    /// <summary>
    /// Stacks the given controls in argument order with 6 units between them. A call with no
    /// controls returns an empty stack.
    /// </summary>
    private static StackPanel CreateAnalogueFieldStack(params Control[] children)
    {
        var stack = new StackPanel { Spacing = 6 };
        foreach (var child in children)
        {
            stack.Children.Add(child);
        }

        return stack;
    }

    /// <summary>
    /// A field label in the ioFlowFieldLabel style, optionally shown only while the value at
    /// visibilityPath is true.
    /// </summary>
    private static TextBlock CreateAnalogueFieldLabel(string text, string? visibilityPath = null)
    {
        var label = new TextBlock();
        label.Classes.Add("ioFlowFieldLabel");
        if (visibilityPath != null)
        {
            label.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        }

        label.Text = text;
        return label;
    }

    /// <summary>
    /// A centred heading or point number placed at the given row and column of the calibration
    /// grid.
    /// </summary>
    private static TextBlock CreateAnalogueGridLabel(string text, int row, int column)
    {
        var label = new TextBlock
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, column);
        return label;
    }

    /// <summary>
    /// An 80-wide text box bound two-way to path and placed at row and column. The optional
    /// visibilityPath hides it, which the third calibration point uses.
    /// </summary>
    private static TextBox CreateAnalogueCalibrationBox(int row, int column, string path, string tip, string? visibilityPath = null)
    {
        var box = new TextBox { Width = 80 };
        Grid.SetRow(box, row);
        Grid.SetColumn(box, column);
        box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        if (visibilityPath != null)
        {
            box.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        }

        ToolTip.SetTip(box, tip);
        return box;
    }

    /// <summary>
    /// A text box tagged with a style class and bound two-way. The output panel reuses it for the
    /// channel name.
    /// </summary>
    private static TextBox CreateAnalogueTextBox(string styleClass, string path)
    {
        var box = new TextBox();
        box.Classes.Add(styleClass);
        box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return box;
    }

    /// <summary>
    /// The visibility binding is always Input.AllowPullResistors, whatever path is passed. The path
    /// only selects the property the switch toggles.
    /// </summary>
    private static ToggleSwitch CreateAnaloguePullSwitch(string path, string tip)
    {
        var toggle = new ToggleSwitch();
        toggle.Bind(Visual.IsVisibleProperty, new Binding("Input.AllowPullResistors"));
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        toggle.OffContent = "Off";
        toggle.OnContent = "On";
        ToolTip.SetTip(toggle, tip);
        return toggle;
    }

    /// <summary>
    /// A read-only panel for the system CAN input node: its title and two hint lines, with no
    /// editable fields.
    /// </summary>
    private static Control BuildSystemCanInputProperties()
    {
        // One immutable brush is shared by both hint texts.
        var hintBrush = new ImmutableSolidColorBrush(0xFFD0C3E8);

        var title = new TextBlock();
        title.Classes.Add("nodePropertiesTitle");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var titleGroup = new Border { Child = title };
        titleGroup.Classes.Add("settingGroup");

        var hints = new StackPanel { Spacing = 6d };
        hints.Children.Add(new TextBlock
        {
            Foreground = hintBrush,
            TextWrapping = TextWrapping.Wrap,
            Text = "System CAN input. Connect this node to output channels."
        });
        hints.Children.Add(new TextBlock
        {
            Foreground = hintBrush,
            TextWrapping = TextWrapping.Wrap,
            Text = "For Custom CAN logic rule inputs, add decoded CAN RX signal nodes."
        });

        var hintGroup = new Border { Child = hints };
        hintGroup.Classes.Add("settingGroup");

        var content = new StackPanel { Spacing = 6d };
        content.Children.Add(titleGroup);
        content.Children.Add(hintGroup);

        var root = new Border { Child = content };
        root.Classes.Add("ioFlowProperties");
        return root;
    }

    private partial class NodePropertyPanels
    {
        /// <summary>
        /// Item content for the CAN TX message list. The [!Property] indexer initializer is
        /// shorthand for binding Text to each message item's SelectionSummary.
        /// </summary>
        public static Control BuildMessageSummaryItem()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("SelectionSummary")
            };
        }

        /// <summary>
        /// Built with nested object initializers: a title group bound to Title and a fixed hint
        /// group.
        /// </summary>
        public static Control BuildIgnitionProperties()
        {
            return new Border
            {
                Classes = { "ioFlowProperties" },
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new Border
                        {
                            Classes = { "settingGroup" },
                            Child = new TextBlock
                            {
                                Classes = { "nodePropertiesTitle" },
                                [!TextBlock.TextProperty] = new Binding("Title")
                            }
                        },
                        new Border
                        {
                            Classes = { "settingGroup" },
                            Child = new TextBlock
                            {
                                Foreground = new ImmutableSolidColorBrush(0xFFD0C3E8),
                                TextWrapping = TextWrapping.Wrap,
                                Text = "Ignition input source. Connect this node to output channels."
                            }
                        }
                    }
                }
            };
        }
    }

    /// <summary>
    /// Items panel for the channel type choice. It is a UniformGrid whose column count follows the
    /// number of options, so all segments share one row at equal width. For example, three options
    /// give three columns, each a third of the track. The path resolves against the ListBox's
    /// DataContext, the output node.
    /// </summary>
    private static Panel BuildInputChannelTypePanel()
    {
        var grid = new UniformGrid();
        grid.Bind(UniformGrid.ColumnsProperty, new Binding("AvailableInputChannelTypes.Count"));
        return grid;
    }

    /// <summary>
    /// A centred, wrapping label for each option, so long option names break onto two lines inside
    /// a narrow segment.
    /// </summary>
    private static Control BuildLabelItem()
    {
        var label = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        return label;
    }

    /// <summary>
    /// Panel for math source nodes: the title, a description and source selector, and the live
    /// value.
    /// </summary>
    private static Control BuildMathSourceProperties()
    {
        var root = new Border();
        root.Classes.Add("ioFlowProperties");

        var content = new StackPanel { Spacing = 8d };
        root.Child = content;

        var titleGroup = new Border();
        titleGroup.Classes.Add("settingGroup");
        content.Children.Add(titleGroup);

        var title = new TextBlock();
        title.Classes.Add("nodePropertiesTitle");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleGroup.Child = title;

        var sourceGroup = new Border();
        sourceGroup.Classes.Add("settingGroup");
        content.Children.Add(sourceGroup);

        var sourcePanel = new StackPanel { Spacing = 6d };
        sourceGroup.Child = sourcePanel;

        var sourceDescription = new TextBlock();
        sourceDescription.Classes.Add("ioFlowFieldLabel");
        // SourceDescription uses the label style but is bound, so its text follows the selected
        // source.
        sourceDescription.Bind(TextBlock.TextProperty, new Binding("SourceDescription"));
        sourceDescription.TextWrapping = TextWrapping.Wrap;
        sourcePanel.Children.Add(sourceDescription);

        var sourceLabel = new TextBlock { Text = "Source assignment" };
        sourceLabel.Classes.Add("ioFlowFieldLabel");
        sourcePanel.Children.Add(sourceLabel);

        var sourceSelector = new ComboBox();
        sourceSelector.Classes.Add("nodeSourceSelector");
        sourceSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableSources"));
        sourceSelector.DisplayMemberBinding = new Binding("Label");
        sourceSelector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSource") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(sourceSelector, "Select the decoded CAN RX signal or system value. Connected operands follow this node.");
        sourcePanel.Children.Add(sourceSelector);

        var liveGroup = new Border();
        liveGroup.Classes.Add("settingGroup");
        content.Children.Add(liveGroup);

        var livePanel = new StackPanel { Spacing = 6d };
        liveGroup.Child = livePanel;

        var liveLabel = new TextBlock { Text = "Live value" };
        liveLabel.Classes.Add("ioFlowFieldLabel");
        livePanel.Children.Add(liveLabel);

        var liveValue = new TextBlock();
        liveValue.Bind(TextBlock.TextProperty, new Binding("LiveValueText"));
        liveValue.TextWrapping = TextWrapping.Wrap;
        livePanel.Children.Add(liveValue);

        return root;
    }

    private partial class NodePropertyPanels
    {
        /// <summary>
        /// Builds the math rule panel from local helpers. It shows the live operand, result and
        /// usage texts, then the operation, hysteresis and operand source settings. Groups hide
        /// when ShowOperandB or SupportsHysteresis is false.
        /// </summary>
        public static Control BuildMathRuleProperties()
        {
            Border CreateGroup()
            {
                Border group = new Border();
                group.Classes.Add("settingGroup");
                return group;
            }

            TextBlock CreateLabel(string text)
            {
                TextBlock label = new TextBlock();
                label.Classes.Add("ioFlowFieldLabel");
                label.Text = text;
                return label;
            }

            TextBlock CreateLiveValue(string path, bool styled)
            {
                TextBlock value = new TextBlock();
                if (styled)
                {
                    value.Classes.Add("mathLiveValue");
                }
                value.Bind(TextBlock.TextProperty, new Binding(path));
                value.TextWrapping = TextWrapping.Wrap;
                return value;
            }

            // Binds to a path on the nearest UserControl ancestor instead of the node. This is
            // used for lists that live on the view's DataContext.
            Binding CreateParentBinding(string path)
            {
                return new Binding(path)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                };
            }

            Border border = new Border();
            border.Classes.Add("ioFlowProperties");

            StackPanel stackPanel = new StackPanel { Spacing = 6.0 };
            border.Child = stackPanel;

            // Title
            Border titleGroup = CreateGroup();
            stackPanel.Children.Add(titleGroup);
            TextBlock titleText = new TextBlock();
            titleText.Classes.Add("nodePropertiesTitle");
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleGroup.Child = titleText;

            // Operand A live value
            Border operandAGroup = CreateGroup();
            stackPanel.Children.Add(operandAGroup);
            StackPanel operandAPanel = new StackPanel { Spacing = 6.0 };
            operandAGroup.Child = operandAPanel;
            operandAPanel.Children.Add(CreateLabel("Operand A - live value"));
            // Operand and rule result texts carry the mathLiveValue class; the usage text does
            // not.
            operandAPanel.Children.Add(CreateLiveValue("LiveOperandAText", true));

            // Operand B live value
            Border operandBGroup = CreateGroup();
            stackPanel.Children.Add(operandBGroup);
            operandBGroup.Bind(Visual.IsVisibleProperty, new Binding("ShowOperandB"));
            StackPanel operandBPanel = new StackPanel { Spacing = 6.0 };
            operandBGroup.Child = operandBPanel;
            operandBPanel.Children.Add(CreateLabel("Operand B - live value"));
            operandBPanel.Children.Add(CreateLiveValue("LiveOperandBText", true));

            // Rule result
            Border ruleResultGroup = CreateGroup();
            stackPanel.Children.Add(ruleResultGroup);
            StackPanel ruleResultPanel = new StackPanel { Spacing = 6.0 };
            ruleResultGroup.Child = ruleResultPanel;
            ruleResultPanel.Children.Add(CreateLabel("Rule result"));
            ruleResultPanel.Children.Add(CreateLiveValue("LiveRuleResultText", true));

            // Output / rule usage
            Border outputGroup = CreateGroup();
            stackPanel.Children.Add(outputGroup);
            StackPanel outputPanel = new StackPanel { Spacing = 6.0 };
            outputGroup.Child = outputPanel;
            outputPanel.Children.Add(CreateLabel("Output / rule usage"));
            outputPanel.Children.Add(CreateLiveValue("LiveResultText", false));

            // Operation
            Border operationGroup = CreateGroup();
            stackPanel.Children.Add(operationGroup);
            StackPanel operationPanel = new StackPanel { Spacing = 6.0 };
            operationGroup.Child = operationPanel;
            operationPanel.Children.Add(CreateLabel("Operation"));
            ComboBox operationComboBox = new ComboBox();
            operationPanel.Children.Add(operationComboBox);
            // Operation uses SelectedIndex, so an entry's position in MathOperations is the value
            // written to Rule.Operation. Picking the third entry, for example, writes 2.
            // Reordering that list changes which operation each stored number means.
            operationComboBox.Bind(ItemsControl.ItemsSourceProperty, CreateParentBinding("DataContext.MathOperations"));
            operationComboBox.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("Rule.Operation") { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(operationComboBox, "Select the logic or arithmetic operation this rule will perform.");

            // Hysteresis
            Border hysteresisGroup = CreateGroup();
            stackPanel.Children.Add(hysteresisGroup);
            // The group, its label and the toggle all bind SupportsHysteresis, so they hide
            // together.
            hysteresisGroup.Bind(Visual.IsVisibleProperty, new Binding("SupportsHysteresis"));
            StackPanel hysteresisPanel = new StackPanel { Spacing = 6.0 };
            hysteresisGroup.Child = hysteresisPanel;

            TextBlock hysteresisLabel = CreateLabel("Hysteresis");
            hysteresisLabel.Bind(Visual.IsVisibleProperty, new Binding("SupportsHysteresis"));
            hysteresisPanel.Children.Add(hysteresisLabel);

            ToggleSwitch toggleSwitch = new ToggleSwitch();
            hysteresisPanel.Children.Add(toggleSwitch);
            toggleSwitch.Classes.Add("mathHysteresis");
            toggleSwitch.Bind(Visual.IsVisibleProperty, new Binding("SupportsHysteresis"));
            toggleSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("Rule.IsHysteresisEnabled") { Mode = BindingMode.TwoWay });
            toggleSwitch.OffContent = "Disabled";
            toggleSwitch.OnContent = "Enabled";
            ToolTip.SetTip(toggleSwitch, "Use separate ON and OFF thresholds for comparison rules to reduce chatter.");

            Grid grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                ColumnSpacing = 8.0,
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            hysteresisPanel.Children.Add(grid);
            // The threshold boxes have their own switch: they show only while
            // IsHysteresisConfigurationEnabled is true, even when the group itself is visible.
            grid.Bind(Visual.IsVisibleProperty, new Binding("IsHysteresisConfigurationEnabled"));

            // The ON label and box sit in column 0 and the OFF label and box in column 1, with
            // labels in row 0 and boxes in row 1.
            grid.Children.Add(CreateLabel("ON threshold"));

            TextBlock offThresholdLabel = CreateLabel("OFF threshold");
            Grid.SetColumn(offThresholdLabel, 1);
            grid.Children.Add(offThresholdLabel);

            TextBox onThresholdBox = new TextBox();
            grid.Children.Add(onThresholdBox);
            onThresholdBox.Classes.Add("mathOnThreshold");
            Grid.SetRow(onThresholdBox, 1);
            onThresholdBox.Bind(TextBox.TextProperty, new Binding("Rule.OnThreshold") { Mode = BindingMode.TwoWay });

            TextBox offThresholdBox = new TextBox();
            grid.Children.Add(offThresholdBox);
            offThresholdBox.Classes.Add("mathOffThreshold");
            Grid.SetRow(offThresholdBox, 1);
            Grid.SetColumn(offThresholdBox, 1);
            offThresholdBox.Bind(TextBox.TextProperty, new Binding("Rule.OffThreshold") { Mode = BindingMode.TwoWay });

            // Operand A source
            Border operandASourceGroup = CreateGroup();
            stackPanel.Children.Add(operandASourceGroup);
            StackPanel operandASourcePanel = new StackPanel { Spacing = 6.0 };
            operandASourceGroup.Child = operandASourcePanel;
            operandASourcePanel.Children.Add(CreateLabel("Operand A source"));

            ComboBox operandASourceComboBox = new ComboBox();
            operandASourcePanel.Children.Add(operandASourceComboBox);
            operandASourceComboBox.Classes.Add("mathOperandASource");
            // Both operand selectors list the same ConnectedSourceOptions but write to separate
            // properties, so choosing B leaves A as it was.
            operandASourceComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("ConnectedSourceOptions"));
            operandASourceComboBox.DisplayMemberBinding = new Binding("Label");
            operandASourceComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOperandASource") { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(operandASourceComboBox, "Choose a connected source or a constant. Wire other sources to the A/B connectors to use them.");

            TextBlock operandAConstantLabel = CreateLabel("Operand A constant");
            // The constant label and box appear only while ShowOperandAConstant is true.
            operandAConstantLabel.Bind(Visual.IsVisibleProperty, new Binding("ShowOperandAConstant"));
            operandASourcePanel.Children.Add(operandAConstantLabel);

            TextBox operandAConstantBox = new TextBox();
            operandASourcePanel.Children.Add(operandAConstantBox);
            operandAConstantBox.Bind(Visual.IsVisibleProperty, new Binding("ShowOperandAConstant"));
            operandAConstantBox.Bind(TextBox.TextProperty, new Binding("Rule.OperandAConstant") { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(operandAConstantBox, "Numeric constant used for operand A.");

            // Operand B source
            Border operandBSourceGroup = CreateGroup();
            stackPanel.Children.Add(operandBSourceGroup);
            // The B source group, its label and its selector hide together when ShowOperandB is
            // false.
            operandBSourceGroup.Bind(Visual.IsVisibleProperty, new Binding("ShowOperandB"));
            StackPanel operandBSourcePanel = new StackPanel { Spacing = 6.0 };
            operandBSourceGroup.Child = operandBSourcePanel;

            TextBlock operandBSourceLabel = CreateLabel("Operand B source");
            operandBSourceLabel.Bind(Visual.IsVisibleProperty, new Binding("ShowOperandB"));
            operandBSourcePanel.Children.Add(operandBSourceLabel);

            ComboBox operandBSourceComboBox = new ComboBox();
            operandBSourcePanel.Children.Add(operandBSourceComboBox);
            operandBSourceComboBox.Classes.Add("mathOperandBSource");
            operandBSourceComboBox.Bind(Visual.IsVisibleProperty, new Binding("ShowOperandB"));
            operandBSourceComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("ConnectedSourceOptions"));
            operandBSourceComboBox.DisplayMemberBinding = new Binding("Label");
            operandBSourceComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOperandBSource") { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(operandBSourceComboBox, "Choose a connected source or a constant. Reassigning B does not change A.");

            TextBlock operandBConstantLabel = CreateLabel("Operand B constant");
            operandBConstantLabel.Bind(Visual.IsVisibleProperty, new Binding("ShowOperandBConstant"));
            operandBSourcePanel.Children.Add(operandBConstantLabel);

            TextBox operandBConstantBox = new TextBox();
            operandBSourcePanel.Children.Add(operandBConstantBox);
            operandBConstantBox.Bind(Visual.IsVisibleProperty, new Binding("ShowOperandBConstant"));
            operandBConstantBox.Bind(TextBox.TextProperty, new Binding("Rule.OperandBConstant") { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(operandBConstantBox, "Numeric constant used for operand B.");

            return border;
        }
    }

    private partial class NodePropertyPanels
    {
        /// <summary>
        /// CAN TX panel. It holds the title, a mode and enable grid, the stored message choice,
        /// one-shot or periodic mode with a period slider, and the validation and hint text.
        /// </summary>
        public static Control BuildCanTxProperties()
        {
            var root = new Border();
            root.Classes.Add("ioFlowProperties");

            var content = new StackPanel();
            root.Child = content;
            content.Spacing = 8;

            var titleGroup = new Border();
            content.Children.Add(titleGroup);
            titleGroup.Classes.Add("settingGroup");
            var title = new TextBlock();
            titleGroup.Child = title;
            title.Classes.Add("nodePropertiesTitle");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));

            var stateGroup = new Border();
            content.Children.Add(stateGroup);
            stateGroup.Classes.Add("settingGroup");
            var stateGrid = new Grid();
            stateGroup.Child = stateGrid;
            // Labels go in the Auto column and values in the star column. The two rows hold the
            // mode text and the enable switch.
            stateGrid.ColumnDefinitions = new ColumnDefinitions("Auto,*");
            stateGrid.RowDefinitions = new RowDefinitions("Auto,Auto");
            stateGrid.ColumnSpacing = 10;
            stateGrid.RowSpacing = 6;

            var modeLabel = new TextBlock();
            stateGrid.Children.Add(modeLabel);
            Grid.SetRow(modeLabel, 0);
            Grid.SetColumn(modeLabel, 0);
            modeLabel.Classes.Add("ioFlowFieldLabel");
            modeLabel.VerticalAlignment = VerticalAlignment.Center;
            modeLabel.Text = "Current mode";

            var modeText = new TextBlock();
            stateGrid.Children.Add(modeText);
            Grid.SetRow(modeText, 0);
            Grid.SetColumn(modeText, 1);
            modeText.TextWrapping = TextWrapping.Wrap;
            modeText.Bind(TextBlock.TextProperty, new Binding("ModeText"));

            var stateLabel = new TextBlock();
            stateGrid.Children.Add(stateLabel);
            Grid.SetRow(stateLabel, 1);
            Grid.SetColumn(stateLabel, 0);
            stateLabel.Classes.Add("ioFlowFieldLabel");
            stateLabel.VerticalAlignment = VerticalAlignment.Center;
            stateLabel.Text = "State";

            var enabledSwitch = new ToggleSwitch();
            stateGrid.Children.Add(enabledSwitch);
            enabledSwitch.Classes.Add("canTxEnabled");
            Grid.SetRow(enabledSwitch, 1);
            Grid.SetColumn(enabledSwitch, 1);
            // The switch writes straight to Message.IsEnabled on the node's message, two-way.
            enabledSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("Message.IsEnabled") { Mode = BindingMode.TwoWay });
            enabledSwitch.OffContent = "Disabled";
            enabledSwitch.OnContent = "Enabled";
            ToolTip.SetTip(enabledSwitch, "Enable or disable this stored TX message without deleting its output-channel assignment. Save to controller to apply.");

            var messageGroup = new Border();
            content.Children.Add(messageGroup);
            messageGroup.Classes.Add("settingGroup");
            var messagePanel = new StackPanel();
            messageGroup.Child = messagePanel;
            messagePanel.Spacing = 6;

            var messageLabel = new TextBlock();
            messagePanel.Children.Add(messageLabel);
            messageLabel.Classes.Add("ioFlowFieldLabel");
            messageLabel.Text = "Stored TX message";

            var messageComboBox = new ComboBox();
            messagePanel.Children.Add(messageComboBox);
            messageComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableMessages"));
            // SelectedValueBinding takes each message's Index, so the two-way SelectedValue syncs
            // an index with SelectedMessageIndex rather than a message object.
            messageComboBox.SelectedValueBinding = new Binding("Index");
            messageComboBox.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("SelectedMessageIndex") { Mode = BindingMode.TwoWay });
            // Each list item is rendered by BuildMessageSummaryItem, which shows its
            // SelectionSummary.
            messageComboBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildMessageSummaryItem());

            var txModeGroup = new Border();
            content.Children.Add(txModeGroup);
            txModeGroup.Classes.Add("settingGroup");
            var txModePanel = new StackPanel();
            txModeGroup.Child = txModePanel;
            txModePanel.Spacing = 6;

            var txModeLabel = new TextBlock();
            txModePanel.Children.Add(txModeLabel);
            txModeLabel.Classes.Add("ioFlowFieldLabel");
            txModeLabel.Text = "TX mode";

            var periodicSwitch = new ToggleSwitch();
            txModePanel.Children.Add(periodicSwitch);
            periodicSwitch.HorizontalAlignment = HorizontalAlignment.Left;
            periodicSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("EditIsPeriodic") { Mode = BindingMode.TwoWay });
            periodicSwitch.OffContent = "One-shot";
            periodicSwitch.OnContent = "Periodic";
            ToolTip.SetTip(periodicSwitch, "One-shot transmits once when triggered; periodic repeats at the configured interval while active.");

            var periodGroup = new Border();
            content.Children.Add(periodGroup);
            periodGroup.Classes.Add("settingGroup");
            // The period group shows only while EditIsPeriodic is true, so one-shot mode hides the
            // period entirely.
            periodGroup.Bind(Visual.IsVisibleProperty, new Binding("EditIsPeriodic"));
            var periodPanel = new StackPanel();
            periodGroup.Child = periodPanel;
            periodPanel.Spacing = 6;

            var periodLabel = new TextBlock();
            periodPanel.Children.Add(periodLabel);
            periodLabel.Classes.Add("ioFlowFieldLabel");
            periodLabel.Text = "Period (ms)";

            var periodGrid = new Grid();
            periodPanel.Children.Add(periodGrid);
            periodGrid.Classes.Add("sliderWithValue");
            periodGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            periodGrid.ColumnSpacing = 8;

            var periodSlider = new Slider();
            periodGrid.Children.Add(periodSlider);
            // Range and step come from the node, and snapping makes every drag land on a tick.
            // With a minimum of 100 and a step of 100, a drag that stops at 1,240 stores 1,200.
            periodSlider.Bind(RangeBase.MinimumProperty, new Binding("PeriodMinimum"));
            periodSlider.Bind(RangeBase.MaximumProperty, new Binding("PeriodMaximum"));
            periodSlider.Bind(Slider.TickFrequencyProperty, new Binding("PeriodStep"));
            periodSlider.Bind(RangeBase.SmallChangeProperty, new Binding("PeriodStep"));
            periodSlider.Bind(RangeBase.LargeChangeProperty, new Binding("PeriodStep"));
            periodSlider.IsSnapToTickEnabled = true;
            periodSlider.Bind(RangeBase.ValueProperty, new Binding("EditTimeoutMs") { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(periodSlider, "Periodic TX: 100 to 30,000 ms in 100 ms steps.");

            var periodEditor = new SliderValueEditor();
            periodGrid.Children.Add(periodEditor);
            periodEditor.MinWidth = 62;
            // The editor shows EditTimeoutMs with a unit suffix, so 1500 shows as 1500 ms.
            periodEditor.Bind(SliderValueEditor.TextProperty, new Binding("EditTimeoutMs") { StringFormat = "{0} ms" });

            var hintGroup = new Border();
            content.Children.Add(hintGroup);
            hintGroup.Classes.Add("settingGroup");
            var hintPanel = new StackPanel();
            hintGroup.Child = hintPanel;
            hintPanel.Spacing = 6;

            var validationText = new TextBlock();
            hintPanel.Children.Add(validationText);
            validationText.Foreground = new ImmutableSolidColorBrush(0xFFD7B66B);
            validationText.TextWrapping = TextWrapping.Wrap;
            // The validation line shows only while HasValidationMessage is true.
            validationText.Bind(TextBlock.TextProperty, new Binding("ValidationMessage"));
            validationText.Bind(Visual.IsVisibleProperty, new Binding("HasValidationMessage"));

            var hintText = new TextBlock();
            hintPanel.Children.Add(hintText);
            hintText.Foreground = new ImmutableSolidColorBrush(0xFFD0C3E8);
            hintText.TextWrapping = TextWrapping.Wrap;
            hintText.Text = "Connect an output channel to assign its trigger. Configure the stored message in CAN Messages. Save to controller to persist changes.";

            return root;
        }
    }

    /// <summary>
    /// The selection glow takes the node's border colour. Its blur and spread are divided by the
    /// editor zoom, so the glow keeps the same size on screen at any zoom.
    /// </summary>
    private static readonly IMultiValueConverter NodeSelectionShadowConverter =
        new FuncMultiValueConverter<object?, BoxShadows>(values =>
        {
            // A missing, non-double or non-positive zoom counts as 1, which also keeps the
            // divisions below finite. At zoom 2 the shadow gets blur 9 and spread 1.5; at zoom 0.5
            // it gets blur 36 and spread 6.
            var zoom = values.Count > 0 && values[0] is double z && z > 0 ? z : 1d;
            // A BorderHex that is missing or does not parse as a colour falls back to the default
            // accent colour.
            var color = values.Count > 1 && values[1] is string hex && Color.TryParse(hex, out var parsed)
                ? parsed
                : Color.FromUInt32(0xFFC8A7FF);
            return new BoxShadows(new BoxShadow
            {
                Blur = 18 / zoom,
                Spread = 3 / zoom,
                Color = color,
            });
        });

    /// <summary>
    /// Null whenever the DataContext is not a MainWindowViewModel or it has no graph. Each handler
    /// that uses it then does nothing.
    /// </summary>
    private IoFlowGraphViewModel? IoFlowGraph => (DataContext as MainWindowViewModel)?.IoFlowGraph;

    private void OnIoFlowUndoKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Control alone matches, so Ctrl+Shift+Z and other combinations do not. The handler
        // was added without handledEventsToo, so a key press that a focused control has already
        // handled never reaches it.
        if (e.Key == Key.Z && e.KeyModifiers == KeyModifiers.Control && IoFlowGraph?.UndoCommand is { } undo
            && undo.CanExecute(null))
        {
            // Undo runs only when the command allows it. In that case the press is marked handled
            // and stops bubbling; otherwise it goes on unhandled.
            undo.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Delete removes the selected connection when there is one, else the selected nodes, once
    /// the key is released: a confirmation opened while it is down takes its key-up, and the
    /// editor, still counting Delete as held, no longer selects nodes on click.
    /// </summary>
    private void OnIoFlowEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys other than Delete pass through untouched.
        if (e.Key != Key.Delete || IoFlowGraph is null)
        {
            return;
        }

        ((InputElement)sender!).KeyUp -= OnIoFlowEditorDeleteKeyUp;
        ((InputElement)sender!).KeyUp += OnIoFlowEditorDeleteKeyUp;
        // Removing the handler before adding it keeps a single subscription even when key repeat
        // sends many KeyDown events for one press. Marking the press handled keeps it from
        // handlers further along the route that skip handled events.
        e.Handled = true;
    }

    private void OnIoFlowEditorDeleteKeyUp(object? sender, KeyEventArgs e)
    {
        // A key-up for another key, or one that arrives with no graph, leaves the subscription in
        // place for the next Delete release.
        if (e.Key != Key.Delete || IoFlowGraph is not { } graph)
        {
            return;
        }

        ((InputElement)sender!).KeyUp -= OnIoFlowEditorDeleteKeyUp;
        // A selected connection takes precedence: when one exists, only it is removed and the
        // selected nodes stay.
        System.Windows.Input.ICommand command = graph.SelectedConnection is not null
            ? graph.RemoveSelectedConnectionCommand
            : graph.RemoveSelectedNodesCommand;
        // The command is checked first, so a removal it refuses does nothing, but the key-up is
        // still marked handled.
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Each container follows its node's Location both ways, so nodes sit where the view model
    /// puts them and drags write back. Its rendered size is handed to the node for auto arrange.
    /// The binding stays when the container is cleared: clearing the value would write 0,0 back
    /// to the node; a reused container follows its new node's DataContext.
    /// </summary>
    private void OnIoFlowContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        e.Container.Bind(ItemContainer.LocationProperty, new Binding("Location") { Mode = BindingMode.TwoWay });
        // SizeChanged is added on every prepare and removed on every clear, so a reused container
        // carries one subscription at a time.
        e.Container.SizeChanged += OnIoFlowContainerSizeChanged;
    }

    private void OnIoFlowContainerClearing(object? sender, ContainerClearingEventArgs e)
    {
        // Detaching here keeps a container that is later prepared again from reporting each size
        // change twice.
        e.Container.SizeChanged -= OnIoFlowContainerSizeChanged;
    }

    private static void OnIoFlowContainerSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is Control { DataContext: IoFlowNodeViewModel node })
        {
            // Containers whose DataContext is not an IoFlowNodeViewModel are ignored. Others pass
            // each new rendered size straight to their node.
            node.MeasuredSize = e.NewSize;
        }
    }

    /// <summary>
    /// Shows the tab's inline name editor (carried in the menu item's Tag) filled with the name.
    /// </summary>
    private void OnRenameCanvasClick(object? sender, RoutedEventArgs e)
    {
        // The editor comes from the menu item's Tag and the canvas from the editor's DataContext;
        // if either is missing, nothing happens. The text is refilled from the current name each
        // time, so an abandoned edit does not come back.
        if (sender is MenuItem { Tag: TextBox editor } && editor.DataContext is IoFlowCanvasViewModel canvas)
        {
            editor.Text = canvas.Name;
            editor.IsVisible = true;
            // Focus is taken once the closing menu has handed focus back.
            Dispatcher.UIThread.Post(() =>
            {
                editor.Focus();
                editor.SelectAll();
            });
        }
    }

    /// <summary>
    /// Enter commits the new name, Escape cancels; either way the editor hides again.
    /// </summary>
    private void OnCanvasNameKeyDown(object? sender, KeyEventArgs e)
    {
        // Other keys pass through, so typing in the box works normally.
        if (sender is not TextBox editor || (e.Key != Key.Enter && e.Key != Key.Escape))
        {
            return;
        }

        if (e.Key == Key.Enter && editor.DataContext is IoFlowCanvasViewModel canvas)
        {
            // A null Text is stored as an empty name. No trimming or checking is done here.
            canvas.Name = editor.Text ?? string.Empty;
        }
        // Hiding here matters because the lost-focus handler commits only while the editor is
        // visible. Escape therefore hides without writing, and Enter does not write a second time.
        editor.IsVisible = false;
        e.Handled = true;
    }

    /// <summary>
    /// Leaving a visible editor commits the name, as Enter does.
    /// </summary>
    private void OnCanvasNameLostFocus(object? sender, RoutedEventArgs e)
    {
        // Runs only for a visible editor, so after Enter or Escape has hidden it, losing focus
        // writes nothing.
        if (sender is TextBox { IsVisible: true } editor)
        {
            if (editor.DataContext is IoFlowCanvasViewModel canvas)
            {
                canvas.Name = editor.Text ?? string.Empty;
            }
            editor.IsVisible = false;
        }
    }

    /// <summary>
    /// A Nodify connection between the endpoints' anchors. Stroke, thickness and label follow the
    /// connection view model; hovering sets IsHovered and a click selects it.
    /// </summary>
    private Control BuildConnectionTemplate(IoFlowConnectionViewModel connection, INameScope scope)
    {
        // Fixed text colours and size are set here; stroke, thickness and label are bound from the
        // connection view model below.
        var line = new Connection
        {
            Foreground = Solid(0xFFE9E1F8),
            TextBackground = Solid(0xCC221C34),
            FontSize = 12,
        };
        // The endpoints bind to each connector's Anchor, so the line follows the ports as nodes
        // move.
        line.Bind(BaseConnection.SourceProperty, new Binding("Source.Anchor"));
        line.Bind(BaseConnection.TargetProperty, new Binding("Target.Anchor"));
        line.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new Binding("Stroke"));
        line.Bind(Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty, new Binding("StrokeThickness"));
        line.Bind(BaseConnection.TextProperty, new Binding("Label"));
        // These handlers capture the template's connection argument and set IsHovered on it
        // directly.
        line.PointerEntered += (_, _) => connection.IsHovered = true;
        line.PointerExited += (_, _) => connection.IsHovered = false;
        line.PointerPressed += (_, e) =>
        {
            // Only a left press selects the connection, and that press is then marked handled.
            // Other buttons, or a missing graph, leave the event to the editor.
            if (IoFlowGraph?.SelectConnectionCommand is { } select && e.GetCurrentPoint(line).Properties.IsLeftButtonPressed)
            {
                select.Execute(connection);
                e.Handled = true;
            }
        };
        return line;
    }

    /// <summary>
    /// The output-channel panel: channel and name, input channel type, duty and retries,
    /// thresholds or scaling for analogue inputs, current limits, timing, and the live state.
    /// Every binding resolves against the OutputNodeViewModel set as DataContext.
    /// </summary>
    private static Control BuildOutputNodeProperties(OutputNodeViewModel node, INameScope scope)
    {
        var title = new TextBlock();
        title.Classes.Add("nodePropertiesTitle");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var channelSelector = new ComboBox();
        channelSelector.Classes.Add("nodeSourceSelector");
        channelSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("OutputChannelNumbers"));
        channelSelector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOutputChannelNumber") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(channelSelector, "Select the output channel. Channels already on the canvas are excluded.");
        // The name box reuses the analogue text box helper, bound two-way to ChannelName, and
        // MaxLength caps it at 3 characters.
        var nameBox = CreateAnalogueTextBox("outputChannelName", "ChannelName");
        nameBox.MaxLength = 3;

        // The channel type is a ListBox styled as a segmented control, one segment per option in a
        // single-row grid, with the selected option bound two-way to
        // SelectedInputChannelTypeOption.
        var typeChoice = new ListBox();
        typeChoice.Classes.Add("segmentedChoice");
        typeChoice.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableInputChannelTypes"));
        typeChoice.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedInputChannelTypeOption") { Mode = BindingMode.TwoWay });
        typeChoice.ItemsPanel = new FuncTemplate<Panel?>(() => BuildInputChannelTypePanel());
        typeChoice.ItemTemplate = new FuncDataTemplate<OutputChannelTypeOption>((_, _) => BuildLabelItem());
        var typeTrack = new Border { Child = typeChoice };
        typeTrack.Classes.Add("segmentedTrack");
        var typeHint = new TextBlock { Foreground = Solid(0xFFD7B66B) };
        typeHint.Bind(TextBlock.TextProperty, new Binding("InputChannelTypeSelectionHint"));
        // The hint shows only while a channel type still has to be chosen.
        typeHint.Bind(Visual.IsVisibleProperty, new Binding("IsInputChannelTypeSelectionRequired"));

        // The duty group shows only when ShowDutyConfiguration is true. Its slider runs from 0 to
        // 100 in steps of 1 with a LargeChange of 10, and a value of 42.4 shows as 42%.
        var dutyGroup = CreateAnalogueSettingGroup(
            CreateOutputSlider("PWM duty", "DutyValue", 0, 100, 1, "{0:0}%"), "ShowDutyConfiguration");
        var retryGroup = CreateAnalogueSettingGroup(CreateOutputSlider("Retry count", "RetryCountValue", 0, 10, 1, "{0:0}"));
        retryGroup.Classes.Add("retryCountGroup");
        // The withDuty class follows ShowDutyConfiguration. With duty hidden, the retry group
        // spans both columns; with duty shown, it takes column 1 beside the duty group in column
        // 0.
        retryGroup.BindClass("withDuty", new Binding("ShowDutyConfiguration"), null!);
        var dutyRetryGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
        dutyRetryGrid.Children.Add(dutyGroup);
        dutyRetryGrid.Children.Add(retryGroup);

        var negativeGoing = new ToggleSwitch { OnContent = "Negative-going", OffContent = "Positive-going" };
        negativeGoing.Bind(ToggleButton.IsCheckedProperty, new Binding("UsesNegativeGoingThresholds") { Mode = BindingMode.TwoWay });
        // With the OnThreshold range path, the slider's bounds bind to OnThresholdMinimum and
        // OnThresholdMaximum and replace the 0 and 0 passed here. Values show with up to two
        // decimals, so 3.456 shows as 3.46.
        var onThreshold = CreateOutputSlider("ON threshold", "OnThresholdValue", 0, 0, 0.01, "{0:0.##}", "OnThreshold");
        // The tooltip is bound on the whole label-and-slider stack, so it also shows over the
        // label.
        onThreshold.Bind(ToolTip.TipProperty, new Binding("OnThresholdTooltip"));
        var offThreshold = CreateOutputSlider("OFF threshold", "OffThresholdValue", 0, 0, 0.01, "{0:0.##}", "OffThreshold");
        offThreshold.Bind(ToolTip.TipProperty, new Binding("OffThresholdTooltip"));

        var intermittentHint = new TextBlock
        {
            Foreground = Solid(0xFFD0C3E8),
            Text = "Select the Intermittent channel type to use these times.",
        };
        // The hint shows only when ShowIntermittentSelectionHint is true. The intermittent sliders
        // below are disabled through IsIntermittentChannelSelected.
        intermittentHint.Bind(Visual.IsVisibleProperty, new Binding("ShowIntermittentSelectionHint"));

        var liveStatus = new TextBlock();
        liveStatus.Bind(TextBlock.TextProperty, new Binding("OutputStatusText"));
        var liveCurrent = new TextBlock();
        liveCurrent.Bind(TextBlock.TextProperty, new Binding("LiveCurrentText"));

        // Groups stack in this order, and each optional group is shown or hidden as a whole by the
        // Show flag passed as its visibility path. The duty/retry grid sits between them without a
        // group of its own. Both scaling sliders use the Input range path, so they share the
        // bounds InputMinimum and InputMaximum.
        var content = CreateAnalogueFieldStack(
            CreateAnalogueSettingGroup(title),
            CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
                CreateAnalogueFieldLabel("Output channel"), channelSelector,
                CreateAnalogueFieldLabel("Name (3 characters)"), nameBox)),
            CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
                CreateAnalogueFieldLabel("Input channel type"), typeTrack, typeHint), "ShowInputChannelTypeOptions"),
            dutyRetryGrid,
            CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
                CreateAnalogueFieldLabel("Threshold direction"), negativeGoing, onThreshold, offThreshold),
                "ShowAnalogueThresholdConfiguration"),
            CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
                CreateOutputSlider("Scale input minimum", "ScaleMinValue", 0, 0, 0.01, "{0:0.##}", "Input"),
                CreateOutputSlider("Scale input maximum", "ScaleMaxValue", 0, 0, 0.01, "{0:0.##}", "Input"),
                CreateOutputSlider("PWM minimum", "PwmMinValue", 0, 100, 1, "{0:0}%"),
                CreateOutputSlider("PWM maximum", "PwmMaxValue", 0, 100, 1, "{0:0}%")),
                "ShowAnalogueScaledConfiguration"),
            CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
                CreateOutputSlider("Current low threshold", "CurrentThresholdLowValue", 0, 17, 0.1, "{0:0.0} A"),
                CreateOutputSlider("Current high threshold", "CurrentThresholdHighValue", 0, 17, 0.1, "{0:0.0} A"),
                CreateOutputSlider("Inrush delay", "InrushDelayValue", 0, 2, 0.01, "{0:0.00} s"),
                CreateOutputSlider("Inrush current limit", "InrushCurrentLimitValue", 0, 50, 0.1, "{0:0.0} A")),
                "ShowCurrentInrushConfiguration"),
            CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
                CreateOutputSlider("Soft start time", "SoftStartTimeValue", 0, 5, 0.1, "{0:0.0} s", enabledPath: "IsSoftStartTimingEnabled"),
                CreateOutputSlider("Soft stop time", "SoftStopTimeValue", 0, 5, 0.1, "{0:0.0} s", enabledPath: "IsSoftStopTimingEnabled")),
                "ShowTimingConfiguration"),
            CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
                intermittentHint,
                CreateOutputSlider("Intermittent on time", "IntermittentOnTimeValue", 0, 10, 0.1, "{0:0.0} s", enabledPath: "IsIntermittentChannelSelected"),
                CreateOutputSlider("Intermittent off time", "IntermittentOffTimeValue", 0, 10, 0.1, "{0:0.0} s", enabledPath: "IsIntermittentChannelSelected")),
                "ShowIntermittentConfiguration"),
            CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
                CreateAnalogueFieldLabel("Live state"), liveStatus, liveCurrent)));

        var root = new Border { Child = content };
        root.Classes.Add("ioFlowProperties");
        return root;
    }

    /// <summary>
    /// A label over a slider with the click-to-type value editor beside it. With a rangePath the
    /// bounds bind to {rangePath}Minimum and {rangePath}Maximum instead of the fixed ones.
    /// </summary>
    private static StackPanel CreateOutputSlider(string label, string valuePath, double minimum, double maximum,
        double step, string format, string? rangePath = null, string? enabledPath = null)
    {
        // LargeChange is ten steps, so a step of 0.1 gives 1 and a step of 0.01 gives 0.1.
        var slider = new Slider { Minimum = minimum, Maximum = maximum, SmallChange = step, LargeChange = step * 10 };
        if (rangePath != null)
        {
            // Binding the bounds replaces the fixed minimum and maximum set just above.
            slider.Bind(RangeBase.MinimumProperty, new Binding(rangePath + "Minimum"));
            slider.Bind(RangeBase.MaximumProperty, new Binding(rangePath + "Maximum"));
        }
        // The slider writes back to valuePath, and the value editor reads the same path, so both
        // always show one value.
        slider.Bind(RangeBase.ValueProperty, new Binding(valuePath) { Mode = BindingMode.TwoWay });

        var valueEditor = new SliderValueEditor { MinWidth = 62 };
        // The editor text is the value run through the format string, so with {0:0.0} s a value of
        // 1.26 shows as 1.3 s.
        valueEditor.Bind(SliderValueEditor.TextProperty, new Binding(valuePath) { StringFormat = format });

        // No column is set on the editor here; the sliderWithValue class lets the style place it
        // in the Auto column beside the slider.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        grid.Classes.Add("sliderWithValue");
        grid.Children.Add(slider);
        grid.Children.Add(valueEditor);

        var stack = CreateAnalogueFieldStack(CreateAnalogueFieldLabel(label), grid);
        // enabledPath binds IsEnabled on the whole stack, so the label, slider and editor are
        // disabled together.
        if (enabledPath != null)
        {
            stack.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));
        }
        return stack;
    }
}
