// Stand-in for the vehicle controller, a device this machine lacks. It runs in-process behind
// IControllerLink: it holds a stored configuration (plain defaults at first) and its revision,
// checks a Custom CAN transaction as the device must (nibble encoding, CRC-32, non-zero
// transaction ID, expected revision) before applying it, keeps the USB-access PIN with a growing
// retry-after time and a recovery key, and reports live values from its configuration and the
// input levels and load currents it holds. It keeps its PIN, recovery key, stored configuration
// and revision in a file across starts. The configurator's start connects to it.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Cortex.Models;
using Cortex.Services;
using Cortex.Services.Serial;

namespace Cortex.Stubs;

public sealed class ControllerStandIn : IControllerLink
{
    private const int RequestLength = CustomCanTransactionCodec.RequestLength;
    private const uint MaximumRetryAfterMs = 300_000;
    private readonly TimeProvider _time;
    private readonly string _path;
    private string? _pin;
    private string? _recoveryKey;
    private bool _isLocked;
    private int _failedAttempts;
    private DateTimeOffset _retryAt;

    public ControllerStandIn(TimeProvider? time = null, string? path = null)
    {
        _time = time ?? TimeProvider.System;
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Cortex",
            "controller-stand-in.json");
        Stored.CustomCanMuxRangesStatic = [];
        if (!File.Exists(_path))
            return;
        JsonNode state = JsonNode.Parse(File.ReadAllText(_path))!;
        (_pin, _recoveryKey, Revision) = ((string?)state["Pin"], (string?)state["RecoveryKey"], (uint)state["Revision"]!);
        ConfigFileSerializer.TryDeserialize(state["Configuration"]!.ToJsonString(), out ConfigSnapshot? snapshot, out _);
        ConfigFileSerializer.ApplySnapshot(Stored, snapshot!);
    }

    public DataStructures Stored { get; } = new();

    public uint Revision { get; private set; } = 1;

    public bool[] DigitalInputLevels { get; } = new bool[DataStructures.DigitalInputCount];

    public float[] AnalogueInputVoltages { get; } = new float[DataStructures.AnalogueInputCount];

    /// <summary>The current each output's load draws while the output is on, in amps.</summary>
    public float[] OutputLoadCurrents { get; } = new float[DataStructures.OutputChannelCount];

    public Task<ControllerLockStatus> ConnectAsync()
    {
        _isLocked = _pin is not null;
        return Task.FromResult(Status(_isLocked ? "The controller is locked. Enter its PIN." : "Connected."));
    }

    public Task<ControllerLockStatus> UnlockAsync(string pin) =>
        Task.FromResult(Attempt(_pin is null || pin == _pin, "Wrong PIN."));

    public Task<ControllerLockStatus> RecoverAsync(string recoveryKey, string newPin)
    {
        bool accepted = _recoveryKey is not null && IsPin(newPin) &&
                        string.Equals(recoveryKey.Trim(), _recoveryKey, StringComparison.OrdinalIgnoreCase);
        ControllerLockStatus status = Attempt(accepted, "Wrong recovery key.");
        if (status.IsLocked)
            return Task.FromResult(status);
        _pin = newPin;
        _recoveryKey = NewRecoveryKey();
        Write();
        return Task.FromResult(Status("The PIN was reset with the recovery key.") with { RecoveryCode = _recoveryKey });
    }

    public Task<string?> SetPinAsync(string pin)
    {
        if (_isLocked || !IsPin(pin))
            return Task.FromResult<string?>(null);
        _pin = pin;
        _recoveryKey = NewRecoveryKey();
        Write();
        return Task.FromResult<string?>(_recoveryKey);
    }

    public Task<uint> ReadConfigurationAsync(DataStructures target)
    {
        EnsureUnlocked();
        ConfigSnapshot snapshot = ConfigFileSerializer.CreateSettingsSnapshot(Stored);
        snapshot.CustomCanSignalMetadata = null;
        ConfigFileSerializer.ApplySnapshot(target, snapshot);
        return Task.FromResult(Revision);
    }

    public Task<ControllerSaveResult> SaveConfigurationAsync(DataStructures settings, byte[] customCanTransaction)
    {
        if (_isLocked)
            return Refuse("The controller is locked.");
        if (customCanTransaction.Length != RequestLength * 2 ||
            customCanTransaction.Any(value => (value & 0xF0) != 0x80))
            return Refuse("The Custom CAN transaction is not nibble-encoded.");
        var request = new byte[RequestLength];
        for (int i = 0; i < request.Length; i++)
            request[i] = (byte)((customCanTransaction[i * 2] & 0x0F) | (customCanTransaction[i * 2 + 1] & 0x0F) << 4);
        if (Crc32(request.AsSpan(0, RequestLength - 4)) != BinaryPrimitives.ReadUInt32LittleEndian(request.AsSpan(RequestLength - 4)))
            return Refuse("The Custom CAN transaction failed its CRC check.");
        if (request[0] != 1)
            return Refuse("Unsupported Custom CAN transaction version.");
        if (BinaryPrimitives.ReadUInt32LittleEndian(request.AsSpan(2)) == 0)
            return Refuse("The Custom CAN transaction has no transaction ID.");
        if (BinaryPrimitives.ReadUInt32LittleEndian(request.AsSpan(6)) != Revision)
            return Refuse($"The controller's configuration changed since it was read (now revision {Revision}).");

        ConfigSnapshot snapshot = ConfigFileSerializer.CreateSettingsSnapshot(settings);
        snapshot.CustomCanSignalMetadata = null;
        snapshot.CanMessages = [];
        snapshot.CanSignals = [];
        snapshot.CanMuxRanges = [];
        int offset = 10;
        for (int i = 0; i < DataStructures.CustomCanSlotCount; i++, offset += 9)
        {
            snapshot.CanMessages.Add(new CanMessageConfigSnapshot
            {
                Index = i, Id = BinaryPrimitives.ReadUInt32LittleEndian(request.AsSpan(offset)),
                TimeoutMs = BinaryPrimitives.ReadUInt16LittleEndian(request.AsSpan(offset + 4)),
                Dlc = request[offset + 6], Flags = request[offset + 7], TxTrigger = request[offset + 8]
            });
        }
        for (int i = 0; i < DataStructures.CustomCanSlotCount; i++, offset += 13)
        {
            snapshot.CanSignals.Add(new CanSignalConfigSnapshot
            {
                Index = i, MessageIndex = request[offset], StartBit = request[offset + 1],
                BitLength = request[offset + 2], Flags = request[offset + 3],
                Factor = BinaryPrimitives.ReadSingleLittleEndian(request.AsSpan(offset + 4)),
                Offset = BinaryPrimitives.ReadSingleLittleEndian(request.AsSpan(offset + 8)),
                ValueSource = request[offset + 12]
            });
        }
        int rangeCount = request[offset++];
        if (rangeCount > CustomCanTransactionCodec.MaximumRanges)
            return Refuse("Too many Custom CAN multiplex ranges.");
        for (int i = 0; i < rangeCount; i++, offset += 18)
        {
            snapshot.CanMuxRanges.Add(new CustomCanMuxRange(request[offset], request[offset + 1],
                BinaryPrimitives.ReadUInt64LittleEndian(request.AsSpan(offset + 2)),
                BinaryPrimitives.ReadUInt64LittleEndian(request.AsSpan(offset + 10))));
        }

        try
        {
            // ApplySnapshot validates everything before it writes, so a refused save changes
            // nothing.
            ConfigFileSerializer.ApplySnapshot(Stored, snapshot);
        }
        catch (ArgumentException ex)
        {
            return Refuse(ex.Message);
        }
        Stored.CellularParamsStaticData.APNPassword = settings.CellularParamsStaticData.APNPassword;
        Stored.CellularParamsStaticData.MQTTPassword = settings.CellularParamsStaticData.MQTTPassword;
        Revision++;
        Write();
        return Task.FromResult(new ControllerSaveResult(true, Revision, "Configuration saved."));
    }

    public Task ReadLiveDataAsync(DataStructures live)
    {
        EnsureUnlocked();
        for (int i = 0; i < DataStructures.DigitalInputCount; i++)
            live.DigitalInputsLiveData[i].LiveElectricalState = DigitalInputLevels[i];
        for (int i = 0; i < DataStructures.AnalogueInputCount; i++)
        {
            AnalogueInput input = Stored.AnalogueInputsStaticData[i];
            float volts = AnalogueInputVoltages[i];
            // Raw inputs report volts; the others scale along their first two calibration points.
            float span = input.CalibrationVolt2 - input.CalibrationVolt1;
            live.AnalogueInputsLiveData[i].InputVoltage = volts;
            live.AnalogueInputsLiveData[i].InputValue = input.ReportsConnectorVoltage || span == 0
                ? volts
                : input.CalibrationValue1 + (volts - input.CalibrationVolt1) * (input.CalibrationValue2 - input.CalibrationValue1) / span;
        }
        for (int i = 0; i < DataStructures.OutputChannelCount; i++)
        {
            OutputChannel stored = Stored.ChannelsStaticData[i], channel = live.ChannelsLiveData[i];
            channel.ChanType = stored.ChanType;
            channel.PWMSetDuty = stored.PWMSetDuty;
            channel.MathFollowChannel = stored.MathFollowChannel;
            channel.MathOutputMode = stored.MathOutputMode;
            channel.MathRuleCount = stored.MathRuleCount;
            channel.MathRootRule = stored.MathRootRule;
            channel.EnsureMathRuleSlots();
            for (int r = 0; r < stored.MathRules.Count; r++)
            {
                OutputChannel.MathRule from = stored.MathRules[r], to = channel.MathRules[r];
                (to.Operation, to.HysteresisEnabled, to.OnThreshold, to.OffThreshold) =
                    (from.Operation, from.HysteresisEnabled, from.OnThreshold, from.OffThreshold);
                (to.OperandAType, to.OperandAIndex, to.OperandAConstant) = (from.OperandAType, from.OperandAIndex, from.OperandAConstant);
                (to.OperandBType, to.OperandBIndex, to.OperandBConstant) = (from.OperandBType, from.OperandBIndex, from.OperandBConstant);
            }
            bool isOn = IsInputOn(stored);
            channel.Enabled = isOn ? (byte)1 : (byte)0;
            channel.CurrentValue = isOn ? OutputLoadCurrents[i] : 0;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// An output follows its control input: a digital input at its active level, or an analogue
    /// input at or above the output's ON threshold.
    /// </summary>
    private bool IsInputOn(OutputChannel channel)
    {
        int digital = Array.IndexOf(InputPinCatalog.DIChannelInputPins, channel.InputControlPin);
        if (digital >= 0)
            return DigitalInputLevels[digital] == Stored.DigitalInputsStaticData[digital].IsActiveHigh;
        int analogue = Array.IndexOf(InputPinCatalog.ANAChannelInputPins, channel.InputControlPin);
        return analogue >= 0 && AnalogueInputVoltages[analogue] >= channel.OnThreshold;
    }

    public Task<bool> SetCustomCanTxStateAsync(int messageIndex, byte txTrigger, bool enabled)
    {
        CustomCanMessage? message = GetTxMessage(messageIndex);
        if (message is null || txTrigger != 0xFF && txTrigger >= DataStructures.OutputChannelCount)
            return Task.FromResult(false);
        message.TxTrigger = txTrigger;
        message.IsEnabled = enabled;
        return Task.FromResult(true);
    }

    public bool SetCustomCanTxMode(int messageIndex, bool periodic, ushort timeoutMs)
    {
        CustomCanMessage? message = GetTxMessage(messageIndex);
        if (message is null || periodic && (timeoutMs is < 100 or > 30000 || timeoutMs % 100 != 0))
            return false;
        message.IsPeriodic = periodic;
        message.TimeoutMs = timeoutMs;
        return true;
    }

    private CustomCanMessage? GetTxMessage(int messageIndex) =>
        !_isLocked && messageIndex is >= 0 and < DataStructures.CustomCanSlotCount && Stored.CustomCanMessagesStaticData[messageIndex].IsTx
            ? Stored.CustomCanMessagesStaticData[messageIndex]
            : null;

    /// <summary>
    /// Before the retry-after time every attempt is refused unchecked; each wrong attempt doubles
    /// the wait, from 1 s up to 5 minutes.
    /// </summary>
    private ControllerLockStatus Attempt(bool accepted, string refusal)
    {
        if (RetryAfterMs() > 0)
            return Status("Too many wrong attempts; wait before trying again.");
        if (!accepted)
        {
            _failedAttempts++;
            _retryAt = _time.GetUtcNow().AddMilliseconds(Math.Min(MaximumRetryAfterMs, 1000u << Math.Min(_failedAttempts - 1, 9)));
            return Status(refusal);
        }
        _failedAttempts = 0;
        _isLocked = false;
        return Status("Unlocked.");
    }

    private uint RetryAfterMs() =>
        (uint)Math.Max(0, Math.Ceiling((_retryAt - _time.GetUtcNow()).TotalMilliseconds));

    private ControllerLockStatus Status(string message) =>
        new(_pin is not null, _isLocked, _recoveryKey is not null, RetryAfterMs(), message);

    private void EnsureUnlocked()
    {
        if (_isLocked)
            throw new InvalidOperationException("The controller is locked.");
    }

    private void Write()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, new JsonObject
        {
            ["Pin"] = _pin, ["RecoveryKey"] = _recoveryKey, ["Revision"] = Revision,
            ["Configuration"] = JsonNode.Parse(ConfigFileSerializer.SerializeSettings(Stored, includeCustomCanMetadata: false))
        }.ToJsonString(new() { WriteIndented = true }));
    }

    private static Task<ControllerSaveResult> Refuse(string message) =>
        Task.FromResult(new ControllerSaveResult(false, 0, message));

    private static bool IsPin(string pin) => pin.Length == 4 && pin.All(char.IsAsciiDigit);

    private static string NewRecoveryKey() =>
        string.Join("-", RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 16).Chunk(4).Select(part => new string(part)));

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint crc = uint.MaxValue;
        foreach (byte value in data)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320U : crc >> 1;
        }
        return ~crc;
    }
}
