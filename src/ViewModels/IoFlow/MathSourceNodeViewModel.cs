/*
 * Turns math-rule configuration and live controller data into display text, and backs the
 * flow-editor nodes that stand for CAN-signal and system-value sources.
 * MathRuntimeDisplayFormatter is stateless: callers pass a configured rule, its live counterpart
 * and an optional DataStructures snapshot, and get back strings such as "Analogue input 1: 3.2 V +
 * constant: 2 = 5.2". MathSourceNodeViewModel reuses the same operand formatting by building a
 * one-operand probe rule. It keeps a source index, an availability flag and the last live text,
 * and raises change notifications so bound views refresh.
 */
using System;
using System.Linq;
using Avalonia;
using Cortex.Models;
using static Cortex.Models.OutputChannel;

namespace Cortex.ViewModels.IoFlow;

public sealed record MathConnectedSourceOption(byte Type, byte Index, string Label);

internal static class MathRuntimeDisplayFormatter
{
    /// <summary>
    /// Shared text so callers can compare it against the string FormatRuleError returns for an
    /// inactive multiplexed signal.
    /// </summary>
    public const string InactiveCanSignalMessage = "CAN signal is inactive for the current multiplex value";

    /// <summary>
    /// PWM mode rounds half away from zero and clamps to 0-100, so 57.5 shows 58%, 120 shows 100%
    /// and -3 shows 0%. Any other mode is treated as digital. NaN or infinity stops before either
    /// branch.
    /// </summary>
    public static string FormatOutputEffect(float rootValue, byte outputMode)
    {
        string resultText = FormatLiveValue(rootValue);
        if (!float.IsFinite(rootValue))
            return $"Output effect unavailable (invalid result {resultText})";
        if (outputMode == (byte)MathOutputModeType.PWM)
        {
            int duty = (int)Math.Clamp(
                Math.Round(rootValue, MidpointRounding.AwayFromZero), 0, 100);
            return $"PWM output: {duty}% (result {resultText}; clamped to 0-100%)";
        }
        string state = rootValue == 0 ? "OFF" : "ON";
        return $"Digital output: {state} (result {resultText}; zero = OFF, nonzero = ON)";
    }

    /// <summary>
    /// Drops trailing zeros and keeps up to three decimals, so 2.50 gives "2.5" and 3 gives "3".
    /// The invariant culture keeps a dot as the decimal separator in every locale.
    /// </summary>
    public static string FormatValue(float value)
        => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Always shows one decimal, so 2.46 gives "2.5" and 3 gives "3.0". Live readings use this;
    /// configured constants use FormatValue.
    /// </summary>
    public static string FormatLiveValue(float value)
        => value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Operand text and the operator come from the configured rule, and the result comes from the
    /// live rule. Each operand still shows its own live reading taken from liveData. NOT, ABS and
    /// TOGGLE render only operand A. Every other operation renders A, its symbol and B.
    /// </summary>
    public static string FormatRuleEvaluation(
        MathRule configuredRule,
        MathRule liveRule,
        DataStructures? liveData,
        int channelNumber,
        Func<byte, int?>? resolveRuleIndex = null)
    {
        var operation = (MathOperation)configuredRule.Operation;
        string operandA = FormatOperand(
            configuredRule.OperandAType,
            configuredRule.OperandAIndex,
            configuredRule.OperandAConstant,
            liveData,
            channelNumber,
            resolveRuleIndex);
        string expression = operation switch
        {
            MathOperation.NOT => $"NOT ({operandA})",
            MathOperation.ABS => $"ABS ({operandA})",
            MathOperation.TOGGLE => $"TOGGLE ({operandA})",
            _ => $"{operandA} {GetOperationSymbol(operation)} {FormatOperand(configuredRule.OperandBType, configuredRule.OperandBIndex, configuredRule.OperandBConstant, liveData, channelNumber, resolveRuleIndex)}"
        };
        return $"{expression} = {FormatRuleResult(configuredRule, liveRule, liveData)}";
    }

    /// <summary>
    /// Runtime errors are checked before IsEvaluated, so a rule that fails shows its error text,
    /// not "not evaluated". Comparisons and logic operations (the enum range GREATER_THAN through
    /// XOR) plus TOGGLE print True/False, where any nonzero value is True. Arithmetic results print
    /// with one decimal.
    /// </summary>
    public static string FormatRuleResult(
        MathRule configuredRule,
        MathRule liveRule,
        DataStructures? liveData = null)
    {
        var operation = (MathOperation)configuredRule.Operation;
        bool booleanResult = operation is >= MathOperation.GREATER_THAN and <= MathOperation.XOR
            or MathOperation.TOGGLE;
        if (liveRule.RuntimeError != 0)
            return FormatRuleError(configuredRule, liveRule.RuntimeError, liveData);

        return liveRule.IsEvaluated
            ? booleanResult ? liveRule.RuntimeValue != 0 ? "True" : "False" : FormatLiveValue(liveRule.RuntimeValue)
            : "unavailable (not evaluated)";
    }

    /// <summary>
    /// Only error code 2 is mapped to a CAN status message. Any other code, or code 2 with no CAN
    /// status to report, falls back to the generic "rule error N" text.
    /// </summary>
    public static string FormatRuleError(
        MathRule configuredRule,
        byte runtimeError,
        DataStructures? liveData)
    {
        if (runtimeError != 2)
            return $"unavailable (rule error {runtimeError})";

        CustomCanStatus? canStatus = GetCanSignalStatus(configuredRule, liveData);
        return canStatus switch
        {
            CustomCanStatus.NotReceived => "Waiting for first CAN frame",
            CustomCanStatus.Timeout => "CAN input timed out; waiting for next frame",
            CustomCanStatus.InvalidFrame => "Waiting for a valid CAN frame",
            CustomCanStatus.DecodeError => "CAN signal could not be decoded",
            CustomCanStatus.Disabled => "CAN signal is disabled",
            CustomCanStatus.InvalidConfig => "CAN signal configuration is invalid",
            CustomCanStatus.Inactive => InactiveCanSignalMessage,
            _ => $"unavailable (rule error {runtimeError})"
        };
    }

    /// <summary>
    /// Picks operand A's or operand B's type, index and constant from the rule.
    /// MathSourceNodeViewModel relies on this to format a single source.
    /// </summary>
    public static string FormatOperand(
        MathRule rule,
        bool operandA,
        DataStructures? liveData,
        int channelNumber,
        Func<byte, int?>? resolveRuleIndex = null)
        => FormatOperand(
            operandA ? rule.OperandAType : rule.OperandBType,
            operandA ? rule.OperandAIndex : rule.OperandBIndex,
            operandA ? rule.OperandAConstant : rule.OperandBConstant,
            liveData,
            channelNumber,
            resolveRuleIndex);

    /// <summary>
    /// Returns "label: value". When liveData is null or the source is missing, the value is "--"
    /// and the label stays.
    /// </summary>
    private static string FormatOperand(
        byte operandTypeValue,
        byte operandIndex,
        float constant,
        DataStructures? liveData,
        int channelNumber,
        Func<byte, int?>? resolveRuleIndex)
    {
        var operandType = (MathOperandType)operandTypeValue;
        string label;
        string value;
        switch (operandType)
        {
            case MathOperandType.Constant:
                label = "constant";
                value = FormatValue(constant);
                break;
            case MathOperandType.AnalogueInput:
                // Analogue and digital inputs carry 1-based InputNumber values, so operand index 0
                // matches input 1.
                AnalogueInput? input = liveData?.AnalogueInputsLiveData.FirstOrDefault(item =>
                    item.InputNumber == operandIndex + 1);
                label = $"Analogue input {operandIndex + 1}";
                // Prefers the scaled value with its configured unit, then falls back to the raw
                // voltage in volts, and shows "--" when neither exists.
                value = input?.InputValue is float inputValue
                    ? FormatWithUnit(inputValue, GetAnalogueUnit(input.Units))
                    : input?.InputVoltage is float rawVoltage
                        ? FormatWithUnit(rawVoltage, "V")
                        : "--";
                break;
            case MathOperandType.DigitalInput:
                DigitalInput? digitalInput = liveData?.DigitalInputsLiveData.FirstOrDefault(item =>
                    item.InputNumber == operandIndex + 1);
                label = $"Digital input {operandIndex + 1}";
                value = digitalInput?.LiveElectricalState is bool electricalState
                    ? electricalState ? "ON" : "OFF"
                    : "--";
                break;
            case MathOperandType.Channel:
                // Channels are found by list position, not by a number field. Only math channels
                // (root value) and PWM channels (duty %) have a value to show.
                OutputChannel? targetChannel = liveData?.ChannelsLiveData
                    .ElementAtOrDefault(operandIndex);
                label = $"CH{operandIndex + 1}";
                value = targetChannel?.ChanType == OutputChannel.ChannelType.MATH
                    ? FormatLiveValue(targetChannel.MathCalculatedRootValue)
                    : targetChannel?.IsPWMChannel == true
                        ? $"{targetChannel.PWMSetDuty}%"
                        : "--";
                break;
            case MathOperandType.Rule:
                // With no resolver, the operand index is taken as the rule position. A resolver
                // may return null, and the label then reports the source as unavailable.
                int? ruleIndex = resolveRuleIndex == null
                    ? operandIndex
                    : resolveRuleIndex(operandIndex);
                // channelNumber is 1-based, so channel 1 reads list element 0. The rule is looked
                // up in the rule list of that channel.
                OutputChannel? ruleChannel = liveData?.ChannelsLiveData.ElementAtOrDefault(channelNumber - 1);
                MathRule? rule = ruleIndex is { } actualRuleIndex
                    ? ruleChannel?.MathRules.ElementAtOrDefault(actualRuleIndex)
                    : null;
                label = ruleIndex is { } displayRuleIndex
                    ? $"Rule {displayRuleIndex + 1}"
                    : $"Rule source {operandIndex} unavailable";
                // A rule's value is shown only if it was evaluated without error. Otherwise "--"
                // appears and no error text is given.
                value = rule?.IsEvaluated == true && rule.RuntimeError == 0
                    ? FormatLiveValue(rule.RuntimeValue)
                    : "--";
                break;
            case MathOperandType.SystemValue:
                // The operand index is cast directly to the system-value enum. NaN or infinite
                // readings show "--".
                var systemValue = (MathSystemValue)operandIndex;
                label = FormatSystemValue(systemValue);
                float? reading = liveData?.SystemParams.GetMathSystemValue(systemValue);
                value = reading is { } finiteReading && float.IsFinite(finiteReading)
                    ? FormatWithUnit(finiteReading, GetSystemUnit(systemValue))
                    : "--";
                break;
            case MathOperandType.CanSignal:
                // Unlike inputs, CAN signals match Index directly against the operand index. Only
                // the fallback label adds 1.
                CustomCanSignal? canSignal = liveData?.CustomCanSignalsLiveData.FirstOrDefault(item =>
                    item.Index == operandIndex);
                label = string.IsNullOrWhiteSpace(canSignal?.Name)
                    ? $"CAN signal {operandIndex + 1}"
                    : canSignal.Name.Trim();
                // Valid is the only status that shows the decoded value. Unknown codes get a
                // generic message.
                value = canSignal == null
                    ? "--"
                    : (CustomCanStatus)canSignal.Status switch
                    {
                        CustomCanStatus.Disabled => "CAN signal disabled",
                        CustomCanStatus.NotReceived => "Waiting for first CAN frame",
                        CustomCanStatus.Timeout => "Timed out; waiting for CAN frame",
                        CustomCanStatus.InvalidFrame => "Invalid CAN frame",
                        CustomCanStatus.DecodeError => "CAN signal decode error",
                        CustomCanStatus.InvalidConfig => "CAN signal configuration invalid",
                        CustomCanStatus.Inactive => "Inactive for the current multiplex value",
                        CustomCanStatus.Valid => FormatWithUnit(canSignal.RuntimeValue, canSignal.Units),
                        _ => "CAN signal status unavailable"
                    };
                break;
            default:
                label = $"Operand {operandIndex}";
                value = "--";
                break;
        }

        return $"{label}: {value}";
    }

    /// <summary>
    /// Operations without a symbol here fall back to their enum name.
    /// </summary>
    private static string GetOperationSymbol(MathOperation operation)
        => operation switch
        {
            MathOperation.ADD => "+",
            MathOperation.SUBTRACT => "−",
            MathOperation.MULTIPLY => "×",
            MathOperation.DIVIDE => "÷",
            MathOperation.GREATER_THAN => ">",
            MathOperation.GREATER_EQUAL => "≥",
            MathOperation.LESS_THAN => "<",
            MathOperation.LESS_EQUAL => "≤",
            MathOperation.EQUAL => "==",
            MathOperation.NOT_EQUAL => "!=",
            MathOperation.AND => "AND",
            MathOperation.OR => "OR",
            MathOperation.XOR => "XOR",
            MathOperation.MIN => "MIN",
            MathOperation.MAX => "MAX",
            _ => operation.ToString()
        };

    private static string FormatSystemValue(MathSystemValue value)
        => value switch
        {
            MathSystemValue.SystemTemperature => "System temperature",
            MathSystemValue.SIMModuleTemperature => "SIM temperature",
            MathSystemValue.IMUTemperature => "IMU temperature",
            MathSystemValue.BatteryVoltage => "Battery voltage",
            MathSystemValue.SystemCurrent => "System current",
            MathSystemValue.AccelerationX => "Acceleration X",
            MathSystemValue.AccelerationY => "Acceleration Y",
            MathSystemValue.AccelerationZ => "Acceleration Z",
            MathSystemValue.GyroscopeX => "Gyroscope X",
            MathSystemValue.GyroscopeY => "Gyroscope Y",
            MathSystemValue.GyroscopeZ => "Gyroscope Z",
            MathSystemValue.MagneticFieldX => "Magnetic field X",
            MathSystemValue.MagneticFieldY => "Magnetic field Y",
            MathSystemValue.MagneticFieldZ => "Magnetic field Z",
            _ => value.ToString()
        };

    /// <summary>
    /// An empty unit makes FormatWithUnit print the bare number with no trailing space.
    /// </summary>
    private static string GetSystemUnit(MathSystemValue value)
        => value switch
        {
            MathSystemValue.SystemTemperature or MathSystemValue.SIMModuleTemperature or
            MathSystemValue.IMUTemperature => "°C",
            MathSystemValue.BatteryVoltage => "V",
            MathSystemValue.SystemCurrent => "A",
            MathSystemValue.AccelerationX or MathSystemValue.AccelerationY or
            MathSystemValue.AccelerationZ => "G",
            MathSystemValue.GyroscopeX or MathSystemValue.GyroscopeY or
            MathSystemValue.GyroscopeZ => "°/s",
            MathSystemValue.MagneticFieldX or MathSystemValue.MagneticFieldY or
            MathSystemValue.MagneticFieldZ => "µT",
            _ => string.Empty
        };

    private static string GetAnalogueUnit(AnalogueInput.AnalogueUnits units)
        => units switch
        {
            AnalogueInput.AnalogueUnits.Volts => "V",
            AnalogueInput.AnalogueUnits.Amps => "A",
            AnalogueInput.AnalogueUnits.Celsius => "°C",
            AnalogueInput.AnalogueUnits.Fahrenheit => "°F",
            AnalogueInput.AnalogueUnits.Percent => "%",
            AnalogueInput.AnalogueUnits.RPM => "RPM",
            AnalogueInput.AnalogueUnits.KPH => "km/h",
            AnalogueInput.AnalogueUnits.MPH => "mph",
            AnalogueInput.AnalogueUnits.Bar => "bar",
            AnalogueInput.AnalogueUnits.PSI => "psi",
            _ => string.Empty
        };

    private static string FormatWithUnit(float value, string unit)
        => string.IsNullOrWhiteSpace(unit) ? FormatLiveValue(value) : $"{FormatLiveValue(value)} {unit}";

    /// <summary>
    /// Operand B is skipped for unary operations and when hysteresis is enabled. NotReceived from
    /// either operand wins. Otherwise a non-Valid status on A wins, else B's status, which may be
    /// null or Valid. For example, A Valid and B Timeout gives Timeout. A not a CAN operand and B
    /// DecodeError gives DecodeError.
    /// </summary>
    private static CustomCanStatus? GetCanSignalStatus(
        MathRule rule,
        DataStructures? liveData)
    {
        CustomCanStatus? operandA = GetCanSignalStatus(rule.OperandAType, rule.OperandAIndex, liveData);
        var operation = (MathOperation)rule.Operation;
        bool unaryRule = operation is MathOperation.NOT or MathOperation.ABS
            or MathOperation.TOGGLE;
        CustomCanStatus? operandB = unaryRule || rule.HysteresisEnabled != 0
            ? null
            : GetCanSignalStatus(rule.OperandBType, rule.OperandBIndex, liveData);

        if (operandA == CustomCanStatus.NotReceived || operandB == CustomCanStatus.NotReceived)
            return CustomCanStatus.NotReceived;
        return operandA is not null and not CustomCanStatus.Valid ? operandA : operandB;
    }

    /// <summary>
    /// Returns null both for non-CAN operands and for CAN signals missing from the live list.
    /// </summary>
    private static CustomCanStatus? GetCanSignalStatus(
        byte operandType,
        byte operandIndex,
        DataStructures? liveData)
    {
        if (operandType != (byte)MathOperandType.CanSignal)
            return null;

        CustomCanSignal? signal = liveData?.CustomCanSignalsLiveData.FirstOrDefault(item =>
            item.Index == operandIndex);
        return signal == null ? null : (CustomCanStatus)signal.Status;
    }
}

/// <summary>
/// Immutable pairing of a stored byte index with the text shown for it.
/// </summary>
public sealed class MathOperandIndexOption
{
    public MathOperandIndexOption(byte value, string label)
    {
        Value = value;
        Label = label;
    }

    public byte Value { get; }
    public string Label { get; }
}

/// <summary>
/// A flow-graph node that outputs one CAN signal or system value into logic rules. The CanSignal
/// type gets the CAN RX palette. Every other type gets the system-value palette and is read as a
/// system-value index.
/// </summary>
public sealed class MathSourceNodeViewModel : IoFlowNodeViewModel
{
    private bool _isAvailable = true;
    private string _liveValueText = "--";

    public MathSourceNodeViewModel(
        MathOperandType operandType,
        byte index,
        string title,
        Point location)
        : base(
            title,
            location,
            operandType == MathOperandType.CanSignal ? IoFlowNodePalette.CanRx : IoFlowNodePalette.SystemValue)
    {
        OperandType = operandType;
        SourceIndex = index;
    }

    public MathOperandType OperandType { get; }
    public byte SourceIndex { get; private set; }

    /// <summary>
    /// Clears the chart history first so samples from the old source never mix with the new one.
    /// The text resets to "--" until the next UpdateLiveState call supplies a reading.
    /// </summary>
    public void AssignSource(byte index)
    {
        LiveHistory.Clear();
        SourceIndex = index;
        OnPropertyChanged(nameof(SourceIndex));
        LiveValueText = "--";
    }

    /// <summary>
    /// Derived from IsAvailable, so the IsAvailable setter must raise its change notification too.
    /// </summary>
    public string SourceDescription
        => IsAvailable
            ? OperandType == MathOperandType.CanSignal
                ? "Decoded CAN RX signal. Connect only to logic rule operands."
                : "Controller system value. Connect only to logic rule operands."
            : "Unavailable: enable a decoded signal on a CAN RX message before wiring it.";

    public bool IsAvailable
    {
        get => _isAvailable;
        private set
        {
            // SourceDescription is notified only when availability actually flips, which avoids
            // redundant view updates.
            if (SetProperty(ref _isAvailable, value))
                OnPropertyChanged(nameof(SourceDescription));
        }
    }

    public void UpdateSource(string title, bool available)
    {
        Title = title;
        IsAvailable = available;
    }

    public string LiveValueText
    {
        get => _liveValueText;
        private set => SetProperty(ref _liveValueText, value);
    }

    /// <summary>
    /// Wraps the source in a throwaway rule as operand A so the formatter's label/value logic is
    /// reused. The channel number 1 only matters for Rule operands, which this node does not
    /// represent. An unavailable node shows "--".
    /// </summary>
    public void UpdateLiveState(DataStructures live)
    {
        var probe = new MathRule
        {
            OperandAType = (byte)OperandType,
            OperandAIndex = SourceIndex
        };
        LiveValueText = IsAvailable
            ? MathRuntimeDisplayFormatter.FormatOperand(probe, true, live, 1)
            : "--";
    }

    /// <summary>
    /// Returns null when no plottable value exists: the node is unavailable, or a CAN signal is
    /// missing or not Valid. Non-CAN nodes return whatever the controller reports for that system
    /// value.
    /// </summary>
    public double? GetLiveChartValue(DataStructures live)
    {
        if (!IsAvailable)
            return null;

        if (OperandType == MathOperandType.CanSignal)
        {
            CustomCanSignal? signal = live.CustomCanSignalsLiveData.FirstOrDefault(
                candidate => candidate.Index == SourceIndex);
            return signal?.Status == (byte)CustomCanStatus.Valid
                ? signal.RuntimeValue
                : null;
        }

        return live.SystemParams.GetMathSystemValue((MathSystemValue)SourceIndex);
    }
}
