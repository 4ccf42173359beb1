using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Cortex.Views;

public partial class IoFlowTabView : UserControl
{
    public IoFlowTabView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Each call builds a new tree, since a control can have only one parent.
    /// </summary>
    private static Control BuildSystemCanInputProperties()
    {
        // ARGB value; the leading FF makes it fully opaque. Being immutable, one brush is shared
        // by both hints.
        var hintBrush = new ImmutableSolidColorBrush(0xFFD0C3E8);

        var title = new TextBlock();
        title.Classes.Add("nodePropertiesTitle");
        // Binding has no source, so Title is read from the inherited DataContext; the title shows
        // nothing until such a context is set.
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
}
