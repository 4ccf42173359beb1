using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;

namespace Cortex.Views;

public partial class IoFlowTabView : UserControl
{
    private partial class XamlClosure_6
    {
        /// <summary>
        /// Builds the properties panel for one rule and returns its root Border. Bindings without
        /// an explicit source resolve against the DataContext that this root inherits, which must
        /// expose Title, Rule, the live texts and the Show and Supports flags.
        /// </summary>
        public static object Build_16(IServiceProvider serviceProvider)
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
                // The output usage text passes false here, so it is left out of the mathLiveValue
                // style.
                if (styled)
                {
                    value.Classes.Add("mathLiveValue");
                }
                // Live values are display-only, using the default binding mode; wrapping keeps
                // long usage text inside the panel width.
                value.Bind(TextBlock.TextProperty, new Binding(path));
                value.TextWrapping = TextWrapping.Wrap;
                return value;
            }

            // Resolves the path against the nearest UserControl ancestor instead of the panel's
            // DataContext. The path therefore has to start with DataContext to reach that
            // control's view model.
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
            operandAPanel.Children.Add(CreateLiveValue("LiveOperandAText", true));

            // Operand B live value
            Border operandBGroup = CreateGroup();
            stackPanel.Children.Add(operandBGroup);
            // For operations that take only one operand, ShowOperandB hides the B live value here
            // and the B source group further down.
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
            // This shows where the result is used, which is a different property from the rule
            // result above it.
            outputPanel.Children.Add(CreateLiveValue("LiveResultText", false));

            // Operation
            Border operationGroup = CreateGroup();
            stackPanel.Children.Add(operationGroup);
            StackPanel operationPanel = new StackPanel { Spacing = 6.0 };
            operationGroup.Child = operationPanel;
            operationPanel.Children.Add(CreateLabel("Operation"));
            ComboBox operationComboBox = new ComboBox();
            operationPanel.Children.Add(operationComboBox);
            // The operation list comes from the nearest UserControl's DataContext rather than this
            // panel's own, so every rule panel shares one list.
            operationComboBox.Bind(ItemsControl.ItemsSourceProperty, CreateParentBinding("DataContext.MathOperations"));
            // SelectedIndex is written straight into Rule.Operation, so the order of
            // MathOperations must match the numbering of Rule.Operation. Reordering that list
            // changes which operation a stored rule runs.
            operationComboBox.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("Rule.Operation") { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(operationComboBox, "Select the logic or arithmetic operation this rule will perform.");

            // Hysteresis
            Border hysteresisGroup = CreateGroup();
            stackPanel.Children.Add(hysteresisGroup);
            // The whole hysteresis group, including the toggle, disappears for operations that do
            // not support it.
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

            // This is a 2x2 layout. Labels go in row 0 and text boxes in row 1, with ON in column
            // 0 and OFF in column 1.
            Grid grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                ColumnSpacing = 8.0,
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            hysteresisPanel.Children.Add(grid);
            // The threshold editors depend on their own flag, separate from SupportsHysteresis, so
            // they can be hidden while the toggle stays visible.
            grid.Bind(Visual.IsVisibleProperty, new Binding("IsHysteresisConfigurationEnabled"));

            // This label relies on the default Grid row 0 and column 0.
            grid.Children.Add(CreateLabel("ON threshold"));

            TextBlock offThresholdLabel = CreateLabel("OFF threshold");
            Grid.SetColumn(offThresholdLabel, 1);
            grid.Children.Add(offThresholdLabel);

            TextBox onThresholdBox = new TextBox();
            grid.Children.Add(onThresholdBox);
            onThresholdBox.Classes.Add("mathOnThreshold");
            // Only the row is set here; the column stays at the default 0, under the ON label.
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
            // Both operand pickers share one option list, but each writes its own selected
            // property. Choosing a B source therefore leaves the A selection as it is.
            operandASourceComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("ConnectedSourceOptions"));
            // Every source option must expose a Label property, or its entry renders blank.
            operandASourceComboBox.DisplayMemberBinding = new Binding("Label");
            // The combo box shows a selection only when the bound value is one of the items in
            // ConnectedSourceOptions.
            operandASourceComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOperandASource") { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(operandASourceComboBox, "Choose a connected source or a constant. Wire other sources to the A/B connectors to use them.");

            TextBlock operandAConstantLabel = CreateLabel("Operand A constant");
            // The constant label and box show only while ShowOperandAConstant is true, which the
            // tooltip ties to the constant choice in the picker.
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
}
