/*
 * Node view model for one analogue input on the flow canvas. The constructor and AssignInput
 * subscribe it to the bound AnalogueInput's PropertyChanged, and the handler re-raises the values
 * that depend on channel type, pull-up and units. Live readings arrive separately through
 * UpdateLiveState and are shown as text. When the input, channel type or units change, LiveHistory
 * is cleared so values recorded under the old meaning are not mixed with new ones.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using Cortex.Models;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class AnalogueInputNodeViewModel : IoFlowNodeViewModel
{
    /// <summary>
    /// Display labels for every unit the picker can offer; FilteredAnalogueUnits narrows this
    /// ten-entry table by channel type.
    /// </summary>
    private static readonly AnalogueUnitDisplay[] AllAnalogueUnits =
    [
        new() { Units = AnalogueInput.AnalogueUnits.Volts, Label = "Volts (V)" },
        new() { Units = AnalogueInput.AnalogueUnits.Amps, Label = "Amps (A)" },
        new() { Units = AnalogueInput.AnalogueUnits.Celsius, Label = "Celsius (°C)" },
        new() { Units = AnalogueInput.AnalogueUnits.Fahrenheit, Label = "Fahrenheit (°F)" },
        new() { Units = AnalogueInput.AnalogueUnits.Percent, Label = "Percent (%)" },
        new() { Units = AnalogueInput.AnalogueUnits.RPM, Label = "RPM" },
        new() { Units = AnalogueInput.AnalogueUnits.KPH, Label = "KPH" },
        new() { Units = AnalogueInput.AnalogueUnits.MPH, Label = "MPH" },
        new() { Units = AnalogueInput.AnalogueUnits.Bar, Label = "Bar" },
        new() { Units = AnalogueInput.AnalogueUnits.PSI, Label = "PSI" }
    ];

    /// <summary>
    /// The calibration point counts offered to the editor, exposed read-only through
    /// AnalogueCalibrationPointOptions.
    /// </summary>
    private static readonly byte[] CalibrationPointOptions = [2, 3];

    public AnalogueInputNodeViewModel(AnalogueInput input, Point location)
        : base($"Analogue Input {input.InputNumber}", location, "#E3C85C")
    {
        Input = input;
        Input.PropertyChanged += OnInputPropertyChanged;
        // Both live texts start as "-", the same placeholder UpdateLiveState uses when no reading
        // is present.
        _liveVoltageText = "-";
        _liveValueText = "-";
    }

    public AnalogueInput Input { get; private set; }

    public void AssignInput(AnalogueInput input)
    {
        LiveHistory.Clear();
        // Unsubscribing before the swap stops the old input's changes from still refreshing this
        // node.
        Input.PropertyChanged -= OnInputPropertyChanged;
        Input = input;
        Input.PropertyChanged += OnInputPropertyChanged;
        Title = $"Analogue Input {input.InputNumber}";
        OnPropertyChanged(nameof(Input));
        OnPropertyChanged(nameof(InputNumber));
        OnPropertyChanged(nameof(ModeText));
        OnPropertyChanged(nameof(FilteredAnalogueUnits));
        OnPropertyChanged(nameof(ChartLabel));
        // Passing null resets both live texts to "-" until the next reading arrives for the new
        // input.
        UpdateLiveState(null);
    }

    public int InputNumber => Input.InputNumber;

    /// <summary>
    /// Digital channels show their polarity from PullUpEnable, so this must also be re-raised when
    /// PullUpEnable changes; other types show the enum name.
    /// </summary>
    public string ModeText => Input.ChanType switch
    {
        AnalogueInput.AnalogueChannelType.Digital when Input.PullUpEnable => "Digital active low",
        AnalogueInput.AnalogueChannelType.Digital => "Digital active high",
        _ => Input.ChanType.ToString()
    };

    public IReadOnlyList<byte> AnalogueCalibrationPointOptions => CalibrationPointOptions;

    /// <summary>
    /// RawVoltage and Digital allow only Volts, NTC allows Celsius or Fahrenheit, and any other
    /// type gets all ten units. The Where query is rebuilt on each read, so raising this property
    /// is enough to refresh the list.
    /// </summary>
    public IEnumerable<AnalogueUnitDisplay> FilteredAnalogueUnits => Input.ChanType switch
    {
        AnalogueInput.AnalogueChannelType.RawVoltage => AllAnalogueUnits.Where(
            unit => unit.Units == AnalogueInput.AnalogueUnits.Volts),
        AnalogueInput.AnalogueChannelType.Digital => AllAnalogueUnits.Where(
            unit => unit.Units == AnalogueInput.AnalogueUnits.Volts),
        AnalogueInput.AnalogueChannelType.NTC => AllAnalogueUnits.Where(
            unit => unit.Units == AnalogueInput.AnalogueUnits.Celsius
                    || unit.Units == AnalogueInput.AnalogueUnits.Fahrenheit),
        _ => AllAnalogueUnits
    };

    public void UpdateLiveState(AnalogueInput? liveInput)
    {
        // Invariant culture keeps a dot separator in every locale; for example a voltage of 12.345
        // becomes "12.3 V", and a null input or missing voltage gives "-".
        LiveVoltageText = liveInput?.InputVoltage.HasValue == true
            ? $"{liveInput.InputVoltage.Value.ToString("F1", CultureInfo.InvariantCulture)} V"
            : "-";
        LiveValueText = liveInput?.InputValue.HasValue == true
            ? liveInput.InputValue.Value.ToString("F1", CultureInfo.InvariantCulture)
            : "-";
    }

    private void OnInputPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A channel type change alters the allowed units, the chart label and the mode text, and
        // makes recorded history meaningless, so all are handled here.
        if (e.PropertyName == nameof(AnalogueInput.ChanType))
        {
            LiveHistory.Clear();
            OnPropertyChanged(nameof(FilteredAnalogueUnits));
            OnPropertyChanged(nameof(ChartLabel));
            OnPropertyChanged(nameof(ModeText));
            return;
        }

        if (e.PropertyName == nameof(AnalogueInput.PullUpEnable))
        {
            OnPropertyChanged(nameof(ModeText));
            return;
        }

        // A units change needs only the history cleared, since the stored values were in the old
        // units.
        if (e.PropertyName == nameof(AnalogueInput.Units))
            LiveHistory.Clear();
    }

    [ObservableProperty]
    private string _liveVoltageText;

    [ObservableProperty]
    private string _liveValueText;
}
