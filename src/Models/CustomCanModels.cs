/*
 * Models for user-defined CAN messages and signals, imported DBC definitions and stored signal
 * metadata. CustomCanMessage packs its enable, extended-ID, TX and periodic options into one Flags
 * byte, and every setter raises change notifications for the display properties derived from it.
 * CustomCanSignal subscribes to its OwnerMessage's PropertyChanged and re-raises its own
 * owner-derived labels, so views bound to a signal refresh when the owning message is edited. The
 * DBC classes are plain holders. CustomCanSignalMetadata.HasSameIdentity decides whether two
 * metadata records describe the same signal layout.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace Cortex.Models;

/// <summary>
/// As a readonly record struct, two ranges compare equal when all four fields are equal.
/// </summary>
public readonly record struct CustomCanMuxRange(
    byte SignalIndex,
    byte SelectorIndex,
    ulong Minimum,
    ulong Maximum);

/// <summary>
/// Bindable message slot. Flags is the only stored copy of the enable, extended, TX and periodic
/// options, and the bool properties read and write individual bits of it.
/// </summary>
public sealed class CustomCanMessage : ObservableObject
{
    /// <summary>
    /// Zero-based slot; SlotNumber and SelectionSummary show it one-based.
    /// </summary>
    private int _index;
    private uint _id;
    private string _name = string.Empty;
    private ushort _timeoutMs;
    private byte _dlc;
    private byte _flags;
    /// <summary>
    /// Starts at 0xFF, the value IsAlwaysTrigger treats as always, so a new message has no channel
    /// trigger until one is assigned.
    /// </summary>
    private byte _txTrigger = 0xFF;
    private byte _status;
    private bool _isSelected;
    private int _signalCount;

    public int Index
    {
        get => _index;
        set
        {
            // SetProperty returns true only when the value actually changed, so dependent
            // notifications are raised only on a real change.
            if (SetProperty(ref _index, value))
            {
                OnPropertyChanged(nameof(SelectionSummary));
                OnPropertyChanged(nameof(SlotNumber));
            }
        }
    }

    public uint Id
    {
        get => _id;
        set
        {
            if (SetProperty(ref _id, value))
            {
                OnPropertyChanged(nameof(SelectionSummary));
                OnPropertyChanged(nameof(IdHex));
            }
        }
    }

    /// <summary>
    /// UI selection state, kept out of JSON serialization.
    /// </summary>
    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Also excluded from JSON; this class never computes it, so whoever owns the signal list has
    /// to keep it current.
    /// </summary>
    [JsonIgnore]
    public int SignalCount
    {
        get => _signalCount;
        set => SetProperty(ref _signalCount, value);
    }

    public int SlotNumber => Index + 1;
    /// <summary>
    /// No padding is applied, so Id 256 gives "0x100".
    /// </summary>
    public string IdHex => $"0x{Id:X}";
    public string IdTypeLabel => IsExtended ? "EXT" : "STD";

    public string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value))
                OnPropertyChanged(nameof(SelectionSummary));
        }
    }

    /// <summary>TOP16 timeout; for TX periodic this is TX_PERIOD (ms).</summary>
    public ushort TimeoutMs
    {
        get => _timeoutMs;
        set
        {
            if (SetProperty(ref _timeoutMs, value))
            {
                // The same field is the RX timeout and the TX period, so both displays depend on
                // it.
                OnPropertyChanged(nameof(TimeoutDisplay));
                OnPropertyChanged(nameof(PeriodDisplay));
            }
        }
    }

    public byte Dlc
    {
        get => _dlc;
        set => SetProperty(ref _dlc, value);
    }

    public byte Flags
    {
        get => _flags;
        set
        {
            // Every property that reads Flags is notified here; a new flag-derived property must
            // be added to this list or bound views will go stale.
            if (SetProperty(ref _flags, value))
            {
                OnPropertyChanged(nameof(IsEnabled));
                OnPropertyChanged(nameof(IsExtended));
                OnPropertyChanged(nameof(IdTypeLabel));
                OnPropertyChanged(nameof(IsTx));
                OnPropertyChanged(nameof(IsRx));
                OnPropertyChanged(nameof(IsPeriodic));
                OnPropertyChanged(nameof(DirectionLabel));
                OnPropertyChanged(nameof(TriggerLabel));
                OnPropertyChanged(nameof(TimeoutDisplay));
                OnPropertyChanged(nameof(PeriodDisplay));
            }
        }
    }

    public byte TxTrigger
    {
        get => _txTrigger;
        set
        {
            if (SetProperty(ref _txTrigger, value))
            {
                OnPropertyChanged(nameof(TriggerLabel));
                OnPropertyChanged(nameof(IsAlwaysTrigger));
            }
        }
    }

    public byte Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    /// <summary>
    /// Bit 0. Writing goes through the Flags setter, so with Flags 0x0C, setting IsEnabled true
    /// stores 0x0D and raises all of the Flags dependents.
    /// </summary>
    public bool IsEnabled
    {
        get => (Flags & 0x01) != 0;
        set => Flags = value ? (byte)(Flags | 0x01) : (byte)(Flags & ~0x01);
    }

    /// <summary>
    /// Bit 1, shown as EXT or STD.
    /// </summary>
    public bool IsExtended
    {
        get => (Flags & 0x02) != 0;
        set => Flags = value ? (byte)(Flags | 0x02) : (byte)(Flags & ~0x02);
    }

    /// <summary>
    /// Bit 2. A clear bit means RX, so IsRx has no bit of its own.
    /// </summary>
    public bool IsTx
    {
        get => (Flags & 0x04) != 0;
        set => Flags = value ? (byte)(Flags | 0x04) : (byte)(Flags & ~0x04);
    }

    public bool IsRx => !IsTx;

    /// <summary>
    /// Bit 3. It only affects the displays when bit 2 (TX) is also set.
    /// </summary>
    public bool IsPeriodic
    {
        get => (Flags & 0x08) != 0;
        set => Flags = value ? (byte)(Flags | 0x08) : (byte)(Flags & ~0x08);
    }

    public bool IsAlwaysTrigger => TxTrigger == 0xFF;
    /// <summary>
    /// Flags 0x0C gives "TX periodic (off)" and 0x0D gives "TX periodic". RX messages never get the
    /// "(off)" suffix.
    /// </summary>
    public string DirectionLabel => !IsTx
        ? "RX"
        : (IsPeriodic ? "TX periodic" : "TX one-shot") + (IsEnabled ? string.Empty : " (off)");
    /// <summary>
    /// Shows a channel only for enabled TX messages whose trigger is below
    /// DataStructures.OutputChannelCount, one-based, so a trigger of 2 shows "CH3". Any other case
    /// shows "-".
    /// </summary>
    public string TriggerLabel => IsTx && IsEnabled && TxTrigger < DataStructures.OutputChannelCount ? $"CH{TxTrigger + 1}" : "-";

    public string SelectionSummary
    {
        get
        {
            // A blank or whitespace name falls back to the slot. For example, Index 4, Name "  "
            // and Id 0x123 give "Message 5 (0x123)". A real name is trimmed.
            string name = string.IsNullOrWhiteSpace(Name)
                ? $"Message {Index + 1}"
                : Name.Trim();
            return $"{name} (0x{Id:X})";
        }
    }

    /// <summary>
    /// Only RX messages show a timeout, and 0 shows as "None".
    /// </summary>
    public string TimeoutDisplay => IsTx
        ? "-"
        : (TimeoutMs == 0 ? "None" : $"{TimeoutMs} ms");

    /// <summary>
    /// Only TX periodic messages show a period. A stored 0 shows as "0 ms" here, not "None".
    /// </summary>
    public string PeriodDisplay => IsTx && IsPeriodic
        ? $"{TimeoutMs} ms"
        : "-";
}

/// <summary>Display wrapper so signal pickers list message name plus hex ID.</summary>
public sealed class CustomCanMessageTargetOption
{
    /// <summary>
    /// The label is stored as given and is not built from the message. ToString returns it, so
    /// controls that render items with ToString display the label.
    /// </summary>
    public CustomCanMessageTargetOption(CustomCanMessage message, string label)
    {
        Message = message;
        Label = label;
    }

    public CustomCanMessage Message { get; }
    public string Label { get; }

    public override string ToString() => Label;
}

/// <summary>
/// Bindable signal slot. Direction, trigger, timeout and period are read live from OwnerMessage.
/// Byte order, sign and enable are bits of the signal's own Flags.
/// </summary>
public sealed class CustomCanSignal : ObservableObject
{
    private int _index;
    private byte _messageIndex;
    private string _name = string.Empty;
    private string _messageName = string.Empty;
    private string _messageIdHex = string.Empty;
    private CustomCanMessage? _ownerMessage;
    private byte _startBit;
    private byte _bitLength;
    private byte _flags;
    private byte _valueSource;
    private float _factor;
    private float _offset;
    private float _runtimeValue;
    private byte _status;
    private bool _isMarkedForDeletion;
    private float? _minValue;
    private float? _maxValue;
    private string _units = string.Empty;

    public CustomCanMessage? OwnerMessage
    {
        get => _ownerMessage;
        set
        {
            // Reassigning the same message returns early, so the handler is never attached twice.
            if (ReferenceEquals(_ownerMessage, value))
                return;

            // Detach from the previous message before replacing it, so its later edits no longer
            // raise events on this signal and its event no longer keeps this signal referenced.
            if (_ownerMessage is not null)
                _ownerMessage.PropertyChanged -= OwnerMessage_PropertyChanged;

            _ownerMessage = value;

            if (_ownerMessage is not null)
                _ownerMessage.PropertyChanged += OwnerMessage_PropertyChanged;

            OnPropertyChanged(nameof(OwnerMessage));
            // Raised even when the new owner is null, so the labels fall back to "-" or RX.
            RaiseOwnerMessageDisplayChanges();
        }
    }

    private void OwnerMessage_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only message properties that feed signal displays are handled. A single Flags change
        // arrives here several times (Flags, IsTx, IsPeriodic and the labels), and each time the
        // same set is re-raised.
        switch (e.PropertyName)
        {
            case nameof(CustomCanMessage.Flags):
            case nameof(CustomCanMessage.TxTrigger):
            case nameof(CustomCanMessage.TimeoutMs):
            case nameof(CustomCanMessage.IsTx):
            case nameof(CustomCanMessage.IsPeriodic):
            case nameof(CustomCanMessage.DirectionLabel):
            case nameof(CustomCanMessage.TimeoutDisplay):
            case nameof(CustomCanMessage.TriggerLabel):
            case nameof(CustomCanMessage.PeriodDisplay):
                RaiseOwnerMessageDisplayChanges();
                break;
        }
    }

    /// <summary>
    /// Raises every signal property that reads OwnerMessage.
    /// </summary>
    private void RaiseOwnerMessageDisplayChanges()
    {
        OnPropertyChanged(nameof(IsOnTxMessage));
        OnPropertyChanged(nameof(DirectionLabel));
        OnPropertyChanged(nameof(TriggerDisplay));
        OnPropertyChanged(nameof(TimeoutDisplay));
        OnPropertyChanged(nameof(PeriodDisplay));
        OnPropertyChanged(nameof(ValueSourceDisplay));
        OnPropertyChanged(nameof(IdTypeLabel));
    }

    /// <summary>
    /// A signal with no owner is treated as RX.
    /// </summary>
    public bool IsOnTxMessage => OwnerMessage?.IsTx ?? false;
    public string IdTypeLabel => OwnerMessage is not null
        ? (OwnerMessage.IsExtended ? "EXT" : "STD")
        : "-";
    public string DirectionLabel => IsOnTxMessage
        ? "TX"
        : "RX";
    public string TriggerDisplay => OwnerMessage?.TriggerLabel ?? "-";
    public string TimeoutDisplay => OwnerMessage?.TimeoutDisplay ?? "-";
    public string PeriodDisplay => OwnerMessage?.PeriodDisplay ?? "-";
    /// <summary>
    /// The value source is meaningful only on TX messages; RX signals show "-".
    /// </summary>
    public string ValueSourceDisplay => IsOnTxMessage
        ? SourceLabel
        : "-";

    public int Index
    {
        get => _index;
        set
        {
            if (SetProperty(ref _index, value))
            {
                OnPropertyChanged(nameof(SlotNumber));
                OnPropertyChanged(nameof(DisplayLabel));
            }
        }
    }

    /// <summary>
    /// A stored byte slot of the message. It is separate from OwnerMessage, and this class does not
    /// keep the two in agreement.
    /// </summary>
    public byte MessageIndex
    {
        get => _messageIndex;
        set
        {
            if (SetProperty(ref _messageIndex, value))
            {
                OnPropertyChanged(nameof(MessageSlotNumber));
                OnPropertyChanged(nameof(DisplayLabel));
            }
        }
    }

    public byte StartBit
    {
        get => _startBit;
        set => SetProperty(ref _startBit, value);
    }

    public byte BitLength
    {
        get => _bitLength;
        set => SetProperty(ref _bitLength, value);
    }

    /// <summary>
    /// Bit 0 is enable, bit 1 is Motorola byte order (clear means Intel), and bit 2 is signed.
    /// </summary>
    public byte Flags
    {
        get => _flags;
        set
        {
            if (SetProperty(ref _flags, value))
            {
                OnPropertyChanged(nameof(IsEnabled));
                OnPropertyChanged(nameof(IsMotorola));
                OnPropertyChanged(nameof(IsSigned));
                OnPropertyChanged(nameof(EndianLabel));
                OnPropertyChanged(nameof(SignLabel));
            }
        }
    }

    /// <summary>
    /// 0xFF means a constant value; any other value is a zero-based channel index.
    /// </summary>
    public byte ValueSource
    {
        get => _valueSource;
        set
        {
            if (SetProperty(ref _valueSource, value))
            {
                OnPropertyChanged(nameof(IsConstantSource));
                OnPropertyChanged(nameof(SourceLabel));
                OnPropertyChanged(nameof(ValueSourceDisplay));
            }
        }
    }

    public bool IsConstantSource => ValueSource == 0xFF;
    /// <summary>
    /// ValueSource 0 gives "CH1". Unlike TriggerLabel, there is no check against the channel count.
    /// </summary>
    public string SourceLabel => IsConstantSource ? "Constant" : $"CH{ValueSource + 1}";
    public float Factor
    {
        get => _factor;
        set => SetProperty(ref _factor, value);
    }

    public float Offset
    {
        get => _offset;
        set => SetProperty(ref _offset, value);
    }

    public float RuntimeValue
    {
        get => _runtimeValue;
        set => SetProperty(ref _runtimeValue, value);
    }

    public byte Status
    {
        get => _status;
        set
        {
            // IsDetected is derived from Status, so it is notified only here.
            if (SetProperty(ref _status, value))
                OnPropertyChanged(nameof(IsDetected));
        }
    }

    public string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value))
                OnPropertyChanged(nameof(DisplayLabel));
        }
    }

    /// <summary>
    /// MessageName and MessageIdHex are stored copies, not read from OwnerMessage, so editing the
    /// message does not update them.
    /// </summary>
    public string MessageName
    {
        get => _messageName;
        set => SetProperty(ref _messageName, value);
    }

    public string MessageIdHex
    {
        get => _messageIdHex;
        set => SetProperty(ref _messageIdHex, value);
    }

    public bool IsMarkedForDeletion
    {
        get => _isMarkedForDeletion;
        set => SetProperty(ref _isMarkedForDeletion, value);
    }

    /// <summary>
    /// Null means no bound was given.
    /// </summary>
    public float? MinValue
    {
        get => _minValue;
        set => SetProperty(ref _minValue, value);
    }

    public float? MaxValue
    {
        get => _maxValue;
        set => SetProperty(ref _maxValue, value);
    }

    public string Units
    {
        get => _units;
        set => SetProperty(ref _units, value);
    }

    public int SlotNumber => Index + 1;
    public int MessageSlotNumber => MessageIndex + 1;
    public string EndianLabel => IsMotorola ? "Motorola" : "Intel";
    public string SignLabel => IsSigned ? "Signed" : "Unsigned";
    /// <summary>
    /// Only Status 0 counts as detected; any nonzero status means not detected.
    /// </summary>
    public bool IsDetected => Status == 0;

    public bool IsEnabled
    {
        get => (Flags & 0x01) != 0;
        set => Flags = value ? (byte)(Flags | 0x01) : (byte)(Flags & ~0x01);
    }

    public bool IsMotorola
    {
        get => (Flags & 0x02) != 0;
        set => Flags = value ? (byte)(Flags | 0x02) : (byte)(Flags & ~0x02);
    }

    public bool IsSigned
    {
        get => (Flags & 0x04) != 0;
        set => Flags = value ? (byte)(Flags | 0x04) : (byte)(Flags & ~0x04);
    }

    /// <summary>
    /// Index 0, MessageIndex 2 and a blank name give "Signal 1 (Msg 3)".
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(Name)
        ? $"Signal {Index + 1} (Msg {MessageIndex + 1})"
        : $"{Name} (Msg {MessageIndex + 1})";
}

public sealed class DbcCanMessageDefinition
{
    public uint Id { get; set; }
    public bool IsExtended { get; set; }
    public byte Dlc { get; set; }

    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Flat record of one imported DBC signal. DisplayLabel joins the message and signal names as
/// "Message.Signal".
/// </summary>
public sealed class DbcCanSignalDefinition
{
    public string Name { get; set; } = string.Empty;
    public string MessageName { get; set; } = string.Empty;
    public uint MessageId { get; set; }
    public string MessageIdHex => $"0x{MessageId:X}";
    public bool IsExtended { get; set; }
    public string IdTypeLabel => IsExtended ? "EXT" : "STD";
    public byte StartBit { get; set; }
    public byte BitLength { get; set; }
    public bool IsMotorola { get; set; }
    public bool IsSigned { get; set; }
    public float Factor { get; set; }
    public float Offset { get; set; }
    public float? MinValue { get; set; }
    public float? MaxValue { get; set; }
    public string Units { get; set; } = string.Empty;
    public byte Dlc { get; set; }
    public string DisplayLabel => MessageName + "." + Name;
}

/// <summary>
/// Persisted description of a signal. MessageId is nullable, and HasSameIdentity uses it to pick
/// how two records are matched.
/// </summary>
public sealed class CustomCanSignalMetadata
{
    public int SignalIndex { get; set; }
    public byte MessageIndex { get; set; }
    public string Name { get; set; } = string.Empty;
    public string MessageName { get; set; } = string.Empty;
    public uint? MessageId { get; set; }
    public bool IsExtended { get; set; }
    public byte StartBit { get; set; }
    public byte BitLength { get; set; }
    public bool IsMotorola { get; set; }
    public bool IsSigned { get; set; }
    public float Factor { get; set; }
    public float Offset { get; set; }
    public float? MinValue { get; set; }
    public float? MaxValue { get; set; }
    public string Units { get; set; } = string.Empty;
    public string IdentityFingerprint { get; set; } = string.Empty;

    /// <summary>
    /// Shallow copy. Every member is a value type, a nullable value or an immutable string, so the
    /// clone shares no mutable state with the original.
    /// </summary>
    public CustomCanSignalMetadata Clone() => (CustomCanSignalMetadata)MemberwiseClone();

    public static bool HasSameIdentity(CustomCanSignalMetadata a, CustomCanSignalMetadata b)
    {
        // Tolerance is 1e-5 times the larger magnitude, but never less than 1e-5. So 0.1 and
        // 0.100001 match (difference 1e-6), and 1000 and 1000.005 match (tolerance 0.01). The
        // Equals check lets NaN match NaN and equal infinities match, where the subtraction would
        // give NaN.
        bool Matches(float x, float y) =>
            x.Equals(y) || Math.Abs(x - y) <= 1e-5f * Math.Max(1f, Math.Max(Math.Abs(x), Math.Abs(y)));

        // Both records must have a message ID or both must lack one. The layout and scaling must
        // also agree. Name, units, min/max, DLC and IdentityFingerprint are ignored.
        bool common = a.MessageId.HasValue == b.MessageId.HasValue
            && a.StartBit == b.StartBit
            && a.BitLength == b.BitLength
            && a.IsMotorola == b.IsMotorola
            && a.IsSigned == b.IsSigned
            && Matches(a.Factor, b.Factor)
            && Matches(a.Offset, b.Offset);
        // With an ID, identity is the ID plus the extended flag. Without one, it is the signal and
        // message slot indices. Checking only a.MessageId.HasValue is enough, because common
        // already requires b to agree.
        return a.MessageId.HasValue
            ? a.MessageId == b.MessageId && a.IsExtended == b.IsExtended && common
            : (a.SignalIndex == b.SignalIndex && a.MessageIndex == b.MessageIndex) && common;
    }
}
