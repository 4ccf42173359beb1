using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Cortex.Controls;

namespace Cortex.Views;

public partial class IoFlowTabView : UserControl
{
    private partial class XamlClosure_6
    {
        public static object Build_9(IServiceProvider serviceProvider)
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
            messageComboBox.SelectedValueBinding = new Binding("Index");
            messageComboBox.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("SelectedMessageIndex") { Mode = BindingMode.TwoWay });
            messageComboBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)Build_10(serviceProvider));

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
            periodGroup.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("EditIsPeriodic"));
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
            validationText.Bind(TextBlock.TextProperty, new Binding("ValidationMessage"));
            validationText.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasValidationMessage"));

            var hintText = new TextBlock();
            hintPanel.Children.Add(hintText);
            hintText.Foreground = new ImmutableSolidColorBrush(0xFFD0C3E8);
            hintText.TextWrapping = TextWrapping.Wrap;
            hintText.Text = "Connect an output channel to assign its trigger. Configure the stored message in CAN Messages. Save to controller to persist changes.";

            return root;
        }
    }
}
