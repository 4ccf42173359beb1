/*
 * Builds the text and brushes for one connector pin so a view can bind to them. It combines a
 * fixed pin definition with optional settings and live objects for an output channel, a digital
 * input and an analogue input. The pin's Role decides which of those objects are read; the rest
 * are ignored. Each attached object's PropertyChanged event triggers Refresh, which recomputes
 * every text value and brush. AttachSources replaces the whole set of objects at once, and Dispose
 * removes the event subscriptions.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Cortex.Services;

namespace Cortex.Models;

public class ConnectorPinDisplayItem : ObservableObject, IDisposable
{
    /// <summary>
    /// Set once in the constructor. The pass-through properties that read it (PinNumber, X, Y and
    /// the channel numbers) never raise change notifications.
    /// </summary>
    private readonly ConnectorPinDefinition _definition;

    /// <summary>
    /// Each kind of channel has a settings copy and a live copy. Configuration text, limits and
    /// colour come from the settings copy; state, live value and status colour come from the live
    /// copy. A null field shows up as a placeholder such as "-", "No settings" or "No live data".
    /// </summary>
    private OutputChannel? _settingsChannel;
    private OutputChannel? _liveChannel;
    private DigitalInput? _settingsDigitalInput;
    private DigitalInput? _liveDigitalInput;
    private AnalogueInput? _settingsAnalogueInput;
    private AnalogueInput? _liveAnalogueInput;

    private string _configuredType = string.Empty;
    private string _settingsSummary = string.Empty;
    private string _activeState = string.Empty;
    private string _liveValue = string.Empty;
    private string _limitsSummary = string.Empty;
    private IBrush _pinBrush = Brushes.Transparent;
    private IBrush _pinOutlineBrush = Brushes.Transparent;
    private IBrush _pinTextBrush = Brushes.Transparent;
    private IBrush _badgeBrush = Brushes.Transparent;
    private IBrush _statusBrush = Brushes.Transparent;
    private bool _isHighlighted;

    /// <summary>
    /// Refresh runs here so every bound value is filled before any sources are attached. With all
    /// sources null, an output pin shows "Output", "No settings" and "No live data".
    /// </summary>
    public ConnectorPinDisplayItem(ConnectorPinDefinition definition)
    {
        _definition = definition;
        Refresh();
    }

    public int PinNumber => _definition.PinNumber;

    public string PhysicalFunction => _definition.PhysicalFunction;

    public ConnectorPinRole Role => _definition.Role;

    public double X => _definition.X;

    public double Y => _definition.Y;

    public int? OutputChannelNumber => _definition.OutputChannelNumber;

    public int? DigitalInputNumber => _definition.DigitalInputNumber;

    public int? AnalogueInputNumber => _definition.AnalogueInputNumber;

    public string ConfiguredType
    {
        get => _configuredType;
        private set => SetProperty(ref _configuredType, value);
    }

    public string SettingsSummary
    {
        get => _settingsSummary;
        // SetProperty returns true only when the value actually changed, so the dependent
        // HasSettingsSummary notification is raised just on real changes.
        private set
        {
            if (SetProperty(ref _settingsSummary, value))
                OnPropertyChanged(nameof(HasSettingsSummary));
        }
    }

    public string ActiveState
    {
        get => _activeState;
        private set => SetProperty(ref _activeState, value);
    }

    public string LiveValue
    {
        get => _liveValue;
        // HasLiveValue depends on this text, so it is re-announced whenever the text changes.
        private set
        {
            if (SetProperty(ref _liveValue, value))
                OnPropertyChanged(nameof(HasLiveValue));
        }
    }

    public string LimitsSummary
    {
        get => _limitsSummary;
        private set
        {
            if (SetProperty(ref _limitsSummary, value))
                OnPropertyChanged(nameof(HasLimitsSummary));
        }
    }

    public IBrush PinBrush
    {
        get => _pinBrush;
        private set => SetProperty(ref _pinBrush, value);
    }

    public IBrush PinOutlineBrush
    {
        get => _pinOutlineBrush;
        private set => SetProperty(ref _pinOutlineBrush, value);
    }

    public IBrush PinTextBrush
    {
        get => _pinTextBrush;
        private set => SetProperty(ref _pinTextBrush, value);
    }

    public IBrush BadgeBrush
    {
        get => _badgeBrush;
        private set => SetProperty(ref _badgeBrush, value);
    }

    public IBrush StatusBrush
    {
        get => _statusBrush;
        private set => SetProperty(ref _statusBrush, value);
    }

    public bool IsHighlighted
    {
        get => _isHighlighted;
        private set => SetProperty(ref _isHighlighted, value);
    }

    public string PinNumberText => PinNumber.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Any role not listed falls back to the enum member's name.
    /// </summary>
    public string RoleText => Role switch
    {
        ConnectorPinRole.Output => "Output",
        ConnectorPinRole.DigitalInput => "Digital input",
        ConnectorPinRole.AnalogueInput => "Analogue input",
        ConnectorPinRole.Ignition => "Ignition",
        ConnectorPinRole.CanLow => "CAN L",
        ConnectorPinRole.CanHigh => "CAN H",
        ConnectorPinRole.Reference5V => "5V ref",
        ConnectorPinRole.Ground => "Ground",
        _ => Role.ToString()
    };

    public string BadgeText
    {
        // Output number takes precedence over digital, then analogue. If none is set, the role
        // text is used; a ground pin, for example, shows "Ground".
        get
        {
            if (OutputChannelNumber.HasValue)
            {
                return $"OUT {OutputChannelNumber.Value}";
            }

            if (DigitalInputNumber.HasValue)
            {
                return $"DIN {DigitalInputNumber.Value}";
            }

            if (AnalogueInputNumber.HasValue)
            {
                return $"AIN {AnalogueInputNumber.Value}";
            }

            return RoleText;
        }
    }

    public string PinTooltip => $"Pin {PinNumber}: {PhysicalFunction}";

    /// <summary>
    /// Only the exact "-" placeholder counts as no value. GetLiveValue uses "-" for every missing
    /// case.
    /// </summary>
    public bool HasLiveValue => LiveValue != "-";

    public bool HasSettingsSummary => !string.IsNullOrWhiteSpace(SettingsSummary);

    /// <summary>
    /// Both blank text and the "-" placeholder hide the limits summary.
    /// </summary>
    public bool HasLimitsSummary => !string.IsNullOrWhiteSpace(LimitsSummary) && LimitsSummary != "-";

    /// <summary>
    /// X and Y are the pin centre, so the overlay circle is shifted by half its diameter. With X =
    /// 100 and a diameter of 30, OverlayLeft is 85.
    /// </summary>
    public double OverlayLeft => X - (OverlayDiameter / 2.0);

    public double OverlayTop => Y - (OverlayDiameter / 2.0);

    public double OverlayDiameter => 30.0;

    /// <summary>
    /// Any argument may be null, which leaves that slot empty. Refresh runs at the end so the new
    /// sources are shown straight away.
    /// </summary>
    public void AttachSources(
        OutputChannel? settingsChannel,
        OutputChannel? liveChannel,
        DigitalInput? settingsDigitalInput,
        DigitalInput? liveDigitalInput,
        AnalogueInput? settingsAnalogueInput,
        AnalogueInput? liveAnalogueInput)
    {
        // Unsubscribes from the previous objects before their references are overwritten. After
        // that, they could no longer be detached and would keep calling Refresh on this item.
        DetachAllSources();

        _settingsChannel = settingsChannel;
        _liveChannel = liveChannel;
        _settingsDigitalInput = settingsDigitalInput;
        _liveDigitalInput = liveDigitalInput;
        _settingsAnalogueInput = settingsAnalogueInput;
        _liveAnalogueInput = liveAnalogueInput;

        AttachSource(_settingsChannel);
        AttachSource(_liveChannel);
        AttachSource(_settingsDigitalInput);
        AttachSource(_liveDigitalInput);
        AttachSource(_settingsAnalogueInput);
        AttachSource(_liveAnalogueInput);

        Refresh();
    }

    /// <summary>
    /// Only removes the event subscriptions; the fields keep their references. A later
    /// AttachSources call subscribes again.
    /// </summary>
    public void Dispose()
    {
        DetachAllSources();
    }

    public void SetHighlighted(bool isHighlighted)
    {
        // Purely a visual flag; it does not trigger Refresh.
        IsHighlighted = isHighlighted;
    }

    private void DetachAllSources()
    {
        DetachSource(_settingsChannel);
        DetachSource(_liveChannel);
        DetachSource(_settingsDigitalInput);
        DetachSource(_liveDigitalInput);
        DetachSource(_settingsAnalogueInput);
        DetachSource(_liveAnalogueInput);
    }

    private void AttachSource(INotifyPropertyChanged? source)
    {
        if (source != null)
        {
            source.PropertyChanged += Source_PropertyChanged;
        }
    }

    private void DetachSource(INotifyPropertyChanged? source)
    {
        if (source != null)
        {
            source.PropertyChanged -= Source_PropertyChanged;
        }
    }

    /// <summary>
    /// The property name in the event is ignored, so any change on any attached object causes a
    /// full recompute.
    /// </summary>
    private void Source_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        Refresh();
    }

    /// <summary>
    /// All text values are derived first, then the brushes. New brush instances are created on
    /// every call.
    /// </summary>
    private void Refresh()
    {
        ConfiguredType = GetConfiguredType();
        SettingsSummary = GetSettingsSummary();
        ActiveState = GetActiveState();
        LiveValue = GetLiveValue();
        LimitsSummary = GetLimitsSummary();

        var accentColour = Color.Parse(GetColorHex());
        // Selects the status brush colour: one colour for active, another for idle.
        var isActive = IsVisuallyActive();

        PinBrush = new SolidColorBrush(accentColour, 1.0);
        PinOutlineBrush = new SolidColorBrush(Color.Parse("#E8ECF3"), 1.0);
        PinTextBrush = new SolidColorBrush(GetPinTextColor(accentColour), 1.0);
        BadgeBrush = new SolidColorBrush(accentColour, 1.0);
        StatusBrush = new SolidColorBrush(Color.Parse(isActive ? "#28A745" : "#5C657A"), 1.0);
    }

    /// <summary>
    /// Uses the same conditions as GetActiveState, so the status colour matches the state text. For
    /// example, an output counts as active when it shows "Override" or "Active". A missing live
    /// object, or a digital state that is null, is treated as inactive.
    /// </summary>
    private bool IsVisuallyActive()
    {
        return Role switch
        {
            ConnectorPinRole.Output => _liveChannel != null && (_liveChannel.Override || _liveChannel.Enabled != 0 || _liveChannel.CurrentValue > 0.05f || _liveChannel.PWMSetDuty > 0),
            ConnectorPinRole.DigitalInput => _liveDigitalInput?.LiveElectricalState == true,
            ConnectorPinRole.AnalogueInput => _liveAnalogueInput?.InputVoltage is float inputVoltage && Math.Abs(inputVoltage) > 0.01f,
            _ => false
        };
    }

    /// <summary>
    /// Perceived brightness uses the weights 0.299/0.587/0.114 on 0–255 channels. R=G=B=200 gives
    /// 200, which is at least 170, so dark text is used. Pure red (255,0,0) gives about 76, so
    /// light text is used.
    /// </summary>
    private static Color GetPinTextColor(Color backgroundColor)
    {
        var luminance = (0.299 * backgroundColor.R) + (0.587 * backgroundColor.G) + (0.114 * backgroundColor.B);

        // Light/neon pin colours get dark text; dark/mid pin colours get white text.
        return luminance >= 170 ? Color.Parse("#141722") : Color.Parse("#F7FAFF");
    }

    private string GetColorHex()
    {
        // For outputs, the colour follows the settings channel type. When no settings channel is
        // attached, it falls back to Digital.
        return Role switch
        {
            ConnectorPinRole.Output => GetOutputColorHex(_settingsChannel?.ChanType ?? OutputChannel.ChannelType.Digital),
            ConnectorPinRole.DigitalInput => "#4DA3FF",
            ConnectorPinRole.AnalogueInput => "#E3C85C",
            ConnectorPinRole.Ignition => "#7C83FD",
            ConnectorPinRole.CanLow => "#2EC4B6",
            ConnectorPinRole.CanHigh => "#00B894",
            ConnectorPinRole.Reference5V => "#9BE564",
            ConnectorPinRole.Ground => "#8D99AE",
            _ => "#E8ECF3"
        };
    }

    public static string GetOutputColorHex(OutputChannel.ChannelType channelType)
    {
        return channelType switch
        {
            OutputChannel.ChannelType.Digital => "#68C579",
            OutputChannel.ChannelType.PWM => "#68C579",
            OutputChannel.ChannelType.Intermittent => "#68C579",
            OutputChannel.ChannelType.Analogue => "#68C579",
            OutputChannel.ChannelType.AnalogueScaled => "#68C579",
            OutputChannel.ChannelType.CAN => "#68C579",
            OutputChannel.ChannelType.CAN_PWM => "#68C579",
            OutputChannel.ChannelType.MATH => "#68C579",
            _ => "#68C579"
        };
    }

    private string GetConfiguredType()
    {
        // Output and analogue pins describe their configured channel type when settings exist;
        // otherwise they show a generic label. Unlisted roles show the raw physical function text.
        return Role switch
        {
            ConnectorPinRole.Output => _settingsChannel == null ? "Output" : FormatOutputChannelType(_settingsChannel.ChanType),
            ConnectorPinRole.DigitalInput => "Digital input",
            ConnectorPinRole.AnalogueInput => _settingsAnalogueInput == null ? "Analogue input" : FormatAnalogueType(_settingsAnalogueInput.ChanType),
            ConnectorPinRole.Ignition => "Ignition sense",
            ConnectorPinRole.CanLow => "CAN low",
            ConnectorPinRole.CanHigh => "CAN high",
            ConnectorPinRole.Reference5V => "5V reference",
            ConnectorPinRole.Ground => "Ground",
            _ => PhysicalFunction
        };
    }

    private string GetSettingsSummary()
    {
        return Role switch
        {
            ConnectorPinRole.Output => GetOutputSettingsSummary(),
            ConnectorPinRole.DigitalInput => "No configurable settings",
            ConnectorPinRole.AnalogueInput => GetAnalogueSettingsSummary(),
            ConnectorPinRole.Ignition => "Fixed ignition input",
            ConnectorPinRole.CanLow => "Fixed CAN bus pin",
            ConnectorPinRole.CanHigh => "Fixed CAN bus pin",
            ConnectorPinRole.Reference5V => "Fixed 5V sensor reference",
            ConnectorPinRole.Ground => "Fixed chassis/sensor ground",
            _ => PhysicalFunction
        };
    }

    private string GetActiveState()
    {
        // Output precedence is: Override, then Active (enabled, current above 0.05 A, or any
        // duty), then Disabled (only when the settings copy has Enabled == 0), then Inactive.
        // Example: live current 0.03, duty 0, Enabled 0, with settings Enabled 0, gives
        // "Disabled". With no settings object it gives "Inactive".
        return Role switch
        {
            ConnectorPinRole.Output => _liveChannel == null
                ? "No live data"
                : (_liveChannel.Override
                    ? "Override"
                    : (_liveChannel.Enabled != 0 || _liveChannel.CurrentValue > 0.05f || _liveChannel.PWMSetDuty > 0
                        ? "Active"
                        : _settingsChannel?.Enabled == 0 ? "Disabled" : "Inactive")),
            ConnectorPinRole.DigitalInput => _liveDigitalInput?.LiveElectricalState switch
            {
                true => "High",
                false => "Low",
                _ => "Unavailable"
            },
            ConnectorPinRole.AnalogueInput => _liveAnalogueInput?.InputVoltage is float inputVoltage && Math.Abs(inputVoltage) > 0.01f ? "Active" : "Idle",
            ConnectorPinRole.Ignition => "Fixed input",
            ConnectorPinRole.CanLow => "Bus pin",
            ConnectorPinRole.CanHigh => "Bus pin",
            ConnectorPinRole.Reference5V => "Reference",
            ConnectorPinRole.Ground => "Ground",
            _ => string.Empty
        };
    }

    private string GetLiveValue()
    {
        // Invariant culture keeps "." as the decimal separator. An output with current 1.26 and
        // duty 40 shows "1.3 A / 40%".
        return Role switch
        {
            ConnectorPinRole.Output => _liveChannel == null
                ? "-"
                : string.Format(CultureInfo.InvariantCulture, "{0:0.0} A / {1}%", _liveChannel.CurrentValue, _liveChannel.PWMSetDuty),
            ConnectorPinRole.DigitalInput => _liveDigitalInput?.LiveElectricalState switch
            {
                true => "Electrical HIGH",
                false => "Electrical LOW",
                _ => "-"
            },
            ConnectorPinRole.AnalogueInput => GetAnalogueLiveValue(),
            ConnectorPinRole.Ignition => "-",
            ConnectorPinRole.CanLow => "-",
            ConnectorPinRole.CanHigh => "-",
            ConnectorPinRole.Reference5V => "5 V nominal",
            ConnectorPinRole.Ground => "0 V",
            _ => "-"
        };
    }

    private string GetLimitsSummary()
    {
        return Role switch
        {
            ConnectorPinRole.Output => GetOutputLimitsSummary(),
            ConnectorPinRole.DigitalInput => "Raw electrical input",
            ConnectorPinRole.AnalogueInput => GetAnalogueLimitsSummary(),
            ConnectorPinRole.Ignition => "Vehicle ignition sense",
            ConnectorPinRole.CanLow => "Differential bus",
            ConnectorPinRole.CanHigh => "Differential bus",
            ConnectorPinRole.Reference5V => "Sensor supply only",
            ConnectorPinRole.Ground => "Return path",
            _ => string.Empty
        };
    }

    private string GetOutputSettingsSummary()
    {
        if (_settingsChannel == null)
        {
            return "No settings";
        }

        // The trimmed name is used when non-blank. Otherwise the channel number is used, e.g.
        // "Channel 4". The control input pin is turned into a label by InputPinCatalog.
        var name = string.IsNullOrWhiteSpace(GetChannelName(_settingsChannel))
            ? $"Channel {_settingsChannel.ChannelNumber}"
            : GetChannelName(_settingsChannel);

        return string.Format(CultureInfo.InvariantCulture, "Name: {0}; Control input: {1}", name, InputPinCatalog.GetLabelForPin(_settingsChannel.InputControlPin));
    }

    /// <summary>
    /// Reports units and both resistor switches, e.g. "Units: °C; Pull-up On; Pull-down Off".
    /// </summary>
    private string GetAnalogueSettingsSummary()
    {
        if (_settingsAnalogueInput == null)
        {
            return "No settings";
        }

        return string.Format(
            CultureInfo.InvariantCulture,
            "Units: {0}; Pull-up {1}; Pull-down {2}",
            FormatAnalogueUnits(_settingsAnalogueInput.Units),
            _settingsAnalogueInput.PullUpEnable ? "On" : "Off",
            _settingsAnalogueInput.PullDownEnable ? "On" : "Off");
    }

    /// <summary>
    /// A scaled value is shown only when settings exist and the type is not RawVoltage. Otherwise
    /// the voltage is used. For example, InputValue 85.04 with Celsius units gives "85.0 °C". With
    /// no settings object, the voltage is shown even if a scaled value is present.
    /// </summary>
    private string GetAnalogueLiveValue()
    {
        if (_liveAnalogueInput == null)
        {
            return "-";
        }

        if (_liveAnalogueInput.InputValue.HasValue)
        {
            if (_settingsAnalogueInput != null && _settingsAnalogueInput.ChanType != AnalogueInput.AnalogueChannelType.RawVoltage)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0:0.0} {1}", _liveAnalogueInput.InputValue.Value, FormatAnalogueUnits(_settingsAnalogueInput.Units));
            }
        }

        if (_liveAnalogueInput.InputVoltage.HasValue)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0} V", _liveAnalogueInput.InputVoltage.Value);
        }

        return "-";
    }

    /// <summary>
    /// PWM-style types (PWM, AnalogueScaled, CAN_PWM, MATH) show both the duty range and the
    /// current window. Analogue shows on/off voltage thresholds. Every other type, such as Digital,
    /// Intermittent and CAN, shows only the current window. Example: "PWM 10-90% ; Current
    /// 0.50-8.00 A".
    /// </summary>
    private string GetOutputLimitsSummary()
    {
        if (_settingsChannel == null)
        {
            return "-";
        }

        return _settingsChannel.ChanType switch
        {
            OutputChannel.ChannelType.PWM or
            OutputChannel.ChannelType.AnalogueScaled or
            OutputChannel.ChannelType.CAN_PWM or
            OutputChannel.ChannelType.MATH =>
                string.Format(
                    CultureInfo.InvariantCulture,
                    "PWM {0}-{1}% ; Current {2:0.00}-{3:0.00} A",
                    _settingsChannel.PWMMin,
                    _settingsChannel.PWMMax,
                    _settingsChannel.CurrentThresholdLow,
                    _settingsChannel.CurrentThresholdHigh),
            OutputChannel.ChannelType.Analogue =>
                string.Format(CultureInfo.InvariantCulture, "On {0:0.00} V / Off {1:0.00} V", _settingsChannel.OnThreshold, _settingsChannel.OffThreshold),
            _ =>
                string.Format(CultureInfo.InvariantCulture, "Current {0:0.00}-{1:0.00} A", _settingsChannel.CurrentThresholdLow, _settingsChannel.CurrentThresholdHigh)
        };
    }

    /// <summary>
    /// Active and Passive show the configured range, and NTC shows beta and nominal resistance.
    /// RawVoltage and any unlisted type fall through to the fixed "0-5 V input" text.
    /// </summary>
    private string GetAnalogueLimitsSummary()
    {
        if (_settingsAnalogueInput == null)
        {
            return "-";
        }

        return _settingsAnalogueInput.ChanType switch
        {
            AnalogueInput.AnalogueChannelType.Active or
            AnalogueInput.AnalogueChannelType.Passive =>
                string.Format(CultureInfo.InvariantCulture, "Range {0:0.00} to {1:0.00}", _settingsAnalogueInput.ConfigRangeMin, _settingsAnalogueInput.ConfigRangeMax),
            AnalogueInput.AnalogueChannelType.NTC =>
                string.Format(CultureInfo.InvariantCulture, "Beta {0:0} / Nom {1:0} Ω", _settingsAnalogueInput.NtcBeta, _settingsAnalogueInput.NtcNominalResistance),
            AnalogueInput.AnalogueChannelType.Digital => "Digital threshold input",
            _ => "0-5 V input"
        };
    }

    /// <summary>
    /// The name is built from its character array. Leading and trailing NUL and space characters
    /// are trimmed, so a padded buffer such as "Fan\0\0\0" becomes "Fan". A null or empty array
    /// yields an empty string.
    /// </summary>
    private static string GetChannelName(OutputChannel channel)
    {
        if (channel.Name == null || channel.Name.Length == 0)
        {
            return string.Empty;
        }

        return new string(channel.Name).Trim('\0', ' ');
    }

    /// <summary>
    /// Public so other code can reuse the labels. Unlisted enum values fall back to the member
    /// name.
    /// </summary>
    public static string FormatOutputChannelType(OutputChannel.ChannelType channelType)
    {
        return channelType switch
        {
            OutputChannel.ChannelType.Digital => "Digital output",
            OutputChannel.ChannelType.PWM => "PWM output",
            OutputChannel.ChannelType.Intermittent => "Intermittent output",
            OutputChannel.ChannelType.Analogue => "Analogue threshold output",
            OutputChannel.ChannelType.AnalogueScaled => "Analogue scaled PWM",
            OutputChannel.ChannelType.CAN => "CAN digital output",
            OutputChannel.ChannelType.CAN_PWM => "CAN PWM output",
            OutputChannel.ChannelType.MATH => "Rule-based output",
            _ => channelType.ToString()
        };
    }

    private static string FormatAnalogueType(AnalogueInput.AnalogueChannelType channelType)
    {
        return channelType switch
        {
            AnalogueInput.AnalogueChannelType.RawVoltage => "Raw voltage input",
            AnalogueInput.AnalogueChannelType.Active => "Active sensor input",
            AnalogueInput.AnalogueChannelType.Passive => "Passive sensor input",
            AnalogueInput.AnalogueChannelType.NTC => "NTC sensor input",
            AnalogueInput.AnalogueChannelType.Digital => "Digital threshold input",
            _ => channelType.ToString()
        };
    }

    /// <summary>
    /// Units without a listed symbol are shown by their enum member name.
    /// </summary>
    private static string FormatAnalogueUnits(AnalogueInput.AnalogueUnits units)
    {
        return units switch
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
            _ => units.ToString()
        };
    }
}
