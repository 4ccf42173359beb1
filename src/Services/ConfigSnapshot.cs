/*
 * Defines the plain data shapes that a controller configuration is serialized to and read back
 * from with System.Text.Json. A root ConfigSnapshot holds optional CAN message and signal tables,
 * mux ranges, an IO flow graph, channel and input lists, and system and cellular parameters. Most
 * members are nullable, so a snapshot can carry only some sections and a reader can tell a missing
 * value from a zero. Four members are left out of JSON output when null, while the graph types
 * start with empty collections and non-zero defaults.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Cortex.Services;

public sealed class ConfigSnapshot
{
    /// <summary>
    /// Defaults to 1, so a snapshot built in code carries version 1, and JSON that lacks the field
    /// also reads back as 1.
    /// </summary>
    public int FormatVersion { get; set; } = 1;

    /// <summary>
    /// With WhenWritingNull the property is left out of the JSON entirely instead of being written
    /// as null, and on read an absent key leaves it null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<CanMessageConfigSnapshot>? CanMessages { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<CanSignalConfigSnapshot>? CanSignals { get; set; }
    /// <summary>
    /// Unlike the two lists above, this and the following sections have no ignore attribute, so
    /// under default serializer options a null value is written as an explicit JSON null.
    /// </summary>
    public List<Cortex.Models.CustomCanMuxRange>? CanMuxRanges { get; set; }
    public IoFlowGraphConfigSnapshot? IoFlowGraph { get; set; }
    public List<OutputChannelSnapshot>? Channels { get; set; }
    public List<DigitalInputSnapshot>? DigitalInputs { get; set; }
    public List<AnalogueInputSnapshot>? AnalogueInputs { get; set; }
    public SystemParametersSnapshot? SystemParameters { get; set; }
    public CellularParametersSnapshot? CellularParameters { get; set; }
    public List<CustomCanSignalMetadataSnapshot>? CustomCanSignalMetadata { get; set; }
}

public sealed class CanMessageConfigSnapshot
{
    public int Index { get; set; }
    public uint Id { get; set; }
    public byte Dlc { get; set; }
    public byte Flags { get; set; }
    /// <summary>
    /// TimeoutMs is a ushort, so the largest timeout it can hold is 65535 ms.
    /// </summary>
    public ushort TimeoutMs { get; set; }
    public byte TxTrigger { get; set; }
}

public sealed class CanSignalConfigSnapshot
{
    public int Index { get; set; }
    public byte MessageIndex { get; set; }
    public byte StartBit { get; set; }
    public byte BitLength { get; set; }
    public byte Flags { get; set; }
    public byte ValueSource { get; set; }
    /// <summary>
    /// Factor and Offset are single-precision floats, and the snapshot only carries them without
    /// applying any scaling itself.
    /// </summary>
    public float Factor { get; set; }
    public float Offset { get; set; }
}

public sealed class MathRuleSnapshot
{
    /// <summary>
    /// Every member is nullable, so JSON that omits a field reads back as null instead of a zero
    /// that could be mistaken for a real operation code or threshold.
    /// </summary>
    public byte? Operation { get; set; }
    public byte? HysteresisEnabled { get; set; }
    public float? OnThreshold { get; set; }
    public float? OffThreshold { get; set; }
    public byte? OperandAType { get; set; }
    public byte? OperandAIndex { get; set; }
    public float? OperandAConstant { get; set; }
    public byte? OperandBType { get; set; }
    public byte? OperandBIndex { get; set; }
    public float? OperandBConstant { get; set; }
    public float? RuntimeValue { get; set; }
    public byte? RuntimeError { get; set; }
    public byte? Evaluated { get; set; }
}

public sealed class DigitalInputSnapshot
{
    public int? InputNumber { get; set; }
    public bool? IsActiveHigh { get; set; }
}

public sealed class CustomCanSignalMetadataSnapshot
{
    public int? SignalIndex { get; set; }
    public int? MessageIndex { get; set; }
    public uint? MessageId { get; set; }
    public bool? IsExtended { get; set; }
    public byte? StartBit { get; set; }
    public byte? BitLength { get; set; }
    public bool? IsMotorola { get; set; }
    public bool? IsSigned { get; set; }
    public float? Factor { get; set; }
    public float? Offset { get; set; }
    public string? Name { get; set; }
    public string? MessageName { get; set; }
    public float? MinValue { get; set; }
    public float? MaxValue { get; set; }
    public string? Units { get; set; }
    public string? IdentityFingerprint { get; set; }
}

public sealed class SystemParametersSnapshot
{
    public int? SystemTemperature { get; set; }
    public float? SIMModuleTemp { get; set; }
    public float? IMUTemp { get; set; }
    public bool? CANResEnabled { get; set; }
    public uint? CANBusBitrate { get; set; }
    public float? VBatt { get; set; }
    public float? SystemCurrent { get; set; }
    public float? SystemCurrentLimit { get; set; }
    public ushort? ErrorFlags { get; set; }
    public ushort? ChannelDataCANID { get; set; }
    public ushort? DigitalInputDataCANID { get; set; }
    public ushort? AnalogueInputDataCANID { get; set; }
    public ushort? SystemDataCANID { get; set; }
    public ushort? SystemConfigCANID { get; set; }
    public ushort? ConfigDataCANID { get; set; }
    public uint? IMUWakeWindow { get; set; }
    public bool? SpeedUnitPref { get; set; }
    public bool? DistanceUnitPref { get; set; }
    public bool? AllowData { get; set; }
    public bool? AllowGPS { get; set; }
    public bool? AllowMotionDetect { get; set; }
    public ushort? MobileSignalPercent { get; set; }
    public string? TimeZoneId { get; set; }
    /// <summary>
    /// System.Text.Json writes a byte array as a Base64 string and decodes it back into bytes on
    /// read.
    /// </summary>
    public byte[]? TimeZoneRule { get; set; }
}

public sealed class CellularParametersSnapshot
{
    public byte? ConfigVersion { get; set; }
    public byte? Protocol { get; set; }
    public bool? UseTLS { get; set; }
    public string? APN { get; set; }
    public string? APNUser { get; set; }
    /// <summary>
    /// The passwords carry WhenWritingNull, so a snapshot whose password is null produces JSON with
    /// no password key at all, while the other cellular fields are still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? APNPassword { get; set; }
    public string? OpenRemoteHost { get; set; }
    public ushort? OpenRemotePort { get; set; }
    public string? ClientID { get; set; }
    public string? OpenRemoteRealm { get; set; }
    public string? OpenRemoteAssetId { get; set; }
    public string? OpenRemoteAssetName { get; set; }
    public string? MQTTUsername { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MQTTPassword { get; set; }
    public ushort? KeepAliveSeconds { get; set; }
    public uint? PublishIntervalMs { get; set; }
    public uint? TelemetryUploadMask { get; set; }
}

public sealed class IoFlowGraphConfigSnapshot
{
    /// <summary>
    /// Collections start empty so code that builds a graph in memory can add to them without a null
    /// check; only JSON that explicitly sets one to null leaves it null.
    /// </summary>
    public List<IoFlowCanvasConfigSnapshot> Canvases { get; set; } = new();
    /// <summary>
    /// Both this and IoFlowNodeConfigSnapshot.CanvasId default to 1, so a graph read without any
    /// canvas fields selects the same canvas that its nodes fall on.
    /// </summary>
    public int SelectedCanvasId { get; set; } = 1;
    public string ControllerSettingsSignature { get; set; } = string.Empty;
    public List<IoFlowNodeConfigSnapshot> Nodes { get; set; } = new();
    public List<IoFlowStandaloneLogicRuleConfigSnapshot> StandaloneLogicRules { get; set; } = new();
    /// <summary>
    /// The dictionary keys are ints; System.Text.Json writes them as JSON property-name strings and
    /// parses them back to ints on read.
    /// </summary>
    public Dictionary<int, int> OutputRootLogicNodeByChannel { get; set; } = new();
}

public sealed class IoFlowNodeConfigSnapshot
{
    public int Id { get; set; }
    public int CanvasId { get; set; } = 1;
    public string Kind { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public byte Option { get; set; }
    public byte Option2 { get; set; }
}

public sealed class IoFlowCanvasConfigSnapshot
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public double ViewportX { get; set; }
    public double ViewportY { get; set; }
    /// <summary>
    /// Zoom defaults to 1, so a canvas created or read without a zoom value is unscaled instead of
    /// being at zero zoom.
    /// </summary>
    public double ViewportZoom { get; set; } = 1d;
}

/// <summary>
/// Carries the same rule fields as MathRuleSnapshot plus a LogicNodeId, but they are not nullable,
/// so any omitted value reads back as zero.
/// </summary>
public sealed class IoFlowStandaloneLogicRuleConfigSnapshot
{
    public int LogicNodeId { get; set; }
    public byte Operation { get; set; }
    public byte HysteresisEnabled { get; set; }
    public float OnThreshold { get; set; }
    public float OffThreshold { get; set; }
    public byte OperandAType { get; set; }
    public byte OperandAIndex { get; set; }
    public float OperandAConstant { get; set; }
    public byte OperandBType { get; set; }
    public byte OperandBIndex { get; set; }
    public float OperandBConstant { get; set; }
}
