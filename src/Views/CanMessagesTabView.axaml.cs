/*
 * Code-built cells for a CAN messages tab: a name text, check boxes for message and signal rows,
 * and a round activity light. Each builder returns a fresh control whose bindings resolve against
 * the row's DataContext, so one builder can serve every row. The check boxes write ticks back to
 * the row's IsChecked, and the light's bright dot follows IsActive.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Cortex.ViewModels;

namespace Cortex.Views;

public partial class CanMessagesTabView : UserControl
{
    public CanMessagesTabView()
    {
        // Loads the control's markup, so named parts exist only after this call.
        InitializeComponent();
    }

    private static IBrush CreateTransparentBrush()
    {
        // The alpha byte is zero, so this brush paints nothing while still being a real brush
        // rather than null.
        return new SolidColorBrush { Color = Color.FromUInt32(0x00FFFFFF) };
    }

    private static Control BuildNameCell()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
        return textBlock;
    }

    private static Control BuildMessageCheckCell()
    {
        var checkBox = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // TwoWay lets a click update IsChecked, which the message actions read.
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(checkBox, "Tick to change this message's direction or delete it (with all its signals).");
        return checkBox;
    }

    private static Control BuildSignalCheckCell()
    {
        var checkBox = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(checkBox, "Tick to include this signal in Delete Checked Signals.");
        return checkBox;
    }

    private static Control BuildActivityCell()
    {
        var grid = new Grid
        {
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Added before the indicator so the indicator, in the same grid cell, draws on top of it.
        var background = new Ellipse { Fill = new ImmutableSolidColorBrush(0x2234B84A) };
        grid.Children.Add(background);

        var indicator = new Ellipse { Fill = new ImmutableSolidColorBrush(0xFF01D95E) };
        grid.Children.Add(indicator);
        // When IsActive is false only the faint background ellipse stays visible.
        indicator.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));

        return grid;
    }
}
