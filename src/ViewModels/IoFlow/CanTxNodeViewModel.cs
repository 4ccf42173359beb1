/*
 * Node view model for one custom CAN transmit message. Edit fields mirror the bound message's
 * periodic flag and timeout; user edits raise SettingsEdited, while syncing from the message does
 * not. Picking another message through SelectedMessageIndex invokes the graph callback with the
 * old and new indexes; internal resyncs (construction, rebinding, list refresh, revert) set the
 * index without invoking it. Message changes are observed through PropertyChanged and refresh the
 * title, edit fields and status texts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Cortex.Models;

namespace Cortex.ViewModels.IoFlow;

public sealed class CanTxNodeViewModel : IoFlowNodeViewModel
{
    /// <summary>
    /// Called with the node, the previous index and the new index only when the selection is
    /// changed through SelectedMessageIndex.
    /// </summary>
    private readonly Action<CanTxNodeViewModel, int, int>? _messageSelectionChangedAction;
    private bool _editIsPeriodic;
    private int _editTimeoutMs;
    private int _selectedMessageIndex;
    /// <summary>
    /// True while RefreshEditFieldsFromMessage copies values in, so the setters skip SettingsEdited
    /// for those writes.
    /// </summary>
    private bool _refreshingEditFields;

    public CanTxNodeViewModel(
        CustomCanMessage message,
        Point location,
        IReadOnlyList<CustomCanMessage> availableMessages,
        Action<CanTxNodeViewModel, int, int>? messageSelectionChangedAction)
        : base(BuildTitle(message), location, IoFlowNodePalette.CanTx)
    {
        _message = message;
        _availableMessages = availableMessages;
        _messageSelectionChangedAction = messageSelectionChangedAction;
        _message.PropertyChanged += Message_PropertyChanged;
        RefreshEditFieldsFromMessage();
        // The index field starts at 0, so a message with Index 3 sets it to 3 and raises the
        // change; a message with Index 0 changes nothing.
        SetSelectedMessageIndex(_message.Index, notifyGraph: false);
    }

    public CustomCanMessage Message => _message;

    public int MessageIndex => _message.Index;

    public IReadOnlyList<CustomCanMessage> AvailableMessages => _availableMessages;

    public int SelectedMessageIndex
    {
        get => _selectedMessageIndex;
        set => SetSelectedMessageIndex(value, notifyGraph: true);
    }

    /// <summary>
    /// Raised after a user change to EditIsPeriodic or EditTimeoutMs, never while the fields are
    /// being refreshed from the message.
    /// </summary>
    public Action<CanTxNodeViewModel>? SettingsEdited { get; set; }

    public bool EditIsPeriodic
    {
        get => _editIsPeriodic;
        set
        {
            if (_editIsPeriodic == value)
                return;
            _editIsPeriodic = value;
            OnPropertyChanged();
            if (!_refreshingEditFields)
                SettingsEdited?.Invoke(this);
        }
    }

    public int EditTimeoutMs
    {
        get => _editTimeoutMs;
        set
        {
            if (_editTimeoutMs == value)
                return;
            _editTimeoutMs = value;
            OnPropertyChanged();
            if (!_refreshingEditFields)
                SettingsEdited?.Invoke(this);
        }
    }

    /// <summary>
    /// Period bounds and step for the editor; EditTimeoutMs itself accepts any int.
    /// </summary>
    public int PeriodMinimum => 100;
    public int PeriodMaximum => 30000;
    public int PeriodStep => 100;

    public string ValidationMessage
    {
        get => _validationMessage;
        private set
        {
            if (_validationMessage == value)
                return;
            _validationMessage = value;
            OnPropertyChanged();
            // HasValidationMessage is derived, so it is raised with every change; a
            // whitespace-only message counts as none.
            OnPropertyChanged(nameof(HasValidationMessage));
        }
    }

    public bool HasValidationMessage => !string.IsNullOrWhiteSpace(ValidationMessage);

    public string ModeText => Message.IsPeriodic
        ? $"Periodic every {Message.TimeoutMs} ms while the channel is active"
        : "One-shot when the channel turns on";

    public string StatusText => Message.IsEnabled
        ? "Enabled"
        : "Disabled (connect a channel to enable)";

    public void SetValidationMessage(string message)
    {
        ValidationMessage = message;
    }

    public void ClearValidationMessage()
    {
        ValidationMessage = string.Empty;
    }

    public void RefreshEditFieldsFromMessage()
    {
        // The finally block resets the flag even if a setter's handler throws, so later user edits
        // still raise SettingsEdited.
        _refreshingEditFields = true;
        try
        {
            EditIsPeriodic = Message.IsPeriodic;
            EditTimeoutMs = Message.TimeoutMs;
        }
        finally
        {
            _refreshingEditFields = false;
        }
    }

    public void SetAvailableMessages(IReadOnlyList<CustomCanMessage> availableMessages)
    {
        _availableMessages = availableMessages;
        OnPropertyChanged(nameof(AvailableMessages));

        // The selection is resynced only when the bound message is in the new list; otherwise the
        // current index is kept.
        if (_availableMessages.Any(message => message.Index == MessageIndex))
            SetSelectedMessageIndex(MessageIndex, notifyGraph: false);
    }

    public void RebindMessage(CustomCanMessage message)
    {
        // Same instance: only the selector is resynced, with subscriptions and history left
        // untouched.
        if (ReferenceEquals(_message, message))
        {
            SetSelectedMessageIndex(_message.Index, notifyGraph: false);
            return;
        }

        _message.PropertyChanged -= Message_PropertyChanged;
        // History recorded for the previous message no longer applies once another one is bound.
        LiveHistory.Clear();
        _message = message;
        _message.PropertyChanged += Message_PropertyChanged;
        Title = BuildTitle(_message);
        RefreshEditFieldsFromMessage();
        OnPropertyChanged(nameof(Message));
        OnPropertyChanged(nameof(MessageIndex));
        OnPropertyChanged(nameof(ModeText));
        OnPropertyChanged(nameof(StatusText));
        SetSelectedMessageIndex(_message.Index, notifyGraph: false);
    }

    public void RevertSelectedMessageToCurrent()
    {
        // Puts the selector back to the bound message's index without invoking the selection
        // callback.
        SetSelectedMessageIndex(_message.Index, notifyGraph: false);
    }

    private void SetSelectedMessageIndex(int value, bool notifyGraph)
    {
        // Returning on an equal value means neither PropertyChanged nor the callback fires for a
        // no-op selection.
        if (_selectedMessageIndex == value)
            return;

        var previousMessageIndex = _selectedMessageIndex;
        _selectedMessageIndex = value;
        OnPropertyChanged(nameof(SelectedMessageIndex));

        if (!notifyGraph)
            return;

        _messageSelectionChangedAction?.Invoke(this, previousMessageIndex, value);
    }

    private static string BuildTitle(CustomCanMessage message)
    {
        // Uppercase hex without padding; for example Id 419 gives "CAN TX 0x1A3".
        return $"CAN TX 0x{message.Id:X}";
    }

    private void Message_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(CustomCanMessage.Id):
                Title = BuildTitle(Message);
                break;
            // Each of these can change the periodic flag, timeout or enabled state, so the edit
            // fields, ModeText and StatusText are refreshed together.
            case nameof(CustomCanMessage.Flags):
            case nameof(CustomCanMessage.TimeoutMs):
            case nameof(CustomCanMessage.IsEnabled):
            case nameof(CustomCanMessage.IsPeriodic):
                RefreshEditFieldsFromMessage();
                OnPropertyChanged(nameof(ModeText));
                OnPropertyChanged(nameof(StatusText));
                break;
        }
    }

    private CustomCanMessage _message;

    private IReadOnlyList<CustomCanMessage> _availableMessages;

    private string _validationMessage = string.Empty;
}
