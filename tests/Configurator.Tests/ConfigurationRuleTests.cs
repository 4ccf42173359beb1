/*
 * Checks the rules the configuration code rests on, mostly without a window:
 * ConfigFileSerializer's rejection reasons, which values it keeps or resets when applying a
 * snapshot, and its refusal to apply a snapshot that does not fit. It also covers the Custom CAN
 * bit walk and multiplex checks, the backup store keeping the newest ten, the connector pin texts
 * following their attached data, a signal label following its name and the hex ID box limit.
 * Multiplex cases are built by MultiplexBank and checked by serializing then deserializing, so the
 * error comes from the same validation a file load uses.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Xaml.Interactivity;
using Cortex.Behaviours;
using Cortex.Models;
using Cortex.Services;
using Xunit;

namespace Configurator.Tests;

/// <summary>
/// The rules the configuration jobs rest on: the serializer's validation and defaults, the Custom
/// CAN bit layout and multiplex checks, the backup store's retention and the connector pin texts.
/// </summary>
public sealed class ConfigurationRuleTests
{
    /// <summary>
    /// Each file carries one bad value; for example, an Intel signal from bit 60 with length 8
    /// would need bits 60 to 67, past the 64-bit frame, and a message ID of 2048 is above the
    /// 11-bit maximum of 2047.
    /// </summary>
    [Theory]
    [InlineData("null", "Configuration file is empty or invalid.")]
    [InlineData("{\"FormatVersion\":2,\"Channels\":[]}", "Unsupported configuration format version 2.")]
    [InlineData("{\"Channels\":[{\"ChanType\":8}]}", "Invalid channel type.")]
    [InlineData("{\"Channels\":[{\"Category\":1}]}", "Invalid channel category.")]
    [InlineData("{\"Channels\":[{\"InputControlPin\":7}]}", "Invalid input control pin.")]
    [InlineData("{\"Channels\":[{\"InputControlLabel\":\"DIN 9\"}]}", "Invalid input control label.")]
    [InlineData("{\"Channels\":[{\"MathRuleCount\":3,\"MathRootRule\":3}]}", "Math root is outside the configured rules.")]
    [InlineData("{\"Channels\":[{\"MathFollowChannel\":14}]}", "Invalid math follower channel.")]
    [InlineData("{\"Channels\":[{\"MathRules\":[{\"OperandBType\":7}]}]}", "Invalid math rule.")]
    [InlineData("{\"Channels\":[{\"DelayedOnTime\":3600001}]}", "Invalid channel delay.")]
    [InlineData("{\"AnalogueInputs\":[{\"Units\":10}]}", "Invalid analogue input units.")]
    [InlineData("{\"AnalogueInputs\":[{\"CalibrationPoints\":4}]}", "Invalid calibration point count.")]
    [InlineData("{\"SystemParameters\":{\"TimeZoneRule\":\"AAAA\"}}", "Invalid time zone rule length.")]
    [InlineData("{\"CanMessages\":[{\"Index\":1},{\"Index\":1}]}", "Invalid or duplicate CAN message slot.")]
    [InlineData("{\"CanMessages\":[{\"Index\":0,\"Id\":2048}]}", "Invalid CAN message ID or DLC.")]
    [InlineData("{\"CanSignals\":[{\"Index\":0,\"Flags\":1,\"StartBit\":60,\"BitLength\":8}]}", "Invalid CAN signal flags, source or bit layout.")]
    public void InvalidFilesAreRejectedWithTheirReason(string json, string reason)
    {
        // On failure no snapshot is produced at all, only the error text.
        Assert.False(ConfigFileSerializer.TryDeserialize(json, out var snapshot, out var error));
        Assert.Null(snapshot);
        // EndsWith, because the error may carry leading context before the reason.
        Assert.EndsWith(reason, error);
    }

    [Fact]
    public void AbsentValuesKeepTheTargetsAndTheFollowerResets()
    {
        var target = new DataStructures();
        var channel = target.ChannelsStaticData[0];
        (channel.PWMMax, channel.OnThreshold, channel.MathFollowChannel, channel.DelayedOffTime) = (90, 2.5f, 4, 700);
        target.CellularParamsStaticData.MQTTPassword = "kept";

        // The three channels cover an ordinary partial channel, a legacy run-on and a run-on next
        // to explicit delayed-off fields.
        Assert.True(ConfigFileSerializer.TryDeserialize(
            "{\"Channels\":[{\"ChanType\":1,\"OffThreshold\":1.5,\"InputControlLabel\":\"AIN 2\"}," +
            "{\"RunOn\":1,\"RunOnTime\":5000},{\"RunOn\":1,\"RunOnTime\":5000,\"DelayedOff\":0}]," +
            "\"CellularParameters\":{\"APN\":\"web\"}}", out var snapshot, out _));
        // Applying is a separate step from parsing, so a parsed snapshot can still be applied to
        // any target.
        ConfigFileSerializer.ApplySnapshot(target, snapshot!);

        // PWMMax and OnThreshold stay as set, while MathFollowChannel goes back to 0xFF although
        // the file never names it.
        Assert.Equal((OutputChannel.ChannelType.PWM, (byte)90, 2.5f, 1.5f, (byte)0xFF),
            (channel.ChanType, channel.PWMMax, channel.OnThreshold, channel.OffThreshold, channel.MathFollowChannel));
        // The label "AIN 2" becomes the pin at index 1 of the analogue catalogue.
        Assert.Equal(InputPinCatalog.ANAChannelInputPins[1], channel.InputControlPin);
        // Channel 0 has no run-on, so its delayed-off time stays 700.
        Assert.Equal(700u, channel.DelayedOffTime);
        // A legacy run-on becomes a delayed off, unless the file has the delayed-off fields.
        Assert.Equal((1, 1, 5000u), (target.ChannelsStaticData[1].DelayedOff, target.ChannelsStaticData[1].DelayedOffTrigger,
            target.ChannelsStaticData[1].DelayedOffTime));
        Assert.Equal((0, 0u), (target.ChannelsStaticData[2].DelayedOff, target.ChannelsStaticData[2].DelayedOffTime));
        // Only the APN changes; an MQTT password missing from the file does not clear the one
        // already held.
        Assert.Equal(("web", "kept"), (target.CellularParamsStaticData.APN, target.CellularParamsStaticData.MQTTPassword));
    }

    [Fact]
    public void ASnapshotThatDoesNotFitChangesNothing()
    {
        var target = new DataStructures();
        // The target now has 13 channels while the snapshot has a full set, so they do not fit.
        target.ChannelsStaticData.RemoveAt(13);
        Assert.True(ConfigFileSerializer.TryDeserialize(ConfigFileSerializer.SerializeSettings(new DataStructures()), out var snapshot, out _));
        // The change is made after parsing, so a partial write into channel 0 would show in the
        // final check.
        target.ChannelsStaticData[0].PWMMax = 77;

        // ArgumentException is thrown before any value is written, so channel 0 keeps 77.
        Assert.Throws<ArgumentException>(() => ConfigFileSerializer.ApplySnapshot(target, snapshot!));
        Assert.Equal(77, target.ChannelsStaticData[0].PWMMax);
    }

    [Fact]
    public void BitLayoutWalksIntelUpAndMotorolaDownThroughTheFrame()
    {
        // Intel (false) counts up from the start bit and stops at bit 63, so a length of 8 from
        // bit 60 yields only four bits.
        Assert.Equal([60, 61, 62, 63], CustomCanBitLayout.GetOccupiedBits(60, 8, false));
        // Motorola (true) counts down inside a byte and then jumps to the top bit of the next
        // byte: 7 to 0, then 15 down to 12.
        Assert.Equal([7, 6, 5, 4, 3, 2, 1, 0, 15, 14, 13, 12], CustomCanBitLayout.GetOccupiedBits(7, 12, true));
        Assert.Equal([0, 15, 14], CustomCanBitLayout.GetOccupiedBits(0, 3, true));
        // From bit 56 the next Motorola byte would start past bit 63, so only bit 56 is returned.
        Assert.Equal([56], CustomCanBitLayout.GetOccupiedBits(56, 3, true));
        // A length of zero occupies no bits.
        Assert.Empty(CustomCanBitLayout.GetOccupiedBits(0, 0, false));
    }

    /// <summary>
    /// A full bank: RX message 0 (DLC 8) with selector signal 0 (bits 0–3) and multiplexed
    /// signal 1 (bits 8–15), and the given ranges.
    /// </summary>
    private static DataStructures MultiplexBank(params CustomCanMuxRange[]? ranges)
    {
        var data = new DataStructures();
        (data.CustomCanMessagesStaticData[0].Flags, data.CustomCanMessagesStaticData[0].Dlc) = (0x01, 8);
        (data.CustomCanSignalsStaticData[0].Flags, data.CustomCanSignalsStaticData[0].BitLength) = (0x01, 4);
        var signal = data.CustomCanSignalsStaticData[1];
        (signal.Flags, signal.StartBit, signal.BitLength) = (0x09, 8, 8);
        // Passing a null array, as the last test does, leaves the ranges unread rather than empty.
        data.CustomCanMuxRangesStatic = ranges;
        return data;
    }

    [Fact]
    public void MultiplexRulesAreChecked()
    {
        // Returns null when the bank survives a full serialize and deserialize, otherwise the
        // validation error.
        string? Error(DataStructures data)
        {
            ConfigFileSerializer.TryDeserialize(ConfigFileSerializer.SerializeSettings(data), out _, out var error);
            return error;
        }

        // The selector signal is 4 bits wide, so an upper bound of 15 fits and 16 does not.
        Assert.Null(Error(MultiplexBank(new CustomCanMuxRange(1, 0, 2, 15))));
        Assert.EndsWith("Invalid unsigned Custom CAN multiplex range.", Error(MultiplexBank(new CustomCanMuxRange(1, 0, 2, 16))));
        // With no ranges the multiplexed signal has nothing selecting it.
        Assert.EndsWith("has no selector condition.", Error(MultiplexBank()));
        Assert.EndsWith("Invalid Custom CAN multiplex signal or selector.", Error(MultiplexBank(new CustomCanMuxRange(0, 1, 0, 1))));
        var signed = MultiplexBank(new CustomCanMuxRange(1, 0, unchecked((ulong)-8L), 7));
        // With these flags the range is checked as signed: -8 to 7 fits four bits in two's
        // complement, -9 does not.
        signed.CustomCanSignalsStaticData[0].Flags = 0x05;
        Assert.Null(Error(signed));
        signed.CustomCanMuxRangesStatic = [new CustomCanMuxRange(1, 0, unchecked((ulong)-9L), 7)];
        Assert.EndsWith("Invalid signed Custom CAN multiplex range.", Error(signed));

        // Each signal selects the other, which the check reports as a cycle.
        var cycle = MultiplexBank(new CustomCanMuxRange(1, 0, 0, 1), new CustomCanMuxRange(0, 1, 0, 1));
        cycle.CustomCanSignalsStaticData[0].Flags = 0x09;
        Assert.EndsWith("contain a cycle.", Error(cycle));

        // A null array passed to the params parameter gives null ranges; ValidateCustomCanBackup
        // refuses such a bank and asks for a controller refresh.
        var unread = MultiplexBank(null);
        Assert.Contains("refresh the controller", Assert.Throws<ArgumentException>(() => ConfigFileSerializer.ValidateCustomCanBackup(unread)).Message);
    }

    [Fact]
    public void TheBackupStoreKeepsTheNewestTen()
    {
        var folder = Directory.CreateTempSubdirectory("cortex-backups-").FullName;
        try
        {
            var store = new ConfigurationBackupStore(folder);
            // Twelve backups with distinct content let the order and the pruning be seen.
            for (int i = 0; i < 12; i++)
                Assert.True(store.TryCreateBackup($"{{\"n\":{i}}}", out _));

            var backups = store.GetBackups();
            Assert.Equal(10, backups.Count);
            // Backups are listed newest first: contents 11 down to 2, so the first two written are
            // gone.
            Assert.Equal(Enumerable.Range(2, 10).Reverse().Select(i => $"{{\"n\":{i}}}"), backups.Select(store.ReadBackup));
            // Pruned backups are deleted from disk, not only from the list.
            Assert.Equal(10, Directory.GetFiles(folder).Length);
            // Content of only whitespace is refused with a message and writes nothing.
            Assert.False(store.TryCreateBackup(" ", out var error));
            Assert.Equal("The configuration backup is empty.", error);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [AvaloniaFact]
    public void PinTextsFollowTheirSources()
    {
        var data = new DataStructures();
        var analogue = new ConnectorPinDisplayItem(ConnectorPinCatalog.Pins[24]);
        var output = new ConnectorPinDisplayItem(ConnectorPinCatalog.Pins[23]);
        var digital = new ConnectorPinDisplayItem(ConnectorPinCatalog.Pins[13]);
        // AttachSources takes output static and live data, digital static and live data, then
        // analogue static and live data; unused pairs are null.
        analogue.AttachSources(null, null, null, null, data.AnalogueInputsStaticData[0], data.AnalogueInputsLiveData[0]);
        output.AttachSources(data.ChannelsStaticData[0], data.ChannelsLiveData[0], null, null, null, null);
        digital.AttachSources(null, null, data.DigitalInputsStaticData[0], data.DigitalInputsLiveData[0], null, null);

        Assert.Equal(("Idle", "-", "0-5 V input"), (analogue.ActiveState, analogue.LiveValue, analogue.LimitsSummary));
        data.AnalogueInputsLiveData[0].InputVoltage = 1.26f;
        data.AnalogueInputsLiveData[0].InputValue = 21.5f;
        // The 1.26 V reading shows with one decimal as 1.3 V.
        Assert.Equal(("Active", "1.3 V"), (analogue.ActiveState, analogue.LiveValue));
        (data.AnalogueInputsStaticData[0].ChanType, data.AnalogueInputsStaticData[0].Units) =
            (AnalogueInput.AnalogueChannelType.NTC, AnalogueInput.AnalogueUnits.Celsius);
        // As an NTC input in Celsius the live value switches to the converted InputValue with its
        // unit.
        Assert.Equal(("21.5 °C", "Units: °C; Pull-up Off; Pull-down Off"), (analogue.LiveValue, analogue.SettingsSummary));

        Assert.Equal(("Disabled", "Name: Channel 1; Control input: None"), (output.ActiveState, output.SettingsSummary));
        data.ChannelsLiveData[0].Override = true;
        // A live override outranks the Disabled state.
        Assert.Equal("Override", output.ActiveState);
        data.ChannelsStaticData[0].ChanType = OutputChannel.ChannelType.Analogue;
        // As an analogue output the limits show the on and off thresholds in volts.
        Assert.Equal("On 0.00 V / Off 0.00 V", output.LimitsSummary);

        Assert.Equal(("Unavailable", "-", false), (digital.ActiveState, digital.LiveValue, digital.HasLiveValue));
        var changes = new List<string?>();
        digital.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
        // Assigning false still moves the item from Unavailable to Low and raises a change for
        // HasLiveValue.
        data.DigitalInputsLiveData[0].LiveElectricalState = false;
        Assert.Equal(("Low", "Electrical LOW"), (digital.ActiveState, digital.LiveValue));
        Assert.Contains(nameof(digital.HasLiveValue), changes);
        // After Dispose the item no longer follows its sources, so the later high level is not
        // seen.
        digital.Dispose();
        data.DigitalInputsLiveData[0].LiveElectricalState = true;
        Assert.Equal("Low", digital.ActiveState);
    }

    [Fact]
    public void ASignalsLabelFollowsItsName()
    {
        var signal = new CustomCanSignal { MessageIndex = 4 };
        var changes = new List<string?>();
        signal.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
        signal.Name = "Speed";
        // The label shows the message number one-based: index 4 is "Msg 5".
        Assert.Equal("Speed (Msg 5)", signal.DisplayLabel);
        // Changing Name also raises a change for DisplayLabel, so bound labels refresh.
        Assert.Contains(nameof(signal.DisplayLabel), changes);
    }

    [AvaloniaFact]
    public void TheHexIdBoxKeepsToElevenBits()
    {
        var box = new TextBox();
        Interaction.GetBehaviors(box).Add(new Hex11BitInputBehavior());
        // Input is upper-cased and cut back to a value that fits 11 bits: 0x8A0 is above 0x7FF, so
        // the last digit is dropped.
        box.Text = "8a0";
        Assert.Equal("8A", box.Text);
        box.Text = "7fF";
        // 0x7FF is the largest 11-bit value and is kept whole.
        Assert.Equal("7FF", box.Text);
    }
}
