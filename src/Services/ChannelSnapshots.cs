/*
 * Plain data holders for one output channel and one analogue input as they are stored in a
 * configuration file. Every property is nullable and settable, so a reader can tell a missing
 * field from a present one. Null means absent, and on restore the target keeps its own value.
 * OutputChannelSnapshot nests its math rules as a list of MathRuleSnapshot and carries the older
 * run-on pair alongside the delayed-off fields.
 */
using System.Collections.Generic;
using Cortex.Models;

namespace Cortex.Services;

/// <summary>
/// One output channel's settings in a configuration file. Null members are absent values, which
/// keep the target's value on restore.
/// </summary>
public sealed class OutputChannelSnapshot
{
    /// <summary>
    /// Enum-typed fields are nullable too, so an absent type is not read as the enum's zero member.
    /// </summary>
    public OutputChannel.ChannelType? ChanType { get; set; }
    public OutputChannel.ChannelCategory? Category { get; set; }
    public byte? PWMSetDuty { get; set; }
    public string? Name { get; set; }
    public float? CurrentThresholdHigh { get; set; }
    public float? CurrentThresholdLow { get; set; }
    public byte? RetryCount { get; set; }
    public float? InrushDelay { get; set; }
    public float? InrushCurrentLimit { get; set; }
    public byte? MultiChannel { get; set; }
    public byte? GroupNumber { get; set; }
    public byte? ControlPin { get; set; }
    public byte? CurrentSensePin { get; set; }
    public byte? InputControlPin { get; set; }
    public string? InputControlLabel { get; set; }
    public float? OnThreshold { get; set; }
    public float? OffThreshold { get; set; }
    public float? ScaleMin { get; set; }
    public float? ScaleMax { get; set; }
    public byte? PWMMin { get; set; }
    public byte? PWMMax { get; set; }
    /// <summary>
    /// The soft start and soft stop flags are bytes, not bools, unlike the analogue input's pull-up
    /// and pull-down flags.
    /// </summary>
    public byte? SoftStartEnabled { get; set; }
    public float? SoftStartTime { get; set; }
    public byte? SoftStopEnabled { get; set; }
    public float? SoftStopTime { get; set; }
    public float? IntermittentOnTime { get; set; }
    public float? IntermittentOffTime { get; set; }
    public byte? MathRuleCount { get; set; }
    public byte? MathRootRule { get; set; }
    public byte? MathFollowChannel { get; set; }
    public byte? MathOutputMode { get; set; }
    /// <summary>
    /// Null means the list is absent, while an empty list is a present value that holds no rules.
    /// </summary>
    public List<MathRuleSnapshot>? MathRules { get; set; }
    public byte? DelayedOn { get; set; }
    public uint? DelayedOnTime { get; set; }
    public byte? DelayedOff { get; set; }
    public uint? DelayedOffTime { get; set; }
    public byte? DelayedOffTrigger { get; set; }
    /// <summary>Older files' run-on, read as delayed off when no delayed-off field is present.</summary>
    public byte? RunOn { get; set; }
    public uint? RunOnTime { get; set; }
}

/// <summary>
/// One analogue input's settings in a configuration file; null members are absent values.
/// </summary>
public sealed class AnalogueInputSnapshot
{
    public int? InputNumber { get; set; }
    public AnalogueInput.AnalogueChannelType? ChanType { get; set; }
    public AnalogueInput.AnalogueUnits? Units { get; set; }
    public byte? CalibrationPoints { get; set; }
    public bool? PullUpEnable { get; set; }
    public bool? PullDownEnable { get; set; }
    /// <summary>
    /// There are three fixed volt/value pairs, and CalibrationPoints is a separate byte beside
    /// them.
    /// </summary>
    public float? CalibrationVolt1 { get; set; }
    public float? CalibrationValue1 { get; set; }
    public float? CalibrationVolt2 { get; set; }
    public float? CalibrationValue2 { get; set; }
    public float? CalibrationVolt3 { get; set; }
    public float? CalibrationValue3 { get; set; }
    public float? ConfigRangeMin { get; set; }
    public float? ConfigRangeMax { get; set; }
    public float? NTCBeta { get; set; }
    public float? NTCNominalResistance { get; set; }
}
