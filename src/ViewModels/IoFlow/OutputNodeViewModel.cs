/*
 * Presents one output channel as a node in the IO flow editor, wrapping an OutputChannel model
 * with bounded editable values and live controller status. Edits go through property setters that
 * clamp or round before writing to the model, and the model's PropertyChanged events come back
 * through Channel_PropertyChanged, which raises the matching view-model notifications. The
 * connected input pin and the analogue input list decide which channel types are offered;
 * RefreshInputContext recomputes this whenever the type, the pin or an analogue input changes.
 * Live status arrives through UpdateLiveState and UpdateLiveCurrent, and AssignChannel swaps the
 * wrapped model, moving the event subscription and re-raising every bound property.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Cortex.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class OutputNodeViewModel : IoFlowNodeViewModel
{
    /// <summary>
    /// Indexed by position to match InputPinCatalog.ANAChannelInputPins: the analogue pin at index
    /// i is configured by entry i, and pins past the end of this list count as unknown.
    /// </summary>
    private readonly IReadOnlyList<AnalogueInput> _analogueInputs;
    /// <summary>
    /// Source of the selectable output numbers; only ChannelNumber is read from each entry.
    /// </summary>
    private readonly IReadOnlyList<OutputChannel> _availableChannels;
    /// <summary>
    /// Called with the requested number when the user picks another output; a true result means the
    /// switch was accepted, while false or a missing handler makes the picker revert.
    /// </summary>
    private readonly Func<OutputNodeViewModel, int, bool>? _channelSelectionHandler;
    /// <summary>
    /// Shared by every node; OutputLedBrush picks one of these four per state, and the disabled
    /// state reuses the inactive brush.
    /// </summary>
    private static readonly IBrush ActiveOutputLedBrush = new SolidColorBrush(Color.Parse("#FF52E08A"));
    private static readonly IBrush InactiveOutputLedBrush = new SolidColorBrush(Color.Parse("#FF68717D"));
    private static readonly IBrush UnknownOutputLedBrush = new SolidColorBrush(Color.Parse("#FFB78A4A"));
    private static readonly IBrush FaultOutputLedBrush = new SolidColorBrush(Color.Parse("#FFFF5B5B"));
    /// <summary>
    /// The type lists offered for each kind of input; ResolveInputCompatibleChannelTypes returns
    /// these arrays themselves, so callers must treat them as read-only.
    /// </summary>
    private static readonly OutputChannelTypeOption[] DigitalTypeOptions =
    [
        new(OutputChannel.ChannelType.Digital, "Digital"),
        new(OutputChannel.ChannelType.PWM, "Digital PWM"),
        new(OutputChannel.ChannelType.Intermittent, "Intermittent")
    ];
    private static readonly OutputChannelTypeOption[] AnalogueTypeOptions =
    [
        new(OutputChannel.ChannelType.Analogue, "Analogue threshold"),
        new(OutputChannel.ChannelType.AnalogueScaled, "Analogue scaled PWM")
    ];
    private static readonly OutputChannelTypeOption[] CanTypeOptions =
    [
        new(OutputChannel.ChannelType.CAN, "CAN digital"),
        new(OutputChannel.ChannelType.CAN_PWM, "CAN PWM")
    ];
    /// <summary>
    /// Replaced only through AssignChannel, which also moves the PropertyChanged subscription to
    /// the new model.
    /// </summary>
    private OutputChannel _channel;
    /// <summary>
    /// Null until the first RefreshOutputChannelNumbers has run; until then OutputChannelNumbers
    /// lists every available number.
    /// </summary>
    private IReadOnlyList<int> _outputChannelNumbers;
    /// <summary>
    /// True only while the selection handler runs, so RefreshOutputChannelNumbers calls made from
    /// inside it are deferred.
    /// </summary>
    private bool _selectingChannel;
    /// <summary>
    /// Increments on each refresh request so that a deferred refresh can tell whether a newer
    /// request has replaced it.
    /// </summary>
    private int _channelNumbersRefreshVersion;
    /// <summary>
    /// Source-generated observable property; its change hook applies the chosen type to the
    /// channel.
    /// </summary>
    [ObservableProperty]
    private OutputChannelTypeOption? _selectedInputChannelTypeOption;
    [ObservableProperty]
    private bool _hasConnectedInput;
    [ObservableProperty]
    private bool _isInputChannelTypeSelectionRequired;
    [ObservableProperty]
    private string _inputChannelTypeSelectionHint = string.Empty;
    private string _liveCurrentText = "0.0 A";
    /// <summary>
    /// Null until the first status pulse and again after AssignChannel, which shows as "Unknown".
    /// </summary>
    private bool? _isOutputActive;
    /// <summary>
    /// Bit set reported by the controller; any non-zero value makes the fault text and fault LED
    /// take precedence over the on/off state.
    /// </summary>
    private byte _liveErrorFlags;
    // null when the controller's active config could not be read; the channel's own config is used instead.
    private bool? _controllerHasInputSource;

    /// <summary>
    /// Subscribes to every analogue input, not just the connected one, because a change to any of
    /// them can alter which pins are analogue or digital. The collection must be created before
    /// RefreshInputContext, which fills it.
    /// </summary>
    public OutputNodeViewModel(
        OutputChannel channel,
        Point location,
        IReadOnlyList<AnalogueInput> analogueInputs,
        IReadOnlyList<OutputChannel> availableChannels,
        Func<OutputNodeViewModel, int, bool>? channelSelectionHandler = null)
        : base(BuildNodeTitle(channel), location, ConnectorPinDisplayItem.GetOutputColorHex(channel.ChanType))
    {
        _channel = channel;
        _analogueInputs = analogueInputs;
        _availableChannels = availableChannels;
        _channelSelectionHandler = channelSelectionHandler;

        foreach (var analogueInput in _analogueInputs)
        {
            analogueInput.PropertyChanged += AnalogueInput_PropertyChanged;
        }

        Channel.PropertyChanged += Channel_PropertyChanged;
        AvailableInputChannelTypes = new ObservableCollection<OutputChannelTypeOption>();
        RefreshInputContext();
    }

    public OutputChannel Channel => _channel;
    public int ChannelNumber => Channel.ChannelNumber;
    public bool IsMathChannel => Channel.ChanType == OutputChannel.ChannelType.MATH;
    /// <summary>
    /// Casts the stored number to the enum and prints its name; a value with no enum member prints
    /// as its number.
    /// </summary>
    public string MathOutputModeSummary => ((OutputChannel.MathOutputModeType)Channel.MathOutputMode).ToString();
    /// <summary>
    /// Before the first refresh this fallback builds a new sorted list on every read and applies no
    /// filtering for channels used elsewhere.
    /// </summary>
    public IReadOnlyList<int> OutputChannelNumbers => _outputChannelNumbers ?? _availableChannels
        .Select(channel => channel.ChannelNumber)
        .OrderBy(channelNumber => channelNumber)
        .ToList();

    public int SelectedOutputChannelNumber
    {
        get => Channel.ChannelNumber;
        set
        {
            // Picking the current number again does nothing, so no handler call and no revert
            // notification.
            if (value == Channel.ChannelNumber)
            {
                return;
            }

            _selectingChannel = true;
            try
            {
                // When the handler rejects the switch or is missing, the channel keeps its number,
                // and raising the notification makes the bound picker read the old number back and
                // undo the user's choice.
                if (_channelSelectionHandler?.Invoke(this, value) != true)
                {
                    OnPropertyChanged(nameof(SelectedOutputChannelNumber));
                }
            }
            finally
            {
                // Reset in finally so that an exception from the handler cannot leave later
                // refreshes deferred forever.
                _selectingChannel = false;
            }
        }
    }

    public void RefreshOutputChannelNumbers(IReadOnlySet<int> channelsUsedElsewhere)
    {
        // Captured before any deferral: if the handler triggers two refreshes, only the one
        // holding the latest version applies, and the older posted one returns without effect.
        int version = ++_channelNumbersRefreshVersion;
        if (_selectingChannel)
        {
            // Posting to the UI thread delays the list change until the selection setter and
            // handler have returned, so the item source is not swapped under a selection that is
            // still being applied.
            Dispatcher.UIThread.Post(RefreshNow);
            return;
        }

        RefreshNow();
        return;

        bool IsSelectableNumber(int number)
        {
            // The node's own number always stays selectable even when it appears in the used set.
            // For example, with channels 1 to 4, this node on 2 and {2, 3} used elsewhere, the
            // list becomes 1, 2, 4.
            return number == Channel.ChannelNumber || !channelsUsedElsewhere.Contains(number);
        }

        void RefreshNow()
        {
            if (version != _channelNumbersRefreshVersion)
            {
                return;
            }

            var numbers = _availableChannels
                .Select(channel => channel.ChannelNumber)
                .Where(IsSelectableNumber)
                .OrderBy(number => number)
                .ToList();

            // An unchanged list is not republished, which keeps the bound picker from resetting
            // its items needlessly.
            if (_outputChannelNumbers is not null && _outputChannelNumbers.SequenceEqual(numbers))
            {
                return;
            }

            _outputChannelNumbers = numbers;
            OnPropertyChanged(nameof(OutputChannelNumbers));
            // Raised after the list so the picker re-selects the current number within the new
            // items.
            OnPropertyChanged(nameof(SelectedOutputChannelNumber));
        }
    }

    public string ChannelName
    {
        get
        {
            return GetChannelName(Channel);
        }
        set
        {
            // Names are fixed at three characters: input is cut to three and the rest zero-filled,
            // so "AB" is stored as 'A', 'B', '\0' and reads back as "AB" because the getter trims
            // trailing zeros and spaces; "ABCD" becomes "ABC".
            var normalized = value ?? string.Empty;
            if (normalized.Length > 3)
            {
                normalized = normalized[..3];
            }

            var chars = new char[3];
            normalized.CopyTo(0, chars, 0, Math.Min(normalized.Length, chars.Length));
            // Assigning an equal array would still be a new reference, so the comparison skips a
            // write that would only raise a change event.
            if (Channel.Name is not null && Channel.Name.AsSpan().SequenceEqual(chars))
            {
                return;
            }

            Channel.Name = chars;
        }
    }

    public ObservableCollection<OutputChannelTypeOption> AvailableInputChannelTypes { get; }

    public string LiveCurrentText
    {
        get => _liveCurrentText;
        private set => SetProperty(ref _liveCurrentText, value);
    }

    /// Last controller-reported output-enabled state; null until the controller sends a status pulse.
    public bool? IsOutputActive => _isOutputActive;

    /// True when the channel has no input source, as reported by the controller's active config or,
    /// when that is unknown, by the channel's own config. This tells a deliberately-disabled channel
    /// ("Disabled") apart from one that is simply off right now ("Inactive").
    private bool IsUnconfigured => !(_controllerHasInputSource ?? Channel.HasConfiguredInputSource);

    public string OutputStatusText
    {
        get
        {
            // Faults override the on/off state. Each bit adds its own label in a fixed order, so
            // flags 0x05 give "Over current, Driver fault".
            if (_liveErrorFlags != 0)
            {
                var faults = new List<string>();
                if ((_liveErrorFlags & 0x01) != 0)
                {
                    faults.Add("Over current");
                }
                if ((_liveErrorFlags & 0x02) != 0)
                {
                    faults.Add("Under current");
                }
                if ((_liveErrorFlags & 0x04) != 0)
                {
                    faults.Add("Driver fault");
                }
                if ((_liveErrorFlags & 0x08) != 0)
                {
                    faults.Add("Retry lockout");
                }
                if ((_liveErrorFlags & 0x10) != 0)
                {
                    faults.Add("Over temperature");
                }
                if ((_liveErrorFlags & 0x20) != 0)
                {
                    faults.Add("Math error");
                }
                // The two highest bits share one generic label, so 0x40, 0x80 or both add "Fault"
                // only once.
                if ((_liveErrorFlags & 0xC0) != 0)
                {
                    faults.Add("Fault");
                }

                return string.Join(", ", faults);
            }

            // "Disabled" needs both a reported off state and no input source; if either the status
            // or the controller's config is unknown the result differs, since null status gives
            // "Unknown" whatever the config.
            return _isOutputActive switch
            {
                true => "Active",
                false when IsUnconfigured => "Disabled",
                false => "Inactive",
                null => "Unknown"
            };
        }
    }

    /// <summary>
    /// Follows the same precedence as OutputStatusText: with faults present it shows the same
    /// comma-joined fault list.
    /// </summary>
    public string OutputActiveToolTip => _liveErrorFlags != 0
        ? OutputStatusText
        : _isOutputActive switch
        {
            true => "Output is on",
            false when IsUnconfigured => "Channel is disabled: no input configured",
            false => "Output is off",
            null => "Waiting for controller status"
        };

    /// <summary>
    /// No separate brush for a disabled channel; any reported off state uses the inactive brush.
    /// </summary>
    public IBrush OutputLedBrush => _liveErrorFlags != 0
        ? FaultOutputLedBrush
        : _isOutputActive switch
        {
            true => ActiveOutputLedBrush,
            false => InactiveOutputLedBrush,
            null => UnknownOutputLedBrush
        };

    /// <summary>
    /// Updates from a controller status packet. <paramref name="liveChannel"/> carries the reported
    /// output state and error flags; <paramref name="controllerChannel"/> is the channel as the
    /// connected controller has it configured and tells whether it has an input source.
    /// </summary>
    public void UpdateLiveState(OutputChannel? liveChannel, OutputChannel? controllerChannel = null)
    {
        // No live data means unknown state with no faults, not an inactive output.
        var newIsOutputActive = liveChannel is null ? (bool?)null : liveChannel.Enabled != 0;
        var newErrorFlags = liveChannel?.ErrorFlags ?? 0;
        // Stays null when no controller channel is given, so IsUnconfigured falls back to the
        // channel's own config.
        var newControllerHasInputSource = controllerChannel?.HasConfiguredInputSource;
        // Skips notifications only when nothing changed and the controller config was known; a
        // call without a controller channel always re-raises the four status properties.
        if (_isOutputActive == newIsOutputActive &&
            _liveErrorFlags == newErrorFlags &&
            _controllerHasInputSource == newControllerHasInputSource &&
            newControllerHasInputSource.HasValue)
        {
            return;
        }

        _isOutputActive = newIsOutputActive;
        _liveErrorFlags = newErrorFlags;
        _controllerHasInputSource = newControllerHasInputSource;
        OnPropertyChanged(nameof(IsOutputActive));
        OnPropertyChanged(nameof(OutputStatusText));
        OnPropertyChanged(nameof(OutputActiveToolTip));
        OnPropertyChanged(nameof(OutputLedBrush));
    }

    public bool ShowInputChannelTypeOptions => HasConnectedInput && AvailableInputChannelTypes.Count > 0;
    /// <summary>
    /// Always true, so every visibility flag built on it depends only on its other terms.
    /// </summary>
    public bool ShowInputDependentConfiguration => true;
    public bool ShowDigitalConfiguration => ShowInputDependentConfiguration && IsDigitalType(Channel.ChanType);
    public bool SupportsAnalogueChannelTypes =>
        AvailableInputChannelTypes.Any(option =>
            option.ChannelType is OutputChannel.ChannelType.Analogue or OutputChannel.ChannelType.AnalogueScaled);
    public bool ShowAnalogueThresholdConfiguration => Channel.ChanType == OutputChannel.ChannelType.Analogue;
    public bool ShowAnalogueScaledConfiguration => Channel.ChanType == OutputChannel.ChannelType.AnalogueScaled;
    public bool SupportsIntermittentChannelType =>
        AvailableInputChannelTypes.Any(option => option.ChannelType == OutputChannel.ChannelType.Intermittent);
    public bool IsIntermittentChannelSelected => Channel.ChanType == OutputChannel.ChannelType.Intermittent;
    public bool ShowIntermittentSelectionHint => ShowIntermittentConfiguration && !IsIntermittentChannelSelected;
    public bool ShowIntermittentConfiguration => ShowInputDependentConfiguration && SupportsIntermittentChannelType;
    public bool ShowDutyConfiguration =>
        Channel.ChanType == OutputChannel.ChannelType.PWM ||
        Channel.ChanType == OutputChannel.ChannelType.CAN_PWM;
    public bool ShowCurrentInrushConfiguration => ShowInputDependentConfiguration;
    public bool ShowAnalogueConfiguration => ShowAnalogueThresholdConfiguration || ShowAnalogueScaledConfiguration;
    public bool ShowTimingConfiguration => ShowInputDependentConfiguration;
    public bool IsDelayedOnTimingEnabled => Channel.IsDelayedOnEnabled;
    public bool IsDelayedOffTimingEnabled => Channel.IsDelayedOffEnabled;
    public bool IsSoftStartTimingEnabled => Channel.SoftStartEnabled != 0;
    public bool IsSoftStopTimingEnabled => Channel.SoftStopEnabled != 0;

    public bool UsesNegativeGoingThresholds
    {
        // Equal thresholds count as positive-going, since only On strictly below Off is
        // negative-going.
        get => Channel.OnThreshold < Channel.OffThreshold;
        set
        {
            // Only a change of direction swaps; setting the current direction leaves both values
            // untouched.
            if (value == UsesNegativeGoingThresholds)
            {
                return;
            }

            // Swapping the two values reverses the direction without moving either bound: On 3.0
            // and Off 2.0 (positive-going) become On 2.0 and Off 3.0 (negative-going). The model
            // raises a change for each threshold, and each one re-raises the range properties.
            var oldOnThreshold = Channel.OnThreshold;
            Channel.OnThreshold = Channel.OffThreshold;
            Channel.OffThreshold = oldOnThreshold;
        }
    }

    public string OnThresholdTooltip => UsesNegativeGoingThresholds
        ? "Channel turns ON below this value"
        : "Channel turns ON above this value";

    public string OffThresholdTooltip => UsesNegativeGoingThresholds
        ? "Channel turns OFF above this value"
        : "Channel turns OFF below this value";

    public double InputMinimum => GetInputRangeForChannel().Minimum;
    public double InputMaximum => GetInputRangeForChannel().Maximum;
    /// <summary>
    /// Each threshold is bounded by the other, so edits cannot cross them and flip the direction.
    /// When positive-going on a 0 to 5 input with On 3.0 and Off 2.0, On may range over 2.0 to 5.0
    /// and Off over 0 to 3.0. An input bound that the other threshold lies beyond gives way to it,
    /// so the minimum never exceeds the maximum.
    /// </summary>
    public double OnThresholdMinimum => UsesNegativeGoingThresholds ? Math.Min(InputMinimum, Channel.OffThreshold) : Channel.OffThreshold;
    /// <summary>
    /// In the negative-going case on a 0 to 5 input with On 2.0 and Off 3.0, On may range over 0 to
    /// 3.0 and Off over 2.0 to 5.0.
    /// </summary>
    public double OnThresholdMaximum => UsesNegativeGoingThresholds ? Channel.OffThreshold : Math.Max(InputMaximum, Channel.OffThreshold);
    public double OffThresholdMinimum => UsesNegativeGoingThresholds ? Channel.OnThreshold : Math.Min(InputMinimum, Channel.OnThreshold);
    public double OffThresholdMaximum => UsesNegativeGoingThresholds ? Math.Max(InputMaximum, Channel.OnThreshold) : Channel.OnThreshold;

    public double DutyValue
    {
        get => Channel.PWMSetDuty;
        // Math.Round uses round-half-to-even here, so 50.5 becomes 50 and 51.5 becomes 52;
        // clamping to 0 to 100 before the cast keeps the byte conversion in range.
        set => Channel.PWMSetDuty = (byte)Math.Clamp(Math.Round(value), 0, 100);
    }

    public double RetryCountValue
    {
        get => Channel.RetryCount;
        // Same rounding as DutyValue, limited to 0 to 10 retries.
        set => Channel.RetryCount = (byte)Math.Clamp(Math.Round(value), 0, 10);
    }

    public double CurrentThresholdLowValue
    {
        get => Channel.CurrentThresholdLow;
        // Clamped to 0 to 17 A first and then snapped to 0.1 A, so 17.04 becomes 17.0 and -1
        // becomes 0.
        set => Channel.CurrentThresholdLow = RoundToCurrentStep(Math.Clamp(value, 0, 17));
    }

    public double CurrentThresholdHighValue
    {
        get => Channel.CurrentThresholdHigh;
        set => Channel.CurrentThresholdHigh = RoundToCurrentStep(Math.Clamp(value, 0, 17));
    }

    public double InrushDelayValue
    {
        get => Channel.InrushDelay;
        // Seconds, limited to 0 to 2 and not snapped to any step.
        set => Channel.InrushDelay = (float)Math.Clamp(value, 0, 2);
    }

    public double InrushCurrentLimitValue
    {
        get => Channel.InrushCurrentLimit;
        // Allows up to 50 A, wider than the 17 A range of the current thresholds.
        set => Channel.InrushCurrentLimit = RoundToCurrentStep(Math.Clamp(value, 0, 50));
    }

    // Snaps current edits onto a 0.1 A grid.
    private static float RoundToCurrentStep(double amps) =>
        (float)(Math.Round(amps * 10, MidpointRounding.AwayFromZero) / 10);

    public double OnThresholdValue
    {
        get => Channel.OnThreshold;
        // Bounded by the other threshold through the computed limits, so an edit cannot cross Off
        // and reverse the direction.
        set => Channel.OnThreshold = (float)Math.Clamp(value, OnThresholdMinimum, OnThresholdMaximum);
    }

    public double OffThresholdValue
    {
        get => Channel.OffThreshold;
        set => Channel.OffThreshold = (float)Math.Clamp(value, OffThresholdMinimum, OffThresholdMaximum);
    }

    public double ScaleMinValue
    {
        get => Channel.ScaleMin;
        // Each scale end is clamped only to the input range, so ScaleMin and ScaleMax are bounded
        // independently of each other.
        set => Channel.ScaleMin = (float)Math.Clamp(value, InputMinimum, InputMaximum);
    }

    public double ScaleMaxValue
    {
        get => Channel.ScaleMax;
        set => Channel.ScaleMax = (float)Math.Clamp(value, InputMinimum, InputMaximum);
    }

    public double PwmMinValue
    {
        get => Channel.PWMMin;
        // Same rounding and 0 to 100 range as DutyValue.
        set => Channel.PWMMin = (byte)Math.Clamp(Math.Round(value), 0, 100);
    }

    public double PwmMaxValue
    {
        get => Channel.PWMMax;
        set => Channel.PWMMax = (byte)Math.Clamp(Math.Round(value), 0, 100);
    }

    public double IntermittentOnTimeValue
    {
        get => Channel.IntermittentOnTime;
        // Seconds, limited to 0 to 10 for both the on and the off phase.
        set => Channel.IntermittentOnTime = (float)Math.Clamp(value, 0, 10);
    }

    public double IntermittentOffTimeValue
    {
        get => Channel.IntermittentOffTime;
        set => Channel.IntermittentOffTime = (float)Math.Clamp(value, 0, 10);
    }

    public double SoftStartTimeValue
    {
        get => Channel.SoftStartTime;
        // Seconds, limited to 0 to 5 for both soft start and soft stop.
        set => Channel.SoftStartTime = (float)Math.Clamp(value, 0, 5);
    }

    public double SoftStopTimeValue
    {
        get => Channel.SoftStopTime;
        set => Channel.SoftStopTime = (float)Math.Clamp(value, 0, 5);
    }

    public void UpdateLiveCurrent(double value)
    {
        // Invariant culture with one decimal, so 12.06 shows as "12.1 A" on every locale.
        LiveCurrentText = value.ToString("F1", CultureInfo.InvariantCulture) + " A";
    }

    public void AssignChannel(OutputChannel channel)
    {
        // Reassigning the same instance would only clear the history and reset status, so it is
        // skipped.
        if (ReferenceEquals(Channel, channel))
        {
            return;
        }

        // History belongs to the previous channel and would otherwise be drawn against the new
        // one.
        LiveHistory.Clear();

        // Unsubscribing before the swap stops the old model from raising notifications on this
        // node afterwards.
        Channel.PropertyChanged -= Channel_PropertyChanged;
        _channel = channel;
        Channel.PropertyChanged += Channel_PropertyChanged;
        // The last status described the previous channel, so live state returns to unknown until
        // the next pulse.
        UpdateLiveState(null);

        Title = BuildNodeTitle(channel);
        SetDefaultBorderHex(ConnectorPinDisplayItem.GetOutputColorHex(Channel.ChanType));

        OnPropertyChanged(nameof(Channel));
        OnPropertyChanged(nameof(ChannelNumber));
        OnPropertyChanged(nameof(IsMathChannel));
        OnPropertyChanged(nameof(MathOutputModeSummary));
        OnPropertyChanged(nameof(SelectedOutputChannelNumber));
        OnPropertyChanged(nameof(ChannelName));
        // Must run before the property notifications below, since they read the available types
        // and the selection that it recomputes.
        RefreshInputContext();
        RaiseInputUiStateChanged();
        RaiseAnalogueRangeUiStateChanged();
        OnPropertyChanged(nameof(DutyValue));
        OnPropertyChanged(nameof(RetryCountValue));
        OnPropertyChanged(nameof(CurrentThresholdLowValue));
        OnPropertyChanged(nameof(CurrentThresholdHighValue));
        OnPropertyChanged(nameof(InrushDelayValue));
        OnPropertyChanged(nameof(InrushCurrentLimitValue));
        OnPropertyChanged(nameof(OnThresholdValue));
        OnPropertyChanged(nameof(OffThresholdValue));
        OnPropertyChanged(nameof(ScaleMinValue));
        OnPropertyChanged(nameof(ScaleMaxValue));
        OnPropertyChanged(nameof(PwmMinValue));
        OnPropertyChanged(nameof(PwmMaxValue));
        OnPropertyChanged(nameof(IntermittentOnTimeValue));
        OnPropertyChanged(nameof(IntermittentOffTimeValue));
        OnPropertyChanged(nameof(SoftStartTimeValue));
        OnPropertyChanged(nameof(SoftStopTimeValue));
        RaiseTimingEnableStateChanged();
    }

    private void RefreshInputContext()
    {
        var compatibleTypes = ResolveInputCompatibleChannelTypes();
        // CAN types count as connected even with pin 0, because pin 0 resolves to the CAN type
        // options.
        HasConnectedInput = Channel.InputControlPin != 0 ||
                            Channel.ChanType is OutputChannel.ChannelType.CAN or OutputChannel.ChannelType.CAN_PWM;
        AvailableInputChannelTypes.Clear();
        foreach (var option in compatibleTypes)
        {
            AvailableInputChannelTypes.Add(option);
        }

        var hasCompatibleCurrentType = compatibleTypes.Any(option => option.ChannelType == Channel.ChanType);
        // Set when an input is connected but the current type is not among its options, for
        // example an Analogue channel on a digital pin.
        IsInputChannelTypeSelectionRequired = HasConnectedInput && !hasCompatibleCurrentType;
        // Assigning the option that matches the current type triggers the change hook, which then
        // sees no difference and leaves the channel alone; null is ignored by the hook.
        SelectedInputChannelTypeOption = hasCompatibleCurrentType
            ? AvailableInputChannelTypes.FirstOrDefault(option => option.ChannelType == Channel.ChanType)
            : null;
        InputChannelTypeSelectionHint = IsInputChannelTypeSelectionRequired
            ? "Select a channel type compatible with the connected input."
            : string.Empty;
        RaiseInputUiStateChanged();
    }

    public void RefreshCanContext()
    {
        // Re-runs the full input refresh; it exists as a public entry point for callers outside
        // the node.
        RefreshInputContext();
    }

    public bool IsInputTypeCompatible(byte inputPin, OutputChannel.ChannelType channelType)
    {
        return IsInputTypeCompatible(inputPin, channelType, _analogueInputs);
    }

    public static bool IsInputTypeCompatible(
        byte inputPin,
        OutputChannel.ChannelType channelType,
        IReadOnlyList<AnalogueInput> analogueInputs)
    {
        return ResolveInputCompatibleChannelTypes(inputPin, analogueInputs).Any(option =>
            option.ChannelType == channelType);
    }

    public bool ConfigureInputPin(byte inputPin)
    {
        // Resolves against the new pin rather than the channel's current one, since the pin has
        // not been written yet.
        var compatibleTypes = ResolveInputCompatibleChannelTypes(inputPin);

        if (compatibleTypes.Length == 0)
        {
            // A pin with no compatible types is refused and the channel is left unchanged.
            return false;
        }

        if (compatibleTypes.All(option => option.ChannelType != Channel.ChanType))
        {
            // The type changes first, to the first option, when the current type does not fit;
            // putting a digital pin on an Analogue channel switches it to Digital. Each model
            // write fires Channel_PropertyChanged, so the input context refreshes twice.
            Channel.ChanType = compatibleTypes[0].ChannelType;
        }

        Channel.InputControlPin = inputPin;
        return true;
    }

    private OutputChannelTypeOption[] ResolveInputCompatibleChannelTypes()
    {
        // Pin 0 means no input unless the channel is a CAN type, which uses pin 0 to reach the CAN
        // options.
        if (Channel.InputControlPin == 0 && Channel.ChanType is not (OutputChannel.ChannelType.CAN or OutputChannel.ChannelType.CAN_PWM))
        {
            return [];
        }

        return ResolveInputCompatibleChannelTypes(Channel.InputControlPin);
    }

    private OutputChannelTypeOption[] ResolveInputCompatibleChannelTypes(byte inputPin)
    {
        return ResolveInputCompatibleChannelTypes(inputPin, _analogueInputs);
    }

    private static OutputChannelTypeOption[] ResolveInputCompatibleChannelTypes(
        byte inputPin,
        IReadOnlyList<AnalogueInput> analogueInputs)
    {
        // Pin 0 always gives the CAN options here; the instance overload above decides whether pin
        // 0 counts at all.
        if (inputPin == 0)
        {
            return CanTypeOptions;
        }

        // Digital input pins and the ignition pin are checked before the analogue list, so a pin
        // in both lists gets the digital options.
        if (InputPinCatalog.DIChannelInputPins.Contains(inputPin) || inputPin == InputPinCatalog.IgnitionPin)
        {
            return DigitalTypeOptions;
        }

        var analogueIndex = Array.IndexOf(InputPinCatalog.ANAChannelInputPins, inputPin);
        // An analogue pin whose index falls outside the supplied inputs yields no options; an
        // analogue input configured as Digital offers the digital types instead of the analogue
        // ones.
        if (analogueIndex >= 0 && analogueIndex < analogueInputs.Count)
        {
            return analogueInputs[analogueIndex].ChanType == AnalogueInput.AnalogueChannelType.Digital
                ? DigitalTypeOptions
                : AnalogueTypeOptions;
        }

        return [];
    }

    private static bool IsDigitalType(OutputChannel.ChannelType channelType)
    {
        return channelType is OutputChannel.ChannelType.Digital or OutputChannel.ChannelType.PWM or OutputChannel.ChannelType.Intermittent;
    }

    private static string BuildNodeTitle(OutputChannel channel)
    {
        var channelName = GetChannelName(channel);
        return string.IsNullOrWhiteSpace(channelName)
            ? $"Output {channel.ChannelNumber}"
            : $"Output {channel.ChannelNumber} - {channelName}";
    }

    private static string GetChannelName(OutputChannel channel)
    {
        // Trims trailing zeros and spaces so a zero-padded three-character name reads as the short
        // text; an all-zero name becomes empty and BuildNodeTitle then drops the name part.
        return channel.Name is null ? string.Empty : new string(channel.Name).TrimEnd('\0', ' ');
    }

    private (double Minimum, double Maximum) GetInputRangeForChannel()
    {
        var analogueIndex = Array.IndexOf(InputPinCatalog.ANAChannelInputPins, Channel.InputControlPin);
        // Any pin that is not a configured analogue input falls back to a 0 to 5 range.
        if (analogueIndex < 0 || analogueIndex >= _analogueInputs.Count)
        {
            return (0, 5);
        }

        var analogueInput = _analogueInputs[analogueIndex];
        if (analogueInput.ChanType == AnalogueInput.AnalogueChannelType.NTC)
        {
            // Temperature inputs use fixed ranges that depend only on the chosen units, whatever
            // range values are configured.
            return analogueInput.Units == AnalogueInput.AnalogueUnits.Fahrenheit
                ? (-22, 302)
                : (-30, 150);
        }

        if (analogueInput.ReportsConnectorVoltage)
        {
            return (0, 5);
        }

        // Ordering the configured ends makes a reversed range usable: min 10 and max 2 gives 2 to
        // 10.
        var minimum = Math.Min(analogueInput.ConfigRangeMin, analogueInput.ConfigRangeMax);
        var maximum = Math.Max(analogueInput.ConfigRangeMin, analogueInput.ConfigRangeMax);

        // A range narrower than 0.001 is widened to one unit so the limits stay apart; both ends
        // at 4 give 4 to 5.
        if (Math.Abs(maximum - minimum) < 0.001)
        {
            maximum = minimum + 1;
        }

        return (minimum, maximum);
    }

    /// <summary>
    /// Every property here derives from the thresholds or the input range, so any change to either
    /// re-raises the whole group.
    /// </summary>
    private void RaiseAnalogueRangeUiStateChanged()
    {
        OnPropertyChanged(nameof(UsesNegativeGoingThresholds));
        OnPropertyChanged(nameof(InputMinimum));
        OnPropertyChanged(nameof(InputMaximum));
        OnPropertyChanged(nameof(OnThresholdMinimum));
        OnPropertyChanged(nameof(OnThresholdMaximum));
        OnPropertyChanged(nameof(OffThresholdMinimum));
        OnPropertyChanged(nameof(OffThresholdMaximum));
        OnPropertyChanged(nameof(OnThresholdTooltip));
        OnPropertyChanged(nameof(OffThresholdTooltip));
    }

    private void RaiseInputUiStateChanged()
    {
        OnPropertyChanged(nameof(ShowInputChannelTypeOptions));
        OnPropertyChanged(nameof(ShowInputDependentConfiguration));
        OnPropertyChanged(nameof(ShowDigitalConfiguration));
        OnPropertyChanged(nameof(SupportsAnalogueChannelTypes));
        OnPropertyChanged(nameof(ShowAnalogueThresholdConfiguration));
        OnPropertyChanged(nameof(ShowAnalogueScaledConfiguration));
        OnPropertyChanged(nameof(SupportsIntermittentChannelType));
        OnPropertyChanged(nameof(IsIntermittentChannelSelected));
        OnPropertyChanged(nameof(ShowIntermittentSelectionHint));
        OnPropertyChanged(nameof(ShowIntermittentConfiguration));
        OnPropertyChanged(nameof(ShowDutyConfiguration));
        OnPropertyChanged(nameof(ShowCurrentInrushConfiguration));
        OnPropertyChanged(nameof(ShowAnalogueConfiguration));
        OnPropertyChanged(nameof(ShowTimingConfiguration));
    }

    private void RaiseTimingEnableStateChanged()
    {
        OnPropertyChanged(nameof(IsDelayedOnTimingEnabled));
        OnPropertyChanged(nameof(IsDelayedOffTimingEnabled));
        OnPropertyChanged(nameof(IsSoftStartTimingEnabled));
        OnPropertyChanged(nameof(IsSoftStopTimingEnabled));
    }

    /// <summary>
    /// Translates each model property change into the view-model properties that read it; a single
    /// event can match several branches only through the combined checks.
    /// </summary>
    private void Channel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OutputChannel.Enabled))
        {
            OnPropertyChanged(nameof(OutputStatusText));
            OnPropertyChanged(nameof(OutputActiveToolTip));
        }

        if (e.PropertyName == nameof(OutputChannel.MathOutputMode))
        {
            OnPropertyChanged(nameof(MathOutputModeSummary));
        }

        // A type change can alter the border colour, the offered options, the visible sections and
        // the threshold tooltips, so all of them are refreshed.
        if (e.PropertyName == nameof(OutputChannel.ChanType))
        {
            SetDefaultBorderHex(ConnectorPinDisplayItem.GetOutputColorHex(Channel.ChanType));
            RefreshInputContext();
            RaiseInputUiStateChanged();
            RaiseAnalogueRangeUiStateChanged();
            OnPropertyChanged(nameof(IsMathChannel));
        }

        if (e.PropertyName == nameof(OutputChannel.InputControlPin))
        {
            // A new pin can change both the compatible types and the input range that bounds the
            // thresholds.
            RefreshInputContext();
            RaiseAnalogueRangeUiStateChanged();
        }

        if (e.PropertyName == nameof(OutputChannel.PWMSetDuty))
        {
            OnPropertyChanged(nameof(DutyValue));
        }

        if (e.PropertyName == nameof(OutputChannel.RetryCount))
        {
            OnPropertyChanged(nameof(RetryCountValue));
        }

        if (e.PropertyName == nameof(OutputChannel.CurrentThresholdLow))
        {
            OnPropertyChanged(nameof(CurrentThresholdLowValue));
        }

        if (e.PropertyName == nameof(OutputChannel.CurrentThresholdHigh))
        {
            OnPropertyChanged(nameof(CurrentThresholdHighValue));
        }

        if (e.PropertyName == nameof(OutputChannel.InrushDelay))
        {
            OnPropertyChanged(nameof(InrushDelayValue));
        }

        if (e.PropertyName == nameof(OutputChannel.InrushCurrentLimit))
        {
            OnPropertyChanged(nameof(InrushCurrentLimitValue));
        }

        if (e.PropertyName == nameof(OutputChannel.OnThreshold))
        {
            OnPropertyChanged(nameof(OnThresholdValue));
            // Each threshold bounds the other, so its limits and the direction flag must be
            // re-read as well.
            RaiseAnalogueRangeUiStateChanged();
        }

        if (e.PropertyName == nameof(OutputChannel.OffThreshold))
        {
            OnPropertyChanged(nameof(OffThresholdValue));
            RaiseAnalogueRangeUiStateChanged();
        }

        if (e.PropertyName == nameof(OutputChannel.ScaleMin))
        {
            OnPropertyChanged(nameof(ScaleMinValue));
        }

        if (e.PropertyName == nameof(OutputChannel.ScaleMax))
        {
            OnPropertyChanged(nameof(ScaleMaxValue));
        }

        if (e.PropertyName == nameof(OutputChannel.PWMMin))
        {
            OnPropertyChanged(nameof(PwmMinValue));
        }

        if (e.PropertyName == nameof(OutputChannel.PWMMax))
        {
            OnPropertyChanged(nameof(PwmMaxValue));
        }

        if (e.PropertyName == nameof(OutputChannel.IntermittentOnTime))
        {
            OnPropertyChanged(nameof(IntermittentOnTimeValue));
        }

        if (e.PropertyName == nameof(OutputChannel.IntermittentOffTime))
        {
            OnPropertyChanged(nameof(IntermittentOffTimeValue));
        }

        if (e.PropertyName == nameof(OutputChannel.DelayedOn) ||
            e.PropertyName == nameof(OutputChannel.DelayedOff) ||
            e.PropertyName == nameof(OutputChannel.SoftStartEnabled) ||
            e.PropertyName == nameof(OutputChannel.SoftStopEnabled))
        {
            RaiseTimingEnableStateChanged();
        }

        if (e.PropertyName == nameof(OutputChannel.ChannelNumber) ||
            e.PropertyName == nameof(OutputChannel.Name))
        {
            // The title embeds both the number and the name, so either change rebuilds it.
            Title = BuildNodeTitle(Channel);
            OnPropertyChanged(nameof(ChannelName));
        }

        if (e.PropertyName == nameof(OutputChannel.SoftStartTime))
        {
            OnPropertyChanged(nameof(SoftStartTimeValue));
        }

        if (e.PropertyName == nameof(OutputChannel.SoftStopTime))
        {
            OnPropertyChanged(nameof(SoftStopTimeValue));
        }
    }

    private void AnalogueInput_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Not filtered by the sender: a change to any analogue input refreshes this node, because
        // a type change can switch a pin between digital and analogue options.
        if (e.PropertyName == nameof(AnalogueInput.ChanType))
        {
            RefreshInputContext();
            RaiseAnalogueRangeUiStateChanged();
        }

        if (e.PropertyName == nameof(AnalogueInput.Units) ||
            e.PropertyName == nameof(AnalogueInput.ConfigRangeMin) ||
            e.PropertyName == nameof(AnalogueInput.ConfigRangeMax))
        {
            // Units and configured range only move the input bounds, not the offered types.
            RaiseAnalogueRangeUiStateChanged();
        }
    }

    partial void OnSelectedInputChannelTypeOptionChanged(OutputChannelTypeOption? value)
    {
        // Applies the user's pick only when it differs from the current type and is still offered.
        // The ChanType write re-enters through Channel_PropertyChanged and RefreshInputContext,
        // which selects the matching option again; that option now equals the type, so the loop
        // stops.
        if (value is not null && value.ChannelType != Channel.ChanType &&
            AvailableInputChannelTypes.Any(option => option.ChannelType == value.ChannelType))
        {
            Channel.ChanType = value.ChannelType;
        }
    }
}
