using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cortex.Models;

/// <summary>
/// One of the controller's 14 output channels: its settings (saved to configuration files) and
/// its live state (Enabled, Override, CurrentValue, ErrorFlags and the math results). Enum
/// values are written to files as numbers, so their order is part of the file format.
/// </summary>
public sealed partial class OutputChannel : ObservableObject
{
    public enum ChannelType : byte { Digital, PWM, Intermittent, Analogue, AnalogueScaled, CAN, CAN_PWM, MATH }

    public enum ChannelCategory : byte { General }

    /// <summary>
    /// Operand source codes of a math rule; 0, 1, 2, 4 and 5 are fixed by the rule wiring code.
    /// </summary>
    public enum MathOperandType : byte { Constant, Channel, AnalogueInput, SystemValue, Rule, DigitalInput, CanSignal }

    public enum MathSystemValue : byte
    {
        SystemTemperature, SIMModuleTemperature, IMUTemperature, BatteryVoltage, SystemCurrent,
        AccelerationX, AccelerationY, AccelerationZ, GyroscopeX, GyroscopeY, GyroscopeZ,
        MagneticFieldX, MagneticFieldY, MagneticFieldZ
    }

    /// <summary>
    /// 4–7 are the comparisons that support hysteresis; NOT, ABS and TOGGLE are unary.
    /// </summary>
    public enum MathOperation : byte
    {
        ADD, SUBTRACT, MULTIPLY, DIVIDE, GREATER_THAN, GREATER_EQUAL, LESS_THAN, LESS_EQUAL,
        EQUAL, NOT_EQUAL, AND, OR, XOR, NOT, MIN, MAX, ABS, TOGGLE
    }

    public enum MathOutputModeType : byte { Digital, PWM }

    /// <summary>
    /// One math rule slot. Runtime members are the controller's live results.
    /// </summary>
    public sealed partial class MathRule : ObservableObject
    {
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsHysteresisEnabled))]
        public partial byte HysteresisEnabled { get; set; }
        [ObservableProperty] public partial byte Operation { get; set; }
        [ObservableProperty] public partial float OnThreshold { get; set; }
        [ObservableProperty] public partial float OffThreshold { get; set; }
        [ObservableProperty] public partial byte OperandAType { get; set; }
        [ObservableProperty] public partial byte OperandAIndex { get; set; }
        [ObservableProperty] public partial float OperandAConstant { get; set; }
        [ObservableProperty] public partial byte OperandBType { get; set; }
        [ObservableProperty] public partial byte OperandBIndex { get; set; }
        [ObservableProperty] public partial float OperandBConstant { get; set; }
        [ObservableProperty] public partial float RuntimeValue { get; set; }
        [ObservableProperty] public partial byte RuntimeError { get; set; }
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEvaluated))]
        public partial byte Evaluated { get; set; }

        public bool IsHysteresisEnabled
        {
            get => HysteresisEnabled != 0;
            set => HysteresisEnabled = value ? (byte)1 : (byte)0;
        }

        public bool IsEvaluated => Evaluated != 0;
    }

    public const int MathRuleSlotCount = 8;

    [ObservableProperty] public partial int ChannelNumber { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMathChannel), nameof(IsMathFollower), nameof(IsPWMChannel), nameof(HasConfiguredInputSource))]
    public partial ChannelType ChanType { get; set; }

    [ObservableProperty] public partial ChannelCategory Category { get; set; }
    /// <summary>Three characters, NUL padded.</summary>
    [ObservableProperty] public partial char[]? Name { get; set; } = new char[3];
    [ObservableProperty] public partial byte PWMSetDuty { get; set; }
    [ObservableProperty] public partial float CurrentThresholdHigh { get; set; }
    [ObservableProperty] public partial float CurrentThresholdLow { get; set; }
    [ObservableProperty] public partial byte RetryCount { get; set; }
    [ObservableProperty] public partial float InrushDelay { get; set; }
    [ObservableProperty] public partial float InrushCurrentLimit { get; set; }
    [ObservableProperty] public partial byte MultiChannel { get; set; }
    [ObservableProperty] public partial byte GroupNumber { get; set; }
    [ObservableProperty] public partial byte ControlPin { get; set; }
    [ObservableProperty] public partial byte CurrentSensePin { get; set; }
    /// <summary>0 = none, 66 = ignition, otherwise a pin of InputPinCatalog.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasConfiguredInputSource))]
    public partial byte InputControlPin { get; set; }
    [ObservableProperty] public partial float OnThreshold { get; set; }
    [ObservableProperty] public partial float OffThreshold { get; set; }
    [ObservableProperty] public partial float ScaleMin { get; set; }
    [ObservableProperty] public partial float ScaleMax { get; set; }
    [ObservableProperty] public partial byte PWMMin { get; set; }
    [ObservableProperty] public partial byte PWMMax { get; set; }
    [ObservableProperty] public partial byte SoftStartEnabled { get; set; }
    [ObservableProperty] public partial float SoftStartTime { get; set; }
    [ObservableProperty] public partial byte SoftStopEnabled { get; set; }
    [ObservableProperty] public partial float SoftStopTime { get; set; }
    [ObservableProperty] public partial float IntermittentOnTime { get; set; }
    [ObservableProperty] public partial float IntermittentOffTime { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasConfiguredInputSource))]
    public partial byte MathRuleCount { get; set; }
    [ObservableProperty] public partial byte MathRootRule { get; set; }
    /// <summary>0xFF = follows no channel, otherwise a 0-based channel index.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMathFollower), nameof(HasConfiguredInputSource))]
    public partial byte MathFollowChannel { get; set; } = 0xFF;
    /// <summary>A MathOutputModeType value: 1 = PWM, otherwise digital.</summary>
    [ObservableProperty] public partial byte MathOutputMode { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDelayedOnEnabled))]
    public partial byte DelayedOn { get; set; }
    /// <summary>Milliseconds.</summary>
    [ObservableProperty] public partial uint DelayedOnTime { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDelayedOffEnabled))]
    public partial byte DelayedOff { get; set; }
    /// <summary>Milliseconds.</summary>
    [ObservableProperty] public partial uint DelayedOffTime { get; set; }
    [ObservableProperty] public partial byte DelayedOffTrigger { get; set; }

    public List<MathRule> MathRules { get; } = [];

    // Live state, never written to files.
    [ObservableProperty] public partial byte Enabled { get; set; }
    [ObservableProperty] public partial bool Override { get; set; }
    [ObservableProperty] public partial float CurrentValue { get; set; }
    /// <summary>0x01 over-current, 0x02 under-current, 0x04 driver, 0x08 retry lock-out,
    /// 0x10 over-temperature, 0x20 math, 0xC0 other fault.</summary>
    [ObservableProperty] public partial byte ErrorFlags { get; set; }
    [ObservableProperty] public partial byte MathError { get; set; }
    [ObservableProperty] public partial float MathCalculatedRootValue { get; set; }

    public bool IsMathChannel => ChanType == ChannelType.MATH;

    public bool IsMathFollower => IsMathChannel && MathFollowChannel != 0xFF;

    public bool IsPWMChannel => ChanType is ChannelType.PWM or ChannelType.AnalogueScaled or ChannelType.CAN_PWM;

    /// <summary>
    /// CAN channels are driven over CAN and MATH channels by their rules; the others need an input pin.
    /// </summary>
    public bool HasConfiguredInputSource => ChanType switch
    {
        ChannelType.CAN or ChannelType.CAN_PWM => true,
        ChannelType.MATH => MathRuleCount > 0 || IsMathFollower,
        _ => InputControlPin != 0
    };

    public bool IsDelayedOnEnabled => DelayedOn != 0;

    public bool IsDelayedOffEnabled => DelayedOff != 0;

    /// <summary>
    /// Applies only the thresholds that are given.
    /// </summary>
    public void SetImportedThresholds(float? on, float? off)
    {
        if (on.HasValue) OnThreshold = on.Value;
        if (off.HasValue) OffThreshold = off.Value;
    }

    /// <summary>
    /// Grows MathRules to its eight slots.
    /// </summary>
    public void EnsureMathRuleSlots()
    {
        while (MathRules.Count < MathRuleSlotCount)
            MathRules.Add(new MathRule());
    }

    /// <summary>
    /// Tells views that show the stored millisecond delays to read them again.
    /// </summary>
    public void RefreshDelayUiUnitsFromStoredValues()
    {
        OnPropertyChanged(nameof(DelayedOnTime));
        OnPropertyChanged(nameof(DelayedOffTime));
    }
}
