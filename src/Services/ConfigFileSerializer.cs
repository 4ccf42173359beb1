/*
 * Saves the controller settings held in DataStructures to indented JSON and restores them from it.
 * BuildSnapshot copies every section (Custom CAN slots, multiplex ranges, output channels, inputs,
 * system, cellular and signal metadata) into a ConfigSnapshot, and SerializeSettings writes it
 * out. TryDeserialize parses the JSON, lifts Custom CAN data out of a legacy I/O Flow signature,
 * rejects files with no known section and runs ValidateSnapshot. ApplySnapshot validates again and
 * then writes the values field by field onto the existing model objects. A field that is null in
 * the snapshot keeps the target's current value, so partial files restore only what they contain.
 */
namespace Cortex.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using Cortex.Models;

    /// <summary>
    /// Serializes controller settings to and from JSON.
    /// </summary>
    public static class ConfigFileSerializer
    {
        /// <summary>
        /// WhenWritingNull leaves null properties out of the JSON. ApplySnapshot reads a missing
        /// property as null and keeps the target's value, so an omitted field in a saved file means
        /// "unchanged" rather than "cleared".
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Serialize the 14-channel output configuration, the eight digital and
        /// eight analogue input configurations, selected system and cellular
        /// parameters, Custom CAN object database and I/O Flow graph.
        /// </summary>
        public static string SerializeSettings(
            DataStructures settingsData,
            IoFlowGraphConfigSnapshot? ioFlowGraph = null,
            bool includeCustomCanMetadata = true)
        {
            // BuildSnapshot always fills every section. Dropping the metadata here happens after
            // the build, so the option only affects the JSON text and never the model.
            var snapshot = BuildSnapshot(settingsData, ioFlowGraph);
            // When metadata is excluded, the list is set to null, and the serializer options then
            // omit the CustomCanSignalMetadata property entirely instead of writing an empty
            // array.
            if (!includeCustomCanMetadata)
                snapshot.CustomCanSignalMetadata = null;
            // The same options are used for reading in TryDeserialize, so any file this writes is
            // read back with matching settings.
            return JsonSerializer.Serialize(snapshot, JsonOptions);
        }

        /// <summary>
        /// Builds the snapshot with no I/O Flow graph, so IoFlowGraph is null in the result. The
        /// graph check in ValidateSnapshot is skipped for such a snapshot.
        /// </summary>
        internal static ConfigSnapshot CreateSettingsSnapshot(DataStructures settingsData) =>
            BuildSnapshot(settingsData, null);

        /// <summary>
        /// Runs only the multiplex checks on the current settings and throws ArgumentException when
        /// they fail. For example, if a signal has both flag bits 0x01 and 0x08 set but
        /// CustomCanMuxRangesStatic is null, the check throws with a message asking for a
        /// controller refresh.
        /// </summary>
        public static void ValidateCustomCanBackup(DataStructures settingsData) =>
            ValidateMultiplexSnapshot(BuildSnapshot(settingsData, null));

        /// <summary>
        /// Deserialize a settings JSON string. Returns false if the data is invalid.
        /// </summary>
        public static bool TryDeserialize(string json, out ConfigSnapshot? snapshot, out string? error)
        {
            // Each failure path either returns false with a message or throws a JsonException or
            // ArgumentException, which the catch below turns into a false return. The out
            // parameters are set on every path.
            try
            {
                // Deserialize returns null for the JSON literal null. Malformed text throws a
                // JsonException, which is handled by the catch clause.
                snapshot = JsonSerializer.Deserialize<ConfigSnapshot>(json, JsonOptions);
                // A null result gets its own message, distinct from the parse-error text produced
                // in the catch block.
                if (snapshot == null)
                {
                    error = "Configuration file is empty or invalid.";
                    return false;
                }

                // Legacy saved workspaces can store their settings as an opaque signature.
                // Lift only the portable Custom CAN metadata into the current snapshot.
                if ((snapshot.CanMessages == null || snapshot.CanSignals == null) &&
                    !string.IsNullOrWhiteSpace(snapshot.IoFlowGraph?.ControllerSettingsSignature))
                {
                    // JsonDocument is disposable, so the using declaration frees it at the end of
                    // the block. Text that does not parse throws a JsonException and is caught
                    // below.
                    using var signature = JsonDocument.Parse(snapshot.IoFlowGraph.ControllerSettingsSignature!);
                    // A signature that parses but is an array, string or number is rejected as an
                    // ArgumentException, so it reports the same way as other invalid input.
                    if (signature.RootElement.ValueKind != JsonValueKind.Object)
                        throw new ArgumentException("The I/O Flow settings signature must be a JSON object.");
                    // Only a signature object with an InputsAndOutputs property is treated as an
                    // embedded settings snapshot. Any other object is ignored and the file
                    // continues with whatever top-level sections it has.
                    if (signature.RootElement.TryGetProperty("InputsAndOutputs", out _))
                    {
                        // The nested snapshot is read only for its CAN message and signal lists.
                        // Its other sections are discarded.
                        var nested = JsonSerializer.Deserialize<ConfigSnapshot>(
                            snapshot.IoFlowGraph.ControllerSettingsSignature!);
                        // The ??= operator fills a list only if the top-level file lacked it. For
                        // example, a file with CanSignals but no CanMessages takes only the
                        // messages from the signature.
                        snapshot.CanMessages ??= nested?.CanMessages;
                        snapshot.CanSignals ??= nested?.CanSignals;
                    }
                }

                // A valid settings save can contain only one profile (for example,
                // only the cellular uplink). Reject empty or unknown JSON so an
                // invalid file is not silently treated as a no-op restore, while
                // allowing each recognized profile to be restored independently.
                if (snapshot.Channels == null &&
                    snapshot.DigitalInputs == null &&
                    snapshot.AnalogueInputs == null &&
                    snapshot.SystemParameters == null &&
                    snapshot.CellularParameters == null &&
                    snapshot.CustomCanSignalMetadata == null &&
                    snapshot.IoFlowGraph == null &&
                    snapshot.CanMessages == null &&
                    snapshot.CanSignals == null)
                {
                    // Reached only when all nine sections are null after the legacy lift, so a
                    // signature that supplied CAN lists counts as recognized content.
                    error = "Configuration file does not contain any recognized configuration sections.";
                    return false;
                }
                // Validation runs after the legacy lift so that CAN lists taken from the signature
                // get the same checks as top-level ones. It throws ArgumentException, which the
                // catch below turns into a false return.
                ValidateSnapshot(snapshot);
                // On success the error is null and the snapshot is returned, still unapplied. The
                // caller must pass it to ApplySnapshot to change any settings.
                error = null;
                return true;
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException)
            {
                // The catch only handles JSON and argument errors. Any other exception type leaves
                // the method without setting the out parameters, and its caller sees the
                // exception.
                snapshot = null;
                // The message prefixes the exception text, so validation failures read like
                // "Failed to parse configuration file: Too many output channels."
                error = $"Failed to parse configuration file: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Apply a deserialized snapshot onto an existing DataStructures instance
        /// without breaking references held by the UI.
        /// </summary>
        public static void ApplySnapshot(DataStructures target, ConfigSnapshot snapshot)
        {
            // Validation is repeated here because a snapshot may not have come through
            // TryDeserialize. A failing check throws before any target field is touched.
            ValidateSnapshot(snapshot);
            // This fit check also runs before any write. Each CAN entry's slot must exist in the
            // target, and each list must be no longer than the target's list. For example, a
            // snapshot with 15 channels against a target holding 14 is rejected as a whole rather
            // than truncated.
            if ((snapshot.CanMessages?.Any(message =>
                    message.Index >= target.CustomCanMessagesStaticData.Count) ?? false) ||
                (snapshot.CanSignals?.Any(signal =>
                    signal.Index >= target.CustomCanSignalsStaticData.Count) ?? false) ||
                snapshot.Channels?.Count > target.ChannelsStaticData.Count ||
                snapshot.DigitalInputs?.Count > target.DigitalInputsStaticData.Count ||
                snapshot.AnalogueInputs?.Count > target.AnalogueInputsStaticData.Count)
            {
                // Thrown while the target is still unchanged, because the writes below have not
                // started.
                throw new ArgumentException("Configuration does not fit the target settings.");
            }
            // CAN entries are placed by their own Index, not by list position, so a partial list
            // updates only the slots it names.
            if (snapshot.CanMessages is not null)
            {
                foreach (var message in snapshot.CanMessages)
                {
                    // The fit check above tests only the upper bound, so a negative Index is
                    // caught here. Such an entry throws after earlier entries in the list have
                    // already been written.
                    if (message.Index < 0 || message.Index >= target.CustomCanMessagesStaticData.Count)
                        throw new ArgumentException("Configuration contains an invalid CAN message slot.");
                    // The existing message object is updated in place rather than replaced, so
                    // references to it held elsewhere stay valid.
                    var targetMessage = target.CustomCanMessagesStaticData[message.Index];
                    targetMessage.Id = message.Id;
                    targetMessage.Dlc = message.Dlc;
                    targetMessage.Flags = message.Flags;
                    targetMessage.TimeoutMs = message.TimeoutMs;
                    targetMessage.TxTrigger = message.TxTrigger;
                }
            }
            if (snapshot.CanSignals is not null)
            {
                foreach (var signal in snapshot.CanSignals)
                {
                    if (signal.Index < 0 || signal.Index >= target.CustomCanSignalsStaticData.Count)
                        throw new ArgumentException("Configuration contains an invalid CAN signal slot.");
                    // As with messages, each signal slot object is modified in place. Signal
                    // fields here are not nullable, so every listed signal overwrites all seven of
                    // its values.
                    var targetSignal = target.CustomCanSignalsStaticData[signal.Index];
                    targetSignal.MessageIndex = signal.MessageIndex;
                    targetSignal.StartBit = signal.StartBit;
                    targetSignal.BitLength = signal.BitLength;
                    targetSignal.Flags = signal.Flags;
                    targetSignal.ValueSource = signal.ValueSource;
                    targetSignal.Factor = signal.Factor;
                    targetSignal.Offset = signal.Offset;
                }
            }
            // Mux ranges are replaced only when both CAN lists are present, because
            // ValidateMultiplexSnapshot checks ranges against a full message and signal bank. When
            // both lists are present but CanMuxRanges is null, the target's ranges become null as
            // well.
            if (snapshot.CanMessages is not null && snapshot.CanSignals is not null)
                target.CustomCanMuxRangesStatic = snapshot.CanMuxRanges?.ToArray();

            // Output Channels
            if (snapshot.Channels != null)
            {
                // Channels are matched by list position. A shorter snapshot updates only the first
                // channels; for example, 3 entries change channels 0 to 2 and leave the rest as
                // they are.
                int channelCount = Math.Min(target.ChannelsStaticData.Count, snapshot.Channels.Count);
                for (int i = 0; i < channelCount; i++)
                {
                    OutputChannel targetChannel = target.ChannelsStaticData[i];
                    OutputChannelSnapshot sourceChannel = snapshot.Channels[i];

                    // Each "source ?? target" assignment keeps the current value when the file
                    // omits a field. This is how older or partial files restore without resetting
                    // settings they do not mention.
                    targetChannel.ChanType = sourceChannel.ChanType ?? targetChannel.ChanType;
                    targetChannel.Category = sourceChannel.Category ?? targetChannel.Category;
                    targetChannel.PWMSetDuty = sourceChannel.PWMSetDuty ?? targetChannel.PWMSetDuty;

                    // Names are stored on the model as a fixed three-character array, so the
                    // string from the file goes through ToFixedName rather than being assigned
                    // directly.
                    if (sourceChannel.Name is not null)
                        targetChannel.Name = ToFixedName(sourceChannel.Name);

                    targetChannel.CurrentThresholdHigh =
                        sourceChannel.CurrentThresholdHigh ?? targetChannel.CurrentThresholdHigh;
                    targetChannel.CurrentThresholdLow =
                        sourceChannel.CurrentThresholdLow ?? targetChannel.CurrentThresholdLow;
                    targetChannel.RetryCount = sourceChannel.RetryCount ?? targetChannel.RetryCount;
                    targetChannel.InrushDelay = sourceChannel.InrushDelay ?? targetChannel.InrushDelay;
                    targetChannel.InrushCurrentLimit =
                        sourceChannel.InrushCurrentLimit ?? targetChannel.InrushCurrentLimit;
                    targetChannel.MultiChannel = sourceChannel.MultiChannel ?? targetChannel.MultiChannel;
                    targetChannel.GroupNumber = sourceChannel.GroupNumber ?? targetChannel.GroupNumber;
                    targetChannel.ControlPin = sourceChannel.ControlPin ?? targetChannel.ControlPin;
                    targetChannel.CurrentSensePin = sourceChannel.CurrentSensePin ?? targetChannel.CurrentSensePin;
                    // A numeric pin takes precedence. The label is parsed only when the pin is
                    // absent, and a label that does not parse leaves the current pin unchanged.
                    if (sourceChannel.InputControlPin.HasValue)
                    {
                        targetChannel.InputControlPin = sourceChannel.InputControlPin.Value;
                    }
                    else if (!string.IsNullOrWhiteSpace(sourceChannel.InputControlLabel) &&
                             InputPinCatalog.TryParseLabel(sourceChannel.InputControlLabel) is byte parsed)
                    {
                        targetChannel.InputControlPin = parsed;
                    }
                    // Both thresholds are passed even when null, so whether a missing threshold
                    // keeps or resets the value is decided inside SetImportedThresholds, not by
                    // the ?? pattern used elsewhere.
                    targetChannel.SetImportedThresholds(sourceChannel.OnThreshold, sourceChannel.OffThreshold);
                    targetChannel.ScaleMin = sourceChannel.ScaleMin ?? targetChannel.ScaleMin;
                    targetChannel.ScaleMax = sourceChannel.ScaleMax ?? targetChannel.ScaleMax;
                    targetChannel.PWMMin = sourceChannel.PWMMin ?? targetChannel.PWMMin;
                    targetChannel.PWMMax = sourceChannel.PWMMax ?? targetChannel.PWMMax;
                    targetChannel.SoftStartEnabled =
                        sourceChannel.SoftStartEnabled ?? targetChannel.SoftStartEnabled;
                    targetChannel.SoftStartTime = sourceChannel.SoftStartTime ?? targetChannel.SoftStartTime;
                    targetChannel.SoftStopEnabled = sourceChannel.SoftStopEnabled ?? targetChannel.SoftStopEnabled;
                    targetChannel.SoftStopTime = sourceChannel.SoftStopTime ?? targetChannel.SoftStopTime;
                    targetChannel.IntermittentOnTime =
                        sourceChannel.IntermittentOnTime ?? targetChannel.IntermittentOnTime;
                    targetChannel.IntermittentOffTime =
                        sourceChannel.IntermittentOffTime ?? targetChannel.IntermittentOffTime;
                    targetChannel.MathRuleCount = sourceChannel.MathRuleCount ?? targetChannel.MathRuleCount;
                    targetChannel.MathRootRule = sourceChannel.MathRootRule ?? targetChannel.MathRootRule;
                    // Unlike its neighbours, a missing follower resets to 0xFF instead of keeping
                    // the target's value. This pairs with BuildSnapshot, which writes null for
                    // 0xFF: a channel saved with follower 0xFF has no property in the JSON and is
                    // restored as 0xFF, not left at whatever follower the target had.
                    targetChannel.MathFollowChannel = sourceChannel.MathFollowChannel ?? 0xFF;
                    targetChannel.MathOutputMode = sourceChannel.MathOutputMode ?? targetChannel.MathOutputMode;
                    // Called before the loop below indexes targetChannel.MathRules at positions up
                    // to MathRuleSlotCount minus one.
                    targetChannel.EnsureMathRuleSlots();
                    if (sourceChannel.MathRules is not null)
                    {
                        // Extra rules beyond the slot count are ignored. ValidateSnapshot already
                        // rejects more than MathRuleSlotCount rules, so the Min only matters for a
                        // shorter list, which updates just the leading slots.
                        int ruleCount = Math.Min(OutputChannel.MathRuleSlotCount, sourceChannel.MathRules.Count);
                        for (int ruleIndex = 0; ruleIndex < ruleCount; ruleIndex++)
                        {
                            OutputChannel.MathRule targetRule = targetChannel.MathRules[ruleIndex];
                            MathRuleSnapshot sourceRule = sourceChannel.MathRules[ruleIndex];
                            targetRule.Operation = sourceRule.Operation ?? targetRule.Operation;
                            targetRule.HysteresisEnabled = sourceRule.HysteresisEnabled ?? targetRule.HysteresisEnabled;
                            targetRule.OnThreshold = sourceRule.OnThreshold ?? targetRule.OnThreshold;
                            targetRule.OffThreshold = sourceRule.OffThreshold ?? targetRule.OffThreshold;
                            targetRule.OperandAType = sourceRule.OperandAType ?? targetRule.OperandAType;
                            targetRule.OperandAIndex = sourceRule.OperandAIndex ?? targetRule.OperandAIndex;
                            targetRule.OperandAConstant = sourceRule.OperandAConstant ?? targetRule.OperandAConstant;
                            targetRule.OperandBType = sourceRule.OperandBType ?? targetRule.OperandBType;
                            targetRule.OperandBIndex = sourceRule.OperandBIndex ?? targetRule.OperandBIndex;
                            targetRule.OperandBConstant = sourceRule.OperandBConstant ?? targetRule.OperandBConstant;
                        }
                    }
                    targetChannel.DelayedOn = sourceChannel.DelayedOn ?? targetChannel.DelayedOn;
                    targetChannel.DelayedOnTime = sourceChannel.DelayedOnTime ?? targetChannel.DelayedOnTime;

                    // A channel counts as using the current delayed-off fields if it has any one
                    // of the three. Only when all three are missing does the older RunOn pair get
                    // a chance to set delayed-off.
                    bool hasNewOffSchema = sourceChannel.DelayedOff is not null
                        || sourceChannel.DelayedOffTime is not null
                        || sourceChannel.DelayedOffTrigger is not null;

                    // These assignments run before the legacy fallback, so with no new fields
                    // present they leave the target unchanged, and ApplyLegacyRunOnFallback can
                    // then overwrite them.
                    targetChannel.DelayedOff = sourceChannel.DelayedOff ?? targetChannel.DelayedOff;
                    targetChannel.DelayedOffTime = sourceChannel.DelayedOffTime ?? targetChannel.DelayedOffTime;
                    targetChannel.DelayedOffTrigger = sourceChannel.DelayedOffTrigger ?? targetChannel.DelayedOffTrigger;

                    if (!hasNewOffSchema)
                        ApplyLegacyRunOnFallback(targetChannel, sourceChannel);

                    // Runs after every delay field has its final value, including values set by
                    // the legacy fallback, so the derived UI units match the stored values.
                    targetChannel.RefreshDelayUiUnitsFromStoredValues();
                }
            }

            // Digital Inputs static
            if (snapshot.DigitalInputs != null)
            {
                // Digital inputs are also matched by position and clipped to the shorter of the
                // two lists.
                int digitalCount = Math.Min(target.DigitalInputsStaticData.Count, snapshot.DigitalInputs.Count);
                for (int i = 0; i < digitalCount; i++)
                {
                    DigitalInput targetInput = target.DigitalInputsStaticData[i];
                    DigitalInputSnapshot sourceInput = snapshot.DigitalInputs[i];

                    targetInput.InputNumber = sourceInput.InputNumber ?? targetInput.InputNumber;
                    targetInput.IsActiveHigh = sourceInput.IsActiveHigh ?? targetInput.IsActiveHigh;
                }
            }

            // Analogue Inputs static
            if (snapshot.AnalogueInputs != null)
            {
                // Analogue inputs follow the same rule: match by position, clip to the shorter
                // list, and keep any field the file leaves out.
                int analogueCount = Math.Min(target.AnalogueInputsStaticData.Count, snapshot.AnalogueInputs.Count);
                for (int i = 0; i < analogueCount; i++)
                {
                    AnalogueInput targetInput = target.AnalogueInputsStaticData[i];
                    AnalogueInputSnapshot sourceInput = snapshot.AnalogueInputs[i];

                    targetInput.InputNumber = sourceInput.InputNumber ?? targetInput.InputNumber;
                    targetInput.ChanType = sourceInput.ChanType ?? targetInput.ChanType;
                    targetInput.Units = sourceInput.Units ?? targetInput.Units;
                    targetInput.CalibrationPoints = sourceInput.CalibrationPoints ?? targetInput.CalibrationPoints;
                    targetInput.PullUpEnable = sourceInput.PullUpEnable ?? targetInput.PullUpEnable;
                    targetInput.PullDownEnable = sourceInput.PullDownEnable ?? targetInput.PullDownEnable;
                    targetInput.CalibrationVolt1 = sourceInput.CalibrationVolt1 ?? targetInput.CalibrationVolt1;
                    targetInput.CalibrationValue1 = sourceInput.CalibrationValue1 ?? targetInput.CalibrationValue1;
                    targetInput.CalibrationVolt2 = sourceInput.CalibrationVolt2 ?? targetInput.CalibrationVolt2;
                    targetInput.CalibrationValue2 = sourceInput.CalibrationValue2 ?? targetInput.CalibrationValue2;
                    targetInput.CalibrationVolt3 = sourceInput.CalibrationVolt3 ?? targetInput.CalibrationVolt3;
                    targetInput.CalibrationValue3 = sourceInput.CalibrationValue3 ?? targetInput.CalibrationValue3;
                    targetInput.ConfigRangeMin = sourceInput.ConfigRangeMin ?? targetInput.ConfigRangeMin;
                    targetInput.ConfigRangeMax = sourceInput.ConfigRangeMax ?? targetInput.ConfigRangeMax;
                    // The snapshot uses NTC-capitalised property names while the model uses Ntc,
                    // so these two lines map between the names explicitly.
                    targetInput.NtcBeta = sourceInput.NTCBeta ?? targetInput.NtcBeta;
                    targetInput.NtcNominalResistance = sourceInput.NTCNominalResistance ?? targetInput.NtcNominalResistance;
                }
            }

            // System + cellular parameters (null fields in the snapshot keep the
            // target's current value, so older config files still restore cleanly)
            if (snapshot.SystemParameters != null)
            {
                // The section is applied only when present. Within it, each field falls back to
                // the target's current value, so a file with only one system field changes only
                // that field.
                var system = snapshot.SystemParameters;
                target.SystemParamsStaticData.CANResEnabled = system.CANResEnabled ?? target.SystemParamsStaticData.CANResEnabled;
                target.SystemParamsStaticData.CANBusBitrate = system.CANBusBitrate ?? target.SystemParamsStaticData.CANBusBitrate;
                target.SystemParamsStaticData.SystemCurrentLimit = system.SystemCurrentLimit ?? target.SystemParamsStaticData.SystemCurrentLimit;
                target.SystemParamsStaticData.ChannelDataCANID = system.ChannelDataCANID ?? target.SystemParamsStaticData.ChannelDataCANID;
                target.SystemParamsStaticData.DigitalInputDataCANID = system.DigitalInputDataCANID ?? target.SystemParamsStaticData.DigitalInputDataCANID;
                target.SystemParamsStaticData.AnalogueInputDataCANID = system.AnalogueInputDataCANID ?? target.SystemParamsStaticData.AnalogueInputDataCANID;
                target.SystemParamsStaticData.SystemDataCANID = system.SystemDataCANID ?? target.SystemParamsStaticData.SystemDataCANID;
                target.SystemParamsStaticData.SystemConfigCANID = system.SystemConfigCANID ?? target.SystemParamsStaticData.SystemConfigCANID;
                target.SystemParamsStaticData.ConfigDataCANID = system.ConfigDataCANID ?? target.SystemParamsStaticData.ConfigDataCANID;
                target.SystemParamsStaticData.IMUWakeWindow = system.IMUWakeWindow ?? target.SystemParamsStaticData.IMUWakeWindow;
                target.SystemParamsStaticData.SpeedUnitPref = system.SpeedUnitPref ?? target.SystemParamsStaticData.SpeedUnitPref;
                target.SystemParamsStaticData.DistanceUnitPref = system.DistanceUnitPref ?? target.SystemParamsStaticData.DistanceUnitPref;
                target.SystemParamsStaticData.AllowData = system.AllowData ?? target.SystemParamsStaticData.AllowData;
                target.SystemParamsStaticData.AllowGPS = system.AllowGPS ?? target.SystemParamsStaticData.AllowGPS;
                target.SystemParamsStaticData.AllowMotionDetect = system.AllowMotionDetect ?? target.SystemParamsStaticData.AllowMotionDetect;
                target.SystemParamsStaticData.TimeZoneId = system.TimeZoneId ?? target.SystemParamsStaticData.TimeZoneId;
                target.SystemParamsStaticData.TimeZoneRule = system.TimeZoneRule ?? target.SystemParamsStaticData.TimeZoneRule;
            }
            if (snapshot.CellularParameters != null)
            {
                // BuildSnapshot never writes APNPassword or MQTTPassword, so files it produces
                // omit them and these two lines keep the target's values. A file that does carry
                // them still sets them.
                var cellular = snapshot.CellularParameters;
                target.CellularParamsStaticData.ConfigVersion = cellular.ConfigVersion ?? target.CellularParamsStaticData.ConfigVersion;
                target.CellularParamsStaticData.Protocol = cellular.Protocol ?? target.CellularParamsStaticData.Protocol;
                target.CellularParamsStaticData.UseTLS = cellular.UseTLS ?? target.CellularParamsStaticData.UseTLS;
                target.CellularParamsStaticData.APN = cellular.APN ?? target.CellularParamsStaticData.APN;
                target.CellularParamsStaticData.APNUser = cellular.APNUser ?? target.CellularParamsStaticData.APNUser;
                target.CellularParamsStaticData.APNPassword = cellular.APNPassword ?? target.CellularParamsStaticData.APNPassword;
                target.CellularParamsStaticData.OpenRemoteHost = cellular.OpenRemoteHost ?? target.CellularParamsStaticData.OpenRemoteHost;
                target.CellularParamsStaticData.OpenRemotePort = cellular.OpenRemotePort ?? target.CellularParamsStaticData.OpenRemotePort;
                target.CellularParamsStaticData.OpenRemoteRealm = cellular.OpenRemoteRealm ?? target.CellularParamsStaticData.OpenRemoteRealm;
                target.CellularParamsStaticData.OpenRemoteAssetId = cellular.OpenRemoteAssetId ?? target.CellularParamsStaticData.OpenRemoteAssetId;
                target.CellularParamsStaticData.OpenRemoteAssetName = cellular.OpenRemoteAssetName ?? target.CellularParamsStaticData.OpenRemoteAssetName;
                target.CellularParamsStaticData.MQTTUsername = cellular.MQTTUsername ?? target.CellularParamsStaticData.MQTTUsername;
                target.CellularParamsStaticData.MQTTPassword = cellular.MQTTPassword ?? target.CellularParamsStaticData.MQTTPassword;
                target.CellularParamsStaticData.KeepAliveSeconds = cellular.KeepAliveSeconds ?? target.CellularParamsStaticData.KeepAliveSeconds;
                target.CellularParamsStaticData.PublishIntervalMs = cellular.PublishIntervalMs ?? target.CellularParamsStaticData.PublishIntervalMs;
                target.CellularParamsStaticData.TelemetryUploadMask = cellular.TelemetryUploadMask ?? target.CellularParamsStaticData.TelemetryUploadMask;
            }

            // Metadata entries are merged rather than the list being replaced. A matching entry is
            // overwritten and a new one is appended, so entries already in the target that the
            // file does not mention remain.
            if (snapshot.CustomCanSignalMetadata != null)
            {
                foreach (var metadata in snapshot.CustomCanSignalMetadata)
                {
                    // Missing numeric fields get fixed defaults: index 0, start bit 0, length 1,
                    // factor 1 and offset 0. Values are also clamped, so for example a missing
                    // BitLength becomes 1, and a SignalIndex above 99 becomes 99.
                    var imported = new CustomCanSignalMetadata
                    {
                        SignalIndex = Math.Clamp(metadata.SignalIndex ?? 0, 0, 99),
                        MessageIndex = (byte)Math.Clamp(metadata.MessageIndex ?? 0, 0, 99),
                        MessageId = metadata.MessageId,
                        IsExtended = metadata.IsExtended ?? false,
                        StartBit = Math.Clamp(metadata.StartBit ?? (byte)0, (byte)0, (byte)63),
                        BitLength = Math.Clamp(metadata.BitLength ?? (byte)1, (byte)1, (byte)64),
                        IsMotorola = metadata.IsMotorola ?? false,
                        IsSigned = metadata.IsSigned ?? false,
                        Factor = metadata.Factor ?? 1f,
                        Offset = metadata.Offset ?? 0f,
                        Name = metadata.Name ?? string.Empty,
                        MessageName = metadata.MessageName ?? string.Empty,
                        MinValue = metadata.MinValue,
                        MaxValue = metadata.MaxValue,
                        Units = metadata.Units ?? string.Empty,
                        IdentityFingerprint = metadata.IdentityFingerprint ?? string.Empty
                    };
                    // The live collection is copied to a list so FindIndex can be used. Matching
                    // goes by CustomCanSignalMetadata.HasSameIdentity, not by SignalIndex.
                    var matchIndex = target.CustomCanSignalsMetadata.ToList().FindIndex(item =>
                        CustomCanSignalMetadata.HasSameIdentity(item, imported));
                    // If two imported entries share an identity, the first is appended and the
                    // second then finds it and replaces it, so the later entry in the file wins.
                    if (matchIndex >= 0)
                        target.CustomCanSignalsMetadata[matchIndex] = imported;
                    else
                        target.CustomCanSignalsMetadata.Add(imported);
                }
            }
        }

        /// <summary>
        /// Checks a whole snapshot and throws ArgumentException with a specific message at the
        /// first broken rule. Null fields always pass, so only values actually present in the file
        /// are range-checked.
        /// </summary>
        private static void ValidateSnapshot(ConfigSnapshot snapshot)
        {
            // Local helper that turns a false condition into an ArgumentException. TryDeserialize
            // catches that type and ApplySnapshot lets it propagate.
            static void Require(bool condition, string message)
            {
                if (!condition) throw new ArgumentException(message);
            }
            // Null counts as finite, so an omitted value passes. A present NaN or infinity fails.
            static bool IsFinite(params float?[] values) => values.All(value => value is null || float.IsFinite(value.Value));
            // Only format version 1 is accepted. BuildSnapshot always writes 1, so files this
            // class produces pass this check.
            Require(snapshot.FormatVersion == 1,
                $"Unsupported configuration format version {snapshot.FormatVersion}.");
            // Lists may be shorter than the controller's counts but not longer. ApplySnapshot
            // separately checks the lengths against the actual target lists.
            Require(snapshot.Channels?.Count is null or <= DataStructures.OutputChannelCount, "Too many output channels.");
            Require(snapshot.DigitalInputs?.Count is null or <= DataStructures.DigitalInputCount, "Too many digital inputs.");
            Require(snapshot.AnalogueInputs?.Count is null or <= DataStructures.AnalogueInputCount, "Too many analogue inputs.");
            if (snapshot.Channels is not null)
            {
                foreach (var channel in snapshot.Channels)
                {
                    Require(channel is not null, "A channel entry is null.");
                    // Enum.IsDefined rejects numeric values in the JSON that have no named member,
                    // for example a channel type number beyond the enum's range.
                    Require(channel!.ChanType is null || Enum.IsDefined(channel.ChanType.Value), "Invalid channel type.");
                    Require(channel.Category is null || Enum.IsDefined(channel.Category.Value), "Invalid channel category.");
                    // All three PWM fields share one check: each must be absent or at most 100.
                    Require(channel.PWMSetDuty is null or <= 100 && channel.PWMMin is null or <= 100 &&
                            channel.PWMMax is null or <= 100, "Invalid PWM percentage.");
                    // Ranges are inclusive. For example, a CurrentThresholdHigh of 17 passes, 17.5
                    // fails, and an InrushDelay of 2 passes.
                    Require(channel.CurrentThresholdHigh is null or >= 0 and <= 17 &&
                            channel.CurrentThresholdLow is null or >= 0 and <= 17 &&
                            channel.InrushDelay is null or >= 0 and <= 2 &&
                            channel.InrushCurrentLimit is null or >= 0 and <= 50,
                        "Invalid current limit or inrush setting.");
                    // Pin 0 is accepted alongside every pin in InputPinCatalog.AllInputPins. Any
                    // other number is rejected.
                    Require(channel.InputControlPin is null or 0 || InputPinCatalog.AllInputPins.Contains(channel.InputControlPin.Value),
                        "Invalid input control pin.");
                    // The label is checked only when no numeric pin is given, which matches
                    // ApplySnapshot, where the label is used only in that case.
                    if (channel.InputControlPin is null && !string.IsNullOrWhiteSpace(channel.InputControlLabel))
                    {
                        var parsedPin = InputPinCatalog.TryParseLabel(channel.InputControlLabel);
                        // A label that fails to parse gives null and is rejected. A label that
                        // parses to 0, or to a listed pin, is accepted.
                        Require(parsedPin == 0 ||
                                parsedPin is { } pin && InputPinCatalog.AllInputPins.Contains(pin),
                            "Invalid input control label.");
                    }
                    Require(IsFinite(channel.CurrentThresholdHigh, channel.CurrentThresholdLow, channel.InrushDelay,
                            channel.InrushCurrentLimit, channel.OnThreshold, channel.OffThreshold, channel.ScaleMin,
                            channel.ScaleMax, channel.SoftStartTime, channel.SoftStopTime, channel.IntermittentOnTime,
                            channel.IntermittentOffTime), "A channel setting is not finite.");
                    // The count may equal the slot count, but the root, being an index, must be
                    // strictly below it.
                    Require(channel.MathRuleCount is null or <= OutputChannel.MathRuleSlotCount &&
                            channel.MathRootRule is null or < OutputChannel.MathRuleSlotCount,
                        "Invalid math rule count or root.");
                    // The root must lie inside the configured rules unless the count is 0 or
                    // either value is missing. For example, a count of 3 allows roots 0 to 2 and
                    // rejects 3, while a count of 0 accepts any root that passed the check above.
                    Require(channel.MathRuleCount is null || channel.MathRootRule is null ||
                            channel.MathRuleCount == 0 ||
                            channel.MathRootRule < channel.MathRuleCount, "Math root is outside the configured rules.");
                    // 255 is the value BuildSnapshot writes as null and ApplySnapshot restores as
                    // the default. Any other value must be a valid output channel index.
                    Require(channel.MathFollowChannel is null or 255 or < DataStructures.OutputChannelCount,
                        "Invalid math follower channel.");
                    Require(channel.MathOutputMode is null or <= 1, "Invalid math output mode.");
                    // All three delay fields share an inclusive upper bound of 3600000. RunOnTime
                    // is checked here too, because ApplyLegacyRunOnFallback can copy it into
                    // DelayedOffTime.
                    Require(channel.DelayedOnTime is null or >= 0 and <= 3600000 &&
                            channel.DelayedOffTime is null or >= 0 and <= 3600000 &&
                            channel.RunOnTime is null or >= 0 and <= 3600000, "Invalid channel delay.");
                    Require(channel.SoftStartTime is null or >= 0 and <= 5 && channel.SoftStopTime is null or >= 0 and <= 5 &&
                            channel.IntermittentOnTime is null or >= 0 and <= 10 && channel.IntermittentOffTime is null or >= 0 and <= 10,
                        "Invalid channel timing.");
                    // These byte fields hold 0 or 1. Any other value, such as 2, is rejected.
                    Require(channel.DelayedOn is null or <= 1 && channel.DelayedOff is null or <= 1 &&
                            channel.DelayedOffTrigger is null or <= 1 && channel.SoftStartEnabled is null or <= 1 &&
                            channel.SoftStopEnabled is null or <= 1 && channel.MultiChannel is null or <= 1,
                        "Invalid channel flag.");
                    if (channel.MathRules is not null)
                    {
                        // Rules beyond the slot count are rejected here, so ApplySnapshot's
                        // Math.Min clipping never drops rules from a validated file.
                        Require(channel.MathRules.Count <= OutputChannel.MathRuleSlotCount, "Too many math rules.");
                        foreach (var rule in channel.MathRules)
                        {
                            Require(rule is not null, "A math rule is null.");
                            // Operation codes above 17 and operand types above 6 are rejected.
                            // HysteresisEnabled must be 0 or 1.
                            Require(rule!.Operation is null or <= 17 && rule.OperandAType is null or <= 6 &&
                                    rule.OperandBType is null or <= 6 && rule.HysteresisEnabled is null or <= 1,
                                "Invalid math rule.");
                            Require(IsFinite(rule.OnThreshold, rule.OffThreshold, rule.OperandAConstant, rule.OperandBConstant),
                                "A math rule setting is not finite.");
                        }
                    }
                }
            }
            if (snapshot.DigitalInputs is not null)
                foreach (var input in snapshot.DigitalInputs)
                    Require(input is not null && input.InputNumber is null or >= 1 and <= DataStructures.DigitalInputCount, "Invalid digital input.");
            if (snapshot.AnalogueInputs is not null)
            {
                foreach (var input in snapshot.AnalogueInputs)
                {
                    Require(input is not null, "An analogue input is null.");
                    Require(input!.InputNumber is null or >= 1 and <= DataStructures.AnalogueInputCount, "Invalid analogue input number.");
                    Require(input.ChanType is null || Enum.IsDefined(input.ChanType.Value), "Invalid analogue input type.");
                    Require(input.Units is null || Enum.IsDefined(input.Units.Value), "Invalid analogue input units.");
                    // Only two or three calibration points are accepted when the field is present.
                    Require(input.CalibrationPoints is null or >= 2 and <= 3, "Invalid calibration point count.");
                    Require(IsFinite(input.CalibrationVolt1, input.CalibrationVolt2, input.CalibrationVolt3,
                            input.CalibrationValue1, input.CalibrationValue2, input.CalibrationValue3,
                            input.ConfigRangeMin, input.ConfigRangeMax, input.NTCBeta,
                            input.NTCNominalResistance), "An analogue setting is not finite.");
                }
            }
            if (snapshot.CanMessages is not null)
            {
                // HashSet.Add returns false for an index already seen, so two entries for the same
                // slot fail the same check as an out-of-range index.
                var seen = new HashSet<int>();
                foreach (var message in snapshot.CanMessages)
                {
                    Require(message is not null, "A CAN message is null.");
                    Require(message!.Index is >= 0 and < DataStructures.CustomCanSlotCount && seen.Add(message.Index), "Invalid or duplicate CAN message slot.");
                    // The data length may be at most 8. The ID limit depends on flag bit 0x02:
                    // with the bit set the ID may reach the 29-bit maximum 0x1FFFFFFF, and without
                    // it the 11-bit maximum 0x7FF. For example, ID 0x800 passes only with bit 0x02
                    // set.
                    Require(message.Dlc <= 8 && message.Id <= ((message.Flags & 0x02) != 0
                        ? 0x1FFFFFFFu : 0x7FFu), "Invalid CAN message ID or DLC.");
                    // Only the low four flag bits may be used, and bit 0x08 is allowed only when
                    // bit 0x04 is also set. TxTrigger must be 255 or an output channel index.
                    Require((message.Flags & ~0x0F) == 0 &&
                            ((message.Flags & 0x08) == 0 || (message.Flags & 0x04) != 0) &&
                            (message.TxTrigger == 255 || message.TxTrigger < DataStructures.OutputChannelCount),
                        "Invalid CAN message flags or trigger.");
                }
            }
            if (snapshot.CanSignals is not null)
            {
                var seen = new HashSet<int>();
                foreach (var signal in snapshot.CanSignals)
                {
                    Require(signal is not null, "A CAN signal is null.");
                    // Signal slots are checked for range and duplicates in the same way as message
                    // slots, using a separate HashSet.
                    Require(signal!.Index is >= 0 and < DataStructures.CustomCanSlotCount && seen.Add(signal.Index), "Invalid or duplicate CAN signal slot.");
                    // A signal with flag bit 0x01 set must have a nonzero BitLength. Signals
                    // without that bit only need an in-range start bit and a length of at most 64.
                    Require(signal.MessageIndex < DataStructures.CustomCanSlotCount && signal.StartBit < 64 &&
                            signal.BitLength <= 64 &&
                            ((signal.Flags & 0x01) == 0 || signal.BitLength > 0),
                        "Invalid CAN signal reference or bit range.");
                    // For a signal with bit 0x01 set, the number of bits that CustomCanBitLayout
                    // reports for its start, length and bit 0x02 must equal BitLength. A layout
                    // that reports fewer bits than the length is rejected.
                    Require((signal.Flags & ~0x0F) == 0 &&
                            (signal.ValueSource == 255 || signal.ValueSource < DataStructures.OutputChannelCount) &&
                            ((signal.Flags & 0x01) == 0 ||
                             CustomCanBitLayout.GetOccupiedBits(signal.StartBit, signal.BitLength,
                                 (signal.Flags & 0x02) != 0).Count == signal.BitLength),
                        "Invalid CAN signal flags, source or bit layout.");
                    Require(IsFinite(signal.Factor, signal.Offset), "A CAN signal setting is not finite.");
                }
            }
            // The multiplex checks run after the per-entry CAN checks, so they can assume non-null
            // entries with unique, in-range indices.
            ValidateMultiplexSnapshot(snapshot);
            if (snapshot.CustomCanSignalMetadata is not null)
            {
                foreach (var metadata in snapshot.CustomCanSignalMetadata)
                {
                    Require(metadata is not null, "A CAN metadata entry is null.");
                    // Metadata is checked against slot ranges and the 29-bit ID maximum. Unlike
                    // ApplySnapshot, which clamps, validation rejects an out-of-range value that
                    // is present, and clamping then only affects missing fields.
                    Require(metadata!.SignalIndex is null or (>= 0 and < DataStructures.CustomCanSlotCount) &&
                            metadata.MessageIndex is null or (>= 0 and < DataStructures.CustomCanSlotCount) && metadata.StartBit is null or < 64 &&
                            metadata.BitLength is null or (>= 1 and <= 64) && metadata.MessageId is null or <= 0x1FFFFFFFu,
                        "Invalid CAN metadata identity.");
                    Require(IsFinite(metadata.Factor, metadata.Offset, metadata.MinValue, metadata.MaxValue),
                        "A CAN metadata setting is not finite.");
                }
            }
            if (snapshot.SystemParameters is { } system)
            {
                Require(system.ChannelDataCANID is null or <= 0x7FF && system.DigitalInputDataCANID is null or <= 0x7FF &&
                        system.AnalogueInputDataCANID is null or <= 0x7FF && system.SystemDataCANID is null or <= 0x7FF &&
                        system.SystemConfigCANID is null or <= 0x7FF && system.ConfigDataCANID is null or <= 0x7FF,
                    "Invalid system CAN ID.");
                // The time zone rule must be empty or exactly 15 characters long.
                Require(system.TimeZoneRule is null || system.TimeZoneRule.Length is 0 or 15,
                    "Invalid time zone rule length.");
                // The current limit must be finite and, when present, between 0 and 150 inclusive.
                Require(IsFinite(system.SystemCurrentLimit) && system.SystemCurrentLimit is null or >= 0 and <= 150,
                    "Invalid system current limit.");
            }
            if (snapshot.IoFlowGraph is { } graph)
            {
                // A graph that is present must have all four collections, and none of the list
                // entries may be null. An empty collection passes.
                Require(graph.Canvases is not null && graph.Nodes is not null && graph.StandaloneLogicRules is not null &&
                        graph.OutputRootLogicNodeByChannel is not null &&
                        graph.Canvases.All(canvas => canvas is not null) &&
                        graph.Nodes.All(node => node is not null) &&
                        graph.StandaloneLogicRules.All(rule => rule is not null), "Invalid I/O Flow graph.");
            }
        }

        /// <summary>
        /// Checks the multiplex ranges against the CAN signal and message bank and throws
        /// ArgumentException on the first problem. A signal counts as conditioned when flag bits
        /// 0x01 and 0x08 are both set.
        /// </summary>
        private static void ValidateMultiplexSnapshot(ConfigSnapshot snapshot)
        {
            // A null CanSignals list counts as having no conditioned signal.
            bool hasConditionedSignal = snapshot.CanSignals?.Any(signal =>
                (signal.Flags & 0x09) == 0x09) ?? false;
            // Without a range list, the snapshot is valid only if no signal is conditioned. A
            // conditioned signal with no ranges means the conditions are unknown, so the snapshot
            // is rejected.
            if (snapshot.CanMuxRanges is null)
            {
                if (hasConditionedSignal)
                    throw new ArgumentException("Custom CAN multiplex rules are unavailable; refresh the controller before creating a backup.");
                return;
            }
            // The number of ranges is capped at CustomCanTransactionCodec.MaximumRanges.
            if (snapshot.CanMuxRanges.Count > CustomCanTransactionCodec.MaximumRanges)
                throw new ArgumentException("Too many Custom CAN multiplex ranges.");
            // An empty range list with no conditioned signals needs no further checks. From here
            // on, either ranges exist or some signal needs a condition.
            if (!hasConditionedSignal && snapshot.CanMuxRanges.Count == 0) return;
            // The range checks look up signals and messages by slot index, so both lists must hold
            // exactly CustomCanSlotCount entries. A partial bank is rejected even if the ranges
            // only touch a few slots.
            if (snapshot.CanMessages?.Count != DataStructures.CustomCanSlotCount ||
                snapshot.CanSignals?.Count != DataStructures.CustomCanSlotCount)
            {
                throw new ArgumentException("A multiplexed configuration requires a complete Custom CAN bank.");
            }
            // Keyed by Index for lookup. ToDictionary throws ArgumentException on a duplicate key,
            // which matters when this method is reached through ValidateCustomCanBackup without
            // the duplicate checks in ValidateSnapshot.
            var messages = snapshot.CanMessages.ToDictionary(message => message.Index);
            var signals = snapshot.CanSignals.ToDictionary(signal => signal.Index);
            // A signal fits when its length is 1 to 64 and every bit its layout occupies lies
            // below Dlc * 8. For example, with Dlc 2 the bits must be 0 to 15, so an 8-bit signal
            // starting at bit 12 with the plain layout would not fit.
            static bool FitsMessage(CanSignalConfigSnapshot signal, CanMessageConfigSnapshot message)
            {
                if (signal.BitLength is 0 or > 64) return false;
                var bits = CustomCanBitLayout.GetOccupiedBits(signal.StartBit, signal.BitLength,
                    (signal.Flags & 0x02) != 0);
                return bits.Count == signal.BitLength && bits.All(bit => bit < message.Dlc * 8);
            }
            var conditioned = new HashSet<int>();
            foreach (var range in snapshot.CanMuxRanges)
            {
                // Each range needs: a conditioned signal, a selector with bit 0x01 set, both in
                // the same message, that message with bit 0x01 set and bit 0x04 clear, and both
                // signals fitting inside its data length. Any one failure rejects the range.
                if (!signals.TryGetValue(range.SignalIndex, out var signal) ||
                    !signals.TryGetValue(range.SelectorIndex, out var selector) ||
                    (signal.Flags & 0x09) != 0x09 ||
                    (selector.Flags & 0x01) == 0 ||
                    signal.MessageIndex != selector.MessageIndex ||
                    !messages.TryGetValue(signal.MessageIndex, out var message) ||
                    (message.Flags & 0x05) != 0x01 ||
                    !FitsMessage(signal, message) || !FitsMessage(selector, message))
                {
                    throw new ArgumentException("Invalid Custom CAN multiplex signal or selector.");
                }
                // Selector flag bit 0x04 chooses signed bounds. Otherwise the range is checked as
                // unsigned.
                if ((selector.Flags & 0x04) != 0)
                {
                    long minimum = (long)range.Minimum, maximum = (long)range.Maximum;
                    // For a signed selector of length n, the bounds must lie within
                    // two's-complement range. For example, n = 8 allows -128 to 127, so a maximum
                    // of 128 is rejected. A 64-bit selector only needs minimum not above maximum.
                    if (minimum > maximum || selector.BitLength < 64 &&
                        (minimum < -(1L << (selector.BitLength - 1)) ||
                         maximum > (1L << (selector.BitLength - 1)) - 1))
                        throw new ArgumentException("Invalid signed Custom CAN multiplex range.");
                }
                else if (range.Minimum > range.Maximum ||
                         selector.BitLength < 64 && range.Maximum >= (1UL << selector.BitLength))
                {
                    throw new ArgumentException("Invalid unsigned Custom CAN multiplex range.");
                }
                // A conditioned signal may appear in several ranges. The set only records that at
                // least one range exists for it.
                conditioned.Add(range.SignalIndex);
            }
            // Every conditioned signal must be the target of at least one range. A conditioned
            // signal that no range names is rejected even when all listed ranges are valid.
            if (snapshot.CanSignals.Any(signal =>
                    (signal.Flags & 0x09) == 0x09 &&
                    !conditioned.Contains(signal.Index)))
            {
                throw new ArgumentException("A multiplexed Custom CAN signal has no selector condition.");
            }
            // Reject cycles before either controller or desktop evaluation can recurse.
            var visiting = new byte[DataStructures.CustomCanSlotCount];
            // Follows each range from its signal to its selector. Meeting a slot that is still
            // marked 1 means the path has looped back. For example, if signal 3 is selected by 5
            // and 5 by 3, the search from 3 reaches 5, then reaches 3 again while it is still
            // marked 1.
            bool HasCycle(int index)
            {
                if (visiting[index] == 1) return true;
                if (visiting[index] == 2) return false;
                visiting[index] = 1;
                foreach (var range in snapshot.CanMuxRanges)
                    if (range.SignalIndex == index && HasCycle(range.SelectorIndex)) return true;
                // Marking a slot finished lets later starting points skip it, so each slot is
                // fully explored only once across the loop below.
                visiting[index] = 2;
                return false;
            }
            // Every slot is tried as a starting point, so cycles that cannot be reached from low
            // indices are still found.
            for (int index = 0; index < visiting.Length; index++)
                if (HasCycle(index))
                    throw new ArgumentException("Custom CAN multiplex selectors contain a cycle.");
        }

        /// <summary>
        /// Copies the live model into a new snapshot, filling every section. A snapshot from this
        /// method therefore never fails the "no recognized sections" check in TryDeserialize.
        /// </summary>
        private static ConfigSnapshot BuildSnapshot(DataStructures settingsData, IoFlowGraphConfigSnapshot? ioFlowGraph)
        {
            // CAN messages and signals are copied from every slot together with their own Index,
            // so ApplySnapshot can put each back in the same slot.
            var snapshot = new ConfigSnapshot
            {
                CanMessages = settingsData.CustomCanMessagesStaticData.Select(message => new CanMessageConfigSnapshot
                {
                    Index = message.Index, Id = message.Id, Dlc = message.Dlc,
                    Flags = message.Flags, TimeoutMs = message.TimeoutMs, TxTrigger = message.TxTrigger
                }).ToList(),
                CanSignals = settingsData.CustomCanSignalsStaticData.Select(signal => new CanSignalConfigSnapshot
                {
                    Index = signal.Index, MessageIndex = signal.MessageIndex, StartBit = signal.StartBit,
                    BitLength = signal.BitLength, Flags = signal.Flags, ValueSource = signal.ValueSource,
                    Factor = signal.Factor, Offset = signal.Offset
                }).ToList()
            };
            // ToList makes the snapshot hold its own list. A null range array in the model stays
            // null, which ValidateMultiplexSnapshot accepts only when no signal is conditioned.
            snapshot.CanMuxRanges = settingsData.CustomCanMuxRangesStatic?.ToList();
            // Always version 1, the only value ValidateSnapshot accepts.
            snapshot.FormatVersion = 1;
            snapshot.IoFlowGraph = ioFlowGraph;
            // Channels are written in model order, and ApplySnapshot matches them back by
            // position.
            snapshot.Channels = settingsData.ChannelsStaticData.Select(channel => new OutputChannelSnapshot
            {
                ChanType = channel.ChanType,
                Category = channel.Category,
                PWMSetDuty = channel.PWMSetDuty,
                Name = ToStringName(channel.Name),
                CurrentThresholdHigh = channel.CurrentThresholdHigh,
                CurrentThresholdLow = channel.CurrentThresholdLow,
                RetryCount = channel.RetryCount,
                InrushDelay = channel.InrushDelay,
                InrushCurrentLimit = channel.InrushCurrentLimit,
                MultiChannel = channel.MultiChannel,
                GroupNumber = channel.GroupNumber,
                ControlPin = channel.ControlPin,
                CurrentSensePin = channel.CurrentSensePin,
                InputControlPin = channel.InputControlPin,
                InputControlLabel = InputPinCatalog.GetLabelForPin(channel.InputControlPin),
                OnThreshold = channel.OnThreshold,
                OffThreshold = channel.OffThreshold,
                ScaleMin = channel.ScaleMin,
                ScaleMax = channel.ScaleMax,
                PWMMin = channel.PWMMin,
                PWMMax = channel.PWMMax,
                SoftStartEnabled = channel.SoftStartEnabled,
                SoftStartTime = channel.SoftStartTime,
                SoftStopEnabled = channel.SoftStopEnabled,
                SoftStopTime = channel.SoftStopTime,
                IntermittentOnTime = channel.IntermittentOnTime,
                IntermittentOffTime = channel.IntermittentOffTime,
                MathRuleCount = channel.MathRuleCount,
                MathRootRule = channel.MathRootRule,
                MathFollowChannel = channel.MathFollowChannel != 0xFF ? channel.MathFollowChannel : null,
                MathOutputMode = channel.MathOutputMode,
                MathRules = channel.MathRules.Take(OutputChannel.MathRuleSlotCount).Select(rule => new MathRuleSnapshot
                {
                    Operation = rule.Operation,
                    HysteresisEnabled = rule.HysteresisEnabled,
                    OnThreshold = rule.OnThreshold,
                    OffThreshold = rule.OffThreshold,
                    OperandAType = rule.OperandAType,
                    OperandAIndex = rule.OperandAIndex,
                    OperandAConstant = rule.OperandAConstant,
                    OperandBType = rule.OperandBType,
                    OperandBIndex = rule.OperandBIndex,
                    OperandBConstant = rule.OperandBConstant
                }).ToList(),
                DelayedOn = channel.DelayedOn,
                DelayedOnTime = channel.DelayedOnTime,
                DelayedOff = channel.DelayedOff,
                DelayedOffTime = channel.DelayedOffTime,
                DelayedOffTrigger = channel.DelayedOffTrigger
            }).ToList();
            // Each digital input is written with its number and polarity, in model order.
            snapshot.DigitalInputs = settingsData.DigitalInputsStaticData.Select(input => new DigitalInputSnapshot
            {
                InputNumber = input.InputNumber,
                IsActiveHigh = input.IsActiveHigh
            }).ToList();
            snapshot.AnalogueInputs = settingsData.AnalogueInputsStaticData.Select(input => new AnalogueInputSnapshot
            {
                InputNumber = input.InputNumber,
                ChanType = input.ChanType,
                Units = input.Units,
                CalibrationPoints = input.CalibrationPoints,
                PullUpEnable = input.PullUpEnable,
                PullDownEnable = input.PullDownEnable,
                CalibrationVolt1 = input.CalibrationVolt1,
                CalibrationValue1 = input.CalibrationValue1,
                CalibrationVolt2 = input.CalibrationVolt2,
                CalibrationValue2 = input.CalibrationValue2,
                CalibrationVolt3 = input.CalibrationVolt3,
                CalibrationValue3 = input.CalibrationValue3,
                ConfigRangeMin = input.ConfigRangeMin,
                ConfigRangeMax = input.ConfigRangeMax,
                NTCBeta = input.NtcBeta,
                NTCNominalResistance = input.NtcNominalResistance
            }).ToList();
            // The system section is always written, including the time zone fields that
            // ValidateSnapshot checks on import.
            var sys = settingsData.SystemParamsStaticData;
            snapshot.SystemParameters = new SystemParametersSnapshot
            {
                CANResEnabled = sys.CANResEnabled,
                CANBusBitrate = sys.CANBusBitrate,
                SystemCurrentLimit = sys.SystemCurrentLimit,
                ChannelDataCANID = sys.ChannelDataCANID,
                DigitalInputDataCANID = sys.DigitalInputDataCANID,
                AnalogueInputDataCANID = sys.AnalogueInputDataCANID,
                SystemDataCANID = sys.SystemDataCANID,
                SystemConfigCANID = sys.SystemConfigCANID,
                ConfigDataCANID = sys.ConfigDataCANID,
                IMUWakeWindow = sys.IMUWakeWindow,
                SpeedUnitPref = sys.SpeedUnitPref,
                DistanceUnitPref = sys.DistanceUnitPref,
                AllowData = sys.AllowData,
                AllowGPS = sys.AllowGPS,
                AllowMotionDetect = sys.AllowMotionDetect,
                TimeZoneId = sys.TimeZoneId,
                TimeZoneRule = sys.TimeZoneRule
            };
            // The APN and MQTT passwords are not copied, so they stay null and are left out of the
            // JSON.
            var cell = settingsData.CellularParamsStaticData;
            snapshot.CellularParameters = new CellularParametersSnapshot
            {
                ConfigVersion = cell.ConfigVersion,
                Protocol = cell.Protocol,
                UseTLS = cell.UseTLS,
                APN = cell.APN,
                APNUser = cell.APNUser,
                OpenRemoteHost = cell.OpenRemoteHost,
                OpenRemotePort = cell.OpenRemotePort,
                OpenRemoteRealm = cell.OpenRemoteRealm,
                OpenRemoteAssetId = cell.OpenRemoteAssetId,
                OpenRemoteAssetName = cell.OpenRemoteAssetName,
                MQTTUsername = cell.MQTTUsername,
                KeepAliveSeconds = cell.KeepAliveSeconds,
                PublishIntervalMs = cell.PublishIntervalMs,
                TelemetryUploadMask = cell.TelemetryUploadMask
            };

            // Metadata is copied in full, including IdentityFingerprint. SerializeSettings may
            // then drop the whole list depending on includeCustomCanMetadata.
            snapshot.CustomCanSignalMetadata = settingsData.CustomCanSignalsMetadata.Select(metadata => new CustomCanSignalMetadataSnapshot
            {
                SignalIndex = metadata.SignalIndex,
                MessageIndex = metadata.MessageIndex,
                MessageId = metadata.MessageId,
                IsExtended = metadata.IsExtended,
                StartBit = metadata.StartBit,
                BitLength = metadata.BitLength,
                IsMotorola = metadata.IsMotorola,
                IsSigned = metadata.IsSigned,
                Factor = metadata.Factor,
                Offset = metadata.Offset,
                Name = metadata.Name,
                MessageName = metadata.MessageName,
                MinValue = metadata.MinValue,
                MaxValue = metadata.MaxValue,
                Units = metadata.Units,
                IdentityFingerprint = metadata.IdentityFingerprint
            }).ToList();

            return snapshot;
        }

        /// <summary>
        /// Turns the stored char array into text and drops trailing '\0' padding. For example,
        /// ['A','B','\0'] becomes "AB", and a null array becomes an empty string.
        /// </summary>
        private static string ToStringName(char[]? name)
        {
            return name is null ? string.Empty : new string(name).TrimEnd('\0');
        }

        /// <summary>
        /// Maps the older RunOn fields onto delayed-off. Only a nonzero RunOn has an effect, and
        /// then DelayedOff and DelayedOffTrigger are both set to 1.
        /// </summary>
        private static void ApplyLegacyRunOnFallback(OutputChannel targetChannel, OutputChannelSnapshot sourceChannel)
        {
            byte legacyRunOn = sourceChannel.RunOn ?? 0;
            if (legacyRunOn == 0)
                return;

            targetChannel.DelayedOff = 1;
            targetChannel.DelayedOffTrigger = 1;
            // Without RunOnTime, the delay time keeps the value it already had, while the flags
            // are still switched on.
            if (sourceChannel.RunOnTime is not null)
                targetChannel.DelayedOffTime = sourceChannel.RunOnTime.Value;
        }

        /// <summary>
        /// Builds the three-character name array stored on the model. Unused positions stay '\0'.
        /// For example, "Horn" becomes ['H','o','r'], and "A" becomes ['A','\0','\0'].
        /// </summary>
        private static char[] ToFixedName(string value)
        {
            var name = new char[3];
            // An empty string gives an all-'\0' array, which ToStringName reads back as an empty
            // string.
            if (string.IsNullOrEmpty(value))
                return name;
            value.CopyTo(0, name, 0, Math.Min(value.Length, name.Length));
            return name;
        }
    }
}
