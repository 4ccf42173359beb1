/*
 * Observable models for the controller's settings, where each [ObservableProperty] partial
 * property gets CommunityToolkit change notification so bound views follow edits. SystemParameters
 * holds stored system settings alongside live telemetry. Its GetMathSystemValue turns a math-rule
 * operand into a reading: the five scalar operands map to their own properties, and any value from
 * AccelerationX through MagneticFieldZ indexes ImuReadings by its distance from AccelerationX, so
 * AccelerationX reads element 0. Any other value gives null. CellularParameters holds the uplink
 * settings and computes nothing.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cortex.Models;

/// <summary>
/// The controller's system settings and, in live data, its system telemetry.
/// </summary>
public sealed partial class SystemParameters : ObservableObject
{
    [ObservableProperty] public partial bool CANResEnabled { get; set; }
    [ObservableProperty] public partial uint CANBusBitrate { get; set; }
    /// <summary>0–150 A.</summary>
    [ObservableProperty] public partial float SystemCurrentLimit { get; set; }
    /// <summary>
    /// The six CAN identifiers below are ushort, so each holds 0 to 65535 by type; nothing in this
    /// class checks them against each other or against a bus format.
    /// </summary>
    [ObservableProperty] public partial ushort ChannelDataCANID { get; set; }
    [ObservableProperty] public partial ushort DigitalInputDataCANID { get; set; }
    [ObservableProperty] public partial ushort AnalogueInputDataCANID { get; set; }
    [ObservableProperty] public partial ushort SystemDataCANID { get; set; }
    [ObservableProperty] public partial ushort SystemConfigCANID { get; set; }
    [ObservableProperty] public partial ushort ConfigDataCANID { get; set; }
    [ObservableProperty] public partial uint IMUWakeWindow { get; set; }
    [ObservableProperty] public partial bool SpeedUnitPref { get; set; }
    [ObservableProperty] public partial bool DistanceUnitPref { get; set; }
    [ObservableProperty] public partial bool AllowData { get; set; }
    [ObservableProperty] public partial bool AllowGPS { get; set; }
    [ObservableProperty] public partial bool AllowMotionDetect { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null, as TimeZoneRule starts as an empty array, so a
    /// fresh instance needs no null check.
    /// </summary>
    [ObservableProperty] public partial string TimeZoneId { get; set; } = string.Empty;
    /// <summary>Empty or 15 bytes.</summary>
    [ObservableProperty] public partial byte[] TimeZoneRule { get; set; } = [];

    // Live telemetry.
    [ObservableProperty] public partial int SystemTemperature { get; set; }
    /// <summary>
    /// These four floats and the int SystemTemperature are what GetMathSystemValue returns for the
    /// scalar operands; the int widens to float there.
    /// </summary>
    [ObservableProperty] public partial float SIMModuleTemp { get; set; }
    [ObservableProperty] public partial float IMUTemp { get; set; }
    [ObservableProperty] public partial float VBatt { get; set; }
    [ObservableProperty] public partial float SystemCurrent { get; set; }
    /// <summary>IMU readings in MathSystemValue order: acceleration, gyroscope, magnetic field (X, Y, Z each).</summary>
    public float[] ImuReadings { get; } = new float[9];

    /// <summary>
    /// The live value a math rule reads for a system value operand; null for an unknown value.
    /// </summary>
    public float? GetMathSystemValue(OutputChannel.MathSystemValue value) => value switch
    {
        OutputChannel.MathSystemValue.SystemTemperature => SystemTemperature,
        OutputChannel.MathSystemValue.SIMModuleTemperature => SIMModuleTemp,
        OutputChannel.MathSystemValue.IMUTemperature => IMUTemp,
        OutputChannel.MathSystemValue.BatteryVoltage => VBatt,
        OutputChannel.MathSystemValue.SystemCurrent => SystemCurrent,
        >= OutputChannel.MathSystemValue.AccelerationX and <= OutputChannel.MathSystemValue.MagneticFieldZ =>
            ImuReadings[value - OutputChannel.MathSystemValue.AccelerationX],
        _ => null
    };
}

/// <summary>
/// The controller's cellular uplink settings. The passwords never go into files.
/// </summary>
public sealed partial class CellularParameters : ObservableObject
{
    /// <summary>
    /// ConfigVersion and Protocol are raw bytes; this class gives their values no meaning.
    /// </summary>
    [ObservableProperty] public partial byte ConfigVersion { get; set; }
    [ObservableProperty] public partial byte Protocol { get; set; }
    [ObservableProperty] public partial bool UseTLS { get; set; }
    [ObservableProperty] public partial string APN { get; set; } = string.Empty;
    [ObservableProperty] public partial string APNUser { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty, like the other strings in this class.
    /// </summary>
    [ObservableProperty] public partial string APNPassword { get; set; } = string.Empty;
    [ObservableProperty] public partial string OpenRemoteHost { get; set; } = string.Empty;
    /// <summary>
    /// Being ushort keeps the port within 0 to 65535 by type.
    /// </summary>
    [ObservableProperty] public partial ushort OpenRemotePort { get; set; }
    [ObservableProperty] public partial string OpenRemoteRealm { get; set; } = string.Empty;
    [ObservableProperty] public partial string OpenRemoteAssetId { get; set; } = string.Empty;
    [ObservableProperty] public partial string OpenRemoteAssetName { get; set; } = string.Empty;
    [ObservableProperty] public partial string MQTTUsername { get; set; } = string.Empty;
    [ObservableProperty] public partial string MQTTPassword { get; set; } = string.Empty;
    [ObservableProperty] public partial ushort KeepAliveSeconds { get; set; }
    [ObservableProperty] public partial uint PublishIntervalMs { get; set; }
    [ObservableProperty] public partial uint TelemetryUploadMask { get; set; }
}
