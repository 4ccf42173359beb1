using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Cortex.Views;

public partial class IoFlowTabView : UserControl
{
    /// <summary>
    /// One column per available input channel type, so every type sits in a single row and the row
    /// re-splits when the count changes.
    /// </summary>
    private static Control BuildInputChannelTypePanel()
    {
        var grid = new UniformGrid();
        grid.Bind(UniformGrid.ColumnsProperty, new Binding("AvailableInputChannelTypes.Count"));
        return grid;
    }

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
    /// Builds the title, source and live-value groups in that order. Every binding resolves against
    /// the node set as DataContext, so a context without these properties leaves the fields blank.
    /// </summary>
    private static Control BuildNodeProperties()
    {
        var root = new Border();
        // Class names are style selectors, so renaming one here drops its styling.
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
        sourceDescription.Bind(TextBlock.TextProperty, new Binding("SourceDescription"));
        sourceDescription.TextWrapping = TextWrapping.Wrap;
        sourcePanel.Children.Add(sourceDescription);

        var sourceLabel = new TextBlock { Text = "Source assignment" };
        sourceLabel.Classes.Add("ioFlowFieldLabel");
        sourcePanel.Children.Add(sourceLabel);

        var sourceSelector = new ComboBox();
        sourceSelector.Classes.Add("nodeSourceSelector");
        sourceSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableSources"));
        // Each source is shown by its Label, not by its ToString().
        sourceSelector.DisplayMemberBinding = new Binding("Label");
        // TwoWay writes the user's pick back to SelectedSource instead of relying on the
        // property's default binding mode.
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
}
