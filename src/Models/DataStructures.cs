using System.Collections.ObjectModel;
using System.Linq;

namespace Cortex.Models;

/// <summary>
/// The controller's data in one shape. A configuration uses the *StaticData members (settings
/// read from or written to the controller and to files); live data uses the *LiveData members
/// and SystemParams, which the controller link refreshes. Every list starts full, each item
/// numbered by its position.
/// </summary>
public sealed class DataStructures
{
    public const int OutputChannelCount = 14;
    public const int DigitalInputCount = 8;
    public const int AnalogueInputCount = 8;
    public const int CustomCanSlotCount = 100;

    public ObservableCollection<OutputChannel> ChannelsStaticData { get; } = CreateChannels();
    public ObservableCollection<DigitalInput> DigitalInputsStaticData { get; } = CreateDigitalInputs();
    public ObservableCollection<AnalogueInput> AnalogueInputsStaticData { get; } = CreateAnalogueInputs();
    public ObservableCollection<CustomCanMessage> CustomCanMessagesStaticData { get; } = CreateMessages();
    public ObservableCollection<CustomCanSignal> CustomCanSignalsStaticData { get; } = CreateSignals();
    /// <summary>
    /// Null until the ranges have been read from the controller (or a file).
    /// </summary>
    public CustomCanMuxRange[]? CustomCanMuxRangesStatic { get; set; }
    public ObservableCollection<CustomCanSignalMetadata> CustomCanSignalsMetadata { get; } = [];
    public SystemParameters SystemParamsStaticData { get; } = new();
    public CellularParameters CellularParamsStaticData { get; } = new();

    public ObservableCollection<OutputChannel> ChannelsLiveData { get; } = CreateChannels();
    public ObservableCollection<DigitalInput> DigitalInputsLiveData { get; } = CreateDigitalInputs();
    public ObservableCollection<AnalogueInput> AnalogueInputsLiveData { get; } = CreateAnalogueInputs();
    public ObservableCollection<CustomCanSignal> CustomCanSignalsLiveData { get; } = CreateSignals();
    public SystemParameters SystemParams { get; } = new();

    private static ObservableCollection<OutputChannel> CreateChannels() =>
        new(Enumerable.Range(1, OutputChannelCount).Select(number =>
        {
            var channel = new OutputChannel { ChannelNumber = number };
            channel.EnsureMathRuleSlots();
            return channel;
        }));

    // Active high, the polarity the I/O Flow editor shows as fixed; a loaded configuration may set
    // active low.
    private static ObservableCollection<DigitalInput> CreateDigitalInputs() =>
        new(Enumerable.Range(1, DigitalInputCount).Select(number => new DigitalInput { InputNumber = number, IsActiveHigh = true }));

    private static ObservableCollection<AnalogueInput> CreateAnalogueInputs() =>
        new(Enumerable.Range(1, AnalogueInputCount).Select(number => new AnalogueInput { InputNumber = number }));

    private static ObservableCollection<CustomCanMessage> CreateMessages() =>
        new(Enumerable.Range(0, CustomCanSlotCount).Select(index => new CustomCanMessage { Index = index }));

    private static ObservableCollection<CustomCanSignal> CreateSignals() =>
        new(Enumerable.Range(0, CustomCanSlotCount).Select(index => new CustomCanSignal { Index = index }));
}
