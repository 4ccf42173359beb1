using Cortex.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Cortex.Views;

public partial class IoFlowTabView : UserControl
{
    public IoFlowTabView() => InitializeComponent();

    /// <summary>
    /// Builds a new, independent panel on every call and keeps no reference to it. The bindings
    /// have no source, so they resolve against the DataContext inherited where the panel is placed.
    /// That context must expose Title, AvailableSources, SelectedSource and LiveStatusText.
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

        var sourceSelector = new ComboBox();
        sourceSelector.Classes.Add("nodeSourceSelector");
        sourceSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableSources"));
        // Each item in AvailableSources must expose Label, or its entry shows blank.
        sourceSelector.DisplayMemberBinding = new Binding("Label");
        // TwoWay writes the user's pick back to SelectedSource. A value not found among
        // AvailableSources shows no selection.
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

        // Plain text with no binding, so the mode cannot be changed here.
        modePanel.Children.Add(new TextBlock { Text = "Active high (fixed)" });

        var stateGroup = new Border();
        stateGroup.Classes.Add("settingGroup");
        content.Children.Add(stateGroup);

        var statePanel = new StackPanel { Spacing = 6d };
        stateGroup.Child = statePanel;

        var stateLabel = new TextBlock { Text = "Live state" };
        stateLabel.Classes.Add("ioFlowFieldLabel");
        statePanel.Children.Add(stateLabel);

        var stateText = new TextBlock();
        // Updates only when the context raises change notification for LiveStatusText.
        stateText.Bind(TextBlock.TextProperty, new Binding("LiveStatusText"));
        statePanel.Children.Add(stateText);

        return root;
    }
}
