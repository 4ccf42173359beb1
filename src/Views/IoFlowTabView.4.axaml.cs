using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Cortex.Models;
using Cortex.ViewModels;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using CortexTheme = Cortex.Views.Theme;

namespace Cortex.Views;

public partial class IoFlowTabView : UserControl
{
    /// <summary>
    /// Builds the properties panel shown for an analogue input node.
    /// </summary>
    private static Control CreateAnalogueInputPropertiesPanel()
    {
        // Every binding path here is relative to the DataContext the panel inherits. That context
        // must expose Title, AvailableSources, SelectedSource, the live texts,
        // FilteredAnalogueUnits, AnalogueCalibrationPointOptions and Input.
        var title = new TextBlock();
        title.Classes.Add("nodePropertiesTitle");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var sourceSelector = new ComboBox
        {
            DisplayMemberBinding = new Binding("Label")
        };
        sourceSelector.Classes.Add("nodeSourceSelector");
        sourceSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableSources"));
        // Two-way, so picking a channel writes SelectedSource back. This retargets the node to
        // another physical input rather than editing the current one.
        sourceSelector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSource") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(sourceSelector, "Select the physical input and edit its existing settings. Connected operands and outputs follow this node.");

        // These two are display only. The text arrives already formatted from the bound
        // properties.
        var liveVoltage = new TextBlock();
        liveVoltage.Bind(TextBlock.TextProperty, new Binding("LiveVoltageText"));

        var liveValue = new TextBlock();
        liveValue.Bind(TextBlock.TextProperty, new Binding("LiveValueText"));

        // The selection is matched by comparing each item's Type with Input.ChanType. Items must
        // expose a Type whose values equal the ones ChanType holds, or nothing appears selected.
        var typeSelector = new ComboBox
        {
            DisplayMemberBinding = new Binding("Label"),
            SelectedValueBinding = new Binding("Type")
        };
        // The channel types come from the DataContext of the nearest UserControl ancestor, not
        // from the node this panel is bound to. The list therefore fills only once the panel sits
        // inside such a control.
        typeSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.AnalogueChannelTypes")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        typeSelector.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("Input.ChanType") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(typeSelector, "Select the analogue input mode used to interpret this source signal.");

        // Items are matched on their Units member against Input.Units. Unlike the type list, the
        // items come from the panel's own DataContext.
        var unitsSelector = new ComboBox
        {
            DisplayMemberBinding = new Binding("Label"),
            SelectedValueBinding = new Binding("Units")
        };
        unitsSelector.Bind(Visual.IsVisibleProperty, new Binding("Input.IsUnitsSelectable"));
        unitsSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredAnalogueUnits"));
        unitsSelector.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("Input.Units") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(unitsSelector, "Select engineering units for this analogue input.");

        var calibrationPointsSelector = new ComboBox();
        calibrationPointsSelector.Bind(Visual.IsVisibleProperty, new Binding("Input.IsCalibrationMode"));
        calibrationPointsSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("AnalogueCalibrationPointOptions"));
        // With no display binding, each option shows as its own text. The options must be values
        // equal to Input.CalibrationPoints for the current choice to show as selected.
        calibrationPointsSelector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Input.CalibrationPoints") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(calibrationPointsSelector, "Choose whether this analogue input uses two-point or three-point calibration.");

        var calibrationGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 8,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto")
        };
        calibrationGrid.Bind(Visual.IsVisibleProperty, new Binding("Input.IsCalibrationMode"));
        // Row 0 holds the headers and rows 1 to 3 hold one calibration point each. The columns are
        // point number, volts and scaled value.
        calibrationGrid.Children.Add(CreateAnalogueGridLabel("Pt", 0, 0));
        calibrationGrid.Children.Add(CreateAnalogueGridLabel("Volts", 0, 1));
        calibrationGrid.Children.Add(CreateAnalogueGridLabel("Value", 0, 2));
        calibrationGrid.Children.Add(CreateAnalogueGridLabel("1", 1, 0));
        calibrationGrid.Children.Add(CreateAnalogueCalibrationBox(1, 1, "Input.CalibrationVolt1", "Voltage at calibration point 1."));
        calibrationGrid.Children.Add(CreateAnalogueCalibrationBox(1, 2, "Input.CalibrationValue1", "Scaled value at calibration point 1."));
        calibrationGrid.Children.Add(CreateAnalogueGridLabel("2", 2, 0));
        calibrationGrid.Children.Add(CreateAnalogueCalibrationBox(2, 1, "Input.CalibrationVolt2", "Voltage at calibration point 2."));
        calibrationGrid.Children.Add(CreateAnalogueCalibrationBox(2, 2, "Input.CalibrationValue2", "Scaled value at calibration point 2."));
        // Row 3 is always defined but only shown for three-point calibration. Its Auto height
        // collapses when the label and boxes are hidden. The hidden boxes stay bound, so the third
        // point's values are kept while two-point mode is active.
        var thirdPointLabel = CreateAnalogueGridLabel("3", 3, 0);
        thirdPointLabel.Bind(Visual.IsVisibleProperty, new Binding("Input.IsThreePointCalibration"));
        calibrationGrid.Children.Add(thirdPointLabel);
        calibrationGrid.Children.Add(CreateAnalogueCalibrationBox(3, 1, "Input.CalibrationVolt3", "Voltage at calibration point 3 for three-point calibration.", "Input.IsThreePointCalibration"));
        calibrationGrid.Children.Add(CreateAnalogueCalibrationBox(3, 2, "Input.CalibrationValue3", "Scaled value at calibration point 3 for three-point calibration.", "Input.IsThreePointCalibration"));

        var rangeGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 8,
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        rangeGrid.Bind(Visual.IsVisibleProperty, new Binding("Input.IsCalibrationMode"));
        // With no row or column set, this label lands in row 0, column 0. The maximum label and
        // both boxes are placed explicitly around it.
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
        // The range fields are tied to the same flag as the calibration block, so they appear and
        // disappear together with it.
        content.Children.Add(CreateAnalogueSettingGroup(rangeGrid, "Input.IsCalibrationMode"));
        content.Children.Add(CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
            CreateAnalogueFieldLabel("NTC Beta"),
            CreateAnalogueTextBox("analogueNtcBeta", "Input.NtcBeta")), "Input.IsNtcMode"));
        content.Children.Add(CreateAnalogueSettingGroup(CreateAnalogueFieldStack(
            CreateAnalogueFieldLabel("NTC resistance at 25°C (ohms)"),
            CreateAnalogueTextBox("analogueNtcResistance", "Input.NtcNominalResistance")), "Input.IsNtcMode"));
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
    /// A null path leaves the group always visible. Otherwise the path hides the whole group,
    /// including its label.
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
    /// The optional visibility path lets a label hide with its field even when the surrounding
    /// group is shown.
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
    /// The fixed width keeps the three calibration columns aligned. The optional path hides only
    /// this box and leaves the grid cell in place.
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

    private static TextBox CreateAnalogueTextBox(string styleClass, string path)
    {
        var box = new TextBox();
        box.Classes.Add(styleClass);
        box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return box;
    }

    private static ToggleSwitch CreateAnaloguePullSwitch(string path, string tip)
    {
        var toggle = new ToggleSwitch();
        // The switch is hidden under the same flag as its group. Reusing it outside that group
        // still keeps it out of view when pull resistors are not allowed.
        toggle.Bind(Visual.IsVisibleProperty, new Binding("Input.AllowPullResistors"));
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        toggle.OffContent = "Off";
        toggle.OnContent = "On";
        ToolTip.SetTip(toggle, tip);
        return toggle;
    }
}
