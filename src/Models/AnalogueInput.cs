using CommunityToolkit.Mvvm.ComponentModel;

namespace Cortex.Models;

/// <summary>
/// One of the eight analogue inputs: its sensor settings and its live voltage and converted
/// value. Enum values are written to files as numbers.
/// </summary>
public sealed partial class AnalogueInput : ObservableObject
{
    public enum AnalogueChannelType : byte { RawVoltage, Active, Passive, NTC, Digital }

    public enum AnalogueUnits : byte { Volts, Amps, Celsius, Fahrenheit, Percent, RPM, KPH, MPH, Bar, PSI }

    /// <summary>1–8.</summary>
    [ObservableProperty] public partial int InputNumber { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUnitsSelectable), nameof(IsCalibrationMode), nameof(IsNtcMode),
        nameof(AllowPullResistors), nameof(ReportsConnectorVoltage))]
    public partial AnalogueChannelType ChanType { get; set; }

    [ObservableProperty] public partial AnalogueUnits Units { get; set; }
    /// <summary>2 or 3.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsThreePointCalibration))]
    public partial byte CalibrationPoints { get; set; } = 2;
    [ObservableProperty] public partial bool PullUpEnable { get; set; }
    [ObservableProperty] public partial bool PullDownEnable { get; set; }
    [ObservableProperty] public partial float CalibrationVolt1 { get; set; }
    [ObservableProperty] public partial float CalibrationValue1 { get; set; }
    [ObservableProperty] public partial float CalibrationVolt2 { get; set; }
    [ObservableProperty] public partial float CalibrationValue2 { get; set; }
    [ObservableProperty] public partial float CalibrationVolt3 { get; set; }
    [ObservableProperty] public partial float CalibrationValue3 { get; set; }
    [ObservableProperty] public partial float ConfigRangeMin { get; set; }
    [ObservableProperty] public partial float ConfigRangeMax { get; set; }
    [ObservableProperty] public partial float NtcBeta { get; set; }
    [ObservableProperty] public partial float NtcNominalResistance { get; set; }

    /// <summary>Live converted value in Units; null while unavailable.</summary>
    [ObservableProperty] public partial float? InputValue { get; set; }
    /// <summary>Live connector voltage; null while unavailable.</summary>
    [ObservableProperty] public partial float? InputVoltage { get; set; }

    /// <summary>Raw voltage and digital inputs report the connector voltage itself.</summary>
    public bool ReportsConnectorVoltage => ChanType is AnalogueChannelType.RawVoltage or AnalogueChannelType.Digital;

    public bool IsUnitsSelectable => !ReportsConnectorVoltage;

    /// <summary>Active and passive sensors convert through calibration points and a range.</summary>
    public bool IsCalibrationMode => ChanType is AnalogueChannelType.Active or AnalogueChannelType.Passive;

    public bool IsNtcMode => ChanType == AnalogueChannelType.NTC;

    public bool IsThreePointCalibration => CalibrationPoints == 3;

    /// <summary>An NTC input uses the fixed divider, so only the other types may switch pull resistors.</summary>
    public bool AllowPullResistors => !IsNtcMode;
}

/// <summary>
/// A unit choice as shown in a picker.
/// </summary>
public sealed class AnalogueUnitDisplay
{
    public AnalogueInput.AnalogueUnits Units { get; set; }
    public string Label { get; set; } = string.Empty;
}
