using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Cortex.Models;
using Cortex.Services;
using Cortex.Services.Serial;
using Cortex.ViewModels.IoFlow;

namespace Cortex.ViewModels;

/// <summary>
/// The controller jobs: connect and unlock, read the configuration, keep the live data current,
/// save to the controller with a local backup, set the PIN, and the graph's CAN TX changes. The
/// window shows the dialogs and passes their results in.
/// </summary>
public partial class MainWindowViewModel
{
    private const string ControllerMismatchText =
        "This configuration differs from the one stored on the controller. Use Controller > Save to controller to apply it.";
    private ControllerSession? _controller;
    private DispatcherTimer? _liveTimer;
    private bool _isReadingLiveData;
    /// <summary>The configuration the controller stores, as last read from it.</summary>
    private readonly DataStructures _controllerConfiguration = new();
    private string? _controllerConfigurationText;

    /// <summary>The controller the start connects to; without one the window stays offline.</summary>
    public IControllerLink? ControllerLink { get; init; }

    public event EventHandler<ConfigurationSaveCompletedEventArgs>? ConfigurationSaveCompleted;

    [ObservableProperty]
    public partial bool IsControllerConnected { get; private set; }

    /// <summary>Whether the controller has a PIN; PinSetupDialogWindow is told so.</summary>
    [ObservableProperty]
    public partial bool IsControllerPinEnabled { get; private set; }

    [ObservableProperty]
    public partial bool HasIoFlowControllerMismatchWarning { get; private set; }

    [ObservableProperty]
    public partial string IoFlowControllerMismatchWarning { get; private set; } = string.Empty;

    /// <summary>
    /// Connects to the controller; unless it is locked, its configuration is read. A locked
    /// status carries what PinUnlockDialogWindow shows.
    /// </summary>
    public async Task<ControllerLockStatus> ConnectControllerAsync()
    {
        if (ControllerLink is null)
            return new ControllerLockStatus(false, false, false, 0, "No controller is connected.");
        _controller = new ControllerSession(ControllerLink);
        return await CompleteUnlockAsync(await ControllerLink.ConnectAsync());
    }

    /// <summary>
    /// Unlocks with the PIN, or recovers with the recovery key and a new PIN; after a recover the
    /// status carries the new recovery code. A refusal carries the message and retry time.
    /// </summary>
    public async Task<ControllerLockStatus> UnlockControllerAsync(PinUnlockDialogResult result)
    {
        ControllerLockStatus status = result.RecoveryKey is { } recoveryKey
            ? await _controller!.Link.RecoverAsync(recoveryKey, result.NewPin ?? string.Empty)
            : await _controller!.Link.UnlockAsync(result.Pin);
        return await CompleteUnlockAsync(status);
    }

    private async Task<ControllerLockStatus> CompleteUnlockAsync(ControllerLockStatus status)
    {
        IsControllerPinEnabled = status.IsPinEnabled;
        StatusMessage = status.StatusMessage;
        if (!status.IsLocked)
            await ReadControllerConfigurationAsync();
        return status;
    }

    /// <summary>
    /// Reads the controller's configuration into the configuration being edited; the graph and
    /// the connector pins follow it, and live updates start.
    /// </summary>
    private async Task ReadControllerConfigurationAsync()
    {
        try
        {
            await ReadBackControllerConfigurationAsync();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.IO.IOException)
        {
            StatusMessage = $"Could not read the controller's configuration: {ex.Message}";
            return;
        }

        IsControllerConnected = true;
        IoFlowGraph = CreateIoFlowGraph();
        StatusMessage = "Read the configuration from the controller.";
        RefreshControllerMismatch();
        _liveTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background,
            async (_, _) => await RefreshLiveDataAsync());
        _liveTimer.Start();
    }

    /// <summary>
    /// Every graph sends its CAN TX changes through the controller and compares live values with
    /// the channels the controller stores.
    /// </summary>
    partial void OnIoFlowGraphChanged(IoFlowGraphViewModel value)
    {
        value.SetCustomCanTxStateAction = SetCustomCanTxStateAsync;
        value.SetCustomCanTxModeAction = SetCustomCanTxMode;
        value.ControllerChannels = IsControllerConnected ? _controllerConfiguration.ChannelsStaticData : null;
    }

    /// <summary>
    /// Reads what the controller stores and takes it into the configuration being edited (the
    /// controller may store a value in its own form, e.g. a zero signal bit length as 1); signal
    /// names stay.
    /// </summary>
    private async Task ReadBackControllerConfigurationAsync()
    {
        await _controller!.ReadConfigurationAsync(_controllerConfiguration);
        ConfigSnapshot snapshot = ConfigFileSerializer.CreateSettingsSnapshot(_controllerConfiguration);
        snapshot.CustomCanSignalMetadata = null;
        ConfigFileSerializer.ApplySnapshot(Configuration, snapshot);
        _controllerConfigurationText = GetControllerText(_controllerConfiguration);
    }

    /// <summary>
    /// One live update: reads the live data and passes it to the graph (the connector pins watch
    /// the live items themselves). Runs on the UI thread.
    /// </summary>
    public async Task RefreshLiveDataAsync()
    {
        if (!IsControllerConnected || _isReadingLiveData)
            return;
        _isReadingLiveData = true;
        try
        {
            await _controller!.Link.ReadLiveDataAsync(LiveData);
            IoFlowGraph.UpdateLiveChannelSamples(LiveData.ChannelsLiveData);
            RefreshControllerMismatch();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException)
        {
            _liveTimer?.Stop();
            StatusMessage = $"Live data stopped: {ex.Message}";
        }
        finally
        {
            _isReadingLiveData = false;
        }
    }

    /// <summary>
    /// Controller > Save to controller. The outcome goes to the status line and to
    /// ConfigurationSaveCompleted.
    /// </summary>
    public async Task<bool> SaveToControllerAsync()
    {
        bool succeeded = await TrySaveToControllerAsync();
        ConfigurationSaveCompleted?.Invoke(this, new ConfigurationSaveCompletedEventArgs(succeeded));
        return succeeded;
    }

    private async Task<bool> TrySaveToControllerAsync()
    {
        if (!IsControllerConnected)
        {
            StatusMessage = "No controller is connected.";
            return false;
        }
        if (!IoFlowGraph.ReconcileMathConfiguration())
        {
            StatusMessage = "Not saved: the I/O Flow logic cannot be applied (see the I/O Flow tab).";
            return false;
        }

        try
        {
            ControllerSaveResult result = await _controller!.SaveConfigurationAsync(Configuration);
            if (!result.Succeeded)
            {
                StatusMessage = $"Save to controller failed: {result.Message}";
                return false;
            }
            await ReadBackControllerConfigurationAsync();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.IO.IOException)
        {
            StatusMessage = $"Save to controller failed: {ex.Message}";
            return false;
        }
        RefreshControllerMismatch();

        try
        {
            ConfigFileSerializer.ValidateCustomCanBackup(Configuration);
        }
        catch (ArgumentException ex)
        {
            StatusMessage = $"Saved to the controller; no backup was made: {ex.Message}";
            return true;
        }
        string backup = ConfigFileSerializer.SerializeSettings(Configuration, CreateIoFlowGraphConfigSnapshot());
        StatusMessage = BackupStore.TryCreateBackup(backup, out string? error)
            ? "Saved to the controller; a backup was made."
            : $"Saved to the controller; the backup failed: {error}";
        return true;
    }

    /// <summary>
    /// Controller > Set PIN: returns the recovery code to show, or null when the controller
    /// refuses.
    /// </summary>
    public async Task<string?> SetControllerPinAsync(string pin)
    {
        string? recoveryCode = IsControllerConnected ? await _controller!.Link.SetPinAsync(pin) : null;
        if (recoveryCode is not null)
            IsControllerPinEnabled = true;
        StatusMessage = recoveryCode is null ? "The controller did not accept the PIN." : "The controller's PIN is set.";
        return recoveryCode;
    }

    /// <summary>
    /// The graph's CAN TX trigger/enable change. Offline it changes only the configuration, as
    /// the graph does without this action.
    /// </summary>
    private async Task<bool> SetCustomCanTxStateAsync(int messageIndex, byte txTrigger, bool enabled)
    {
        if (IsControllerConnected && !await _controller!.Link.SetCustomCanTxStateAsync(messageIndex, txTrigger, enabled))
            return false;
        foreach (DataStructures settings in new[] { Configuration, _controllerConfiguration })
        {
            settings.CustomCanMessagesStaticData[messageIndex].TxTrigger = txTrigger;
            settings.CustomCanMessagesStaticData[messageIndex].IsEnabled = enabled;
        }
        _controllerConfigurationText = GetControllerText(_controllerConfiguration);
        return true;
    }

    private bool SetCustomCanTxMode(int messageIndex, bool periodic, ushort timeoutMs)
    {
        if (IsControllerConnected && !_controller!.Link.SetCustomCanTxMode(messageIndex, periodic, timeoutMs))
            return false;
        foreach (DataStructures settings in new[] { Configuration, _controllerConfiguration })
        {
            settings.CustomCanMessagesStaticData[messageIndex].IsPeriodic = periodic;
            settings.CustomCanMessagesStaticData[messageIndex].TimeoutMs = timeoutMs;
        }
        _controllerConfigurationText = GetControllerText(_controllerConfiguration);
        return true;
    }

    private void RefreshControllerMismatch()
    {
        bool differs = IsControllerConnected && GetControllerText(Configuration) != _controllerConfigurationText;
        HasIoFlowControllerMismatchWarning = differs;
        IoFlowControllerMismatchWarning = differs ? ControllerMismatchText : string.Empty;
    }

    /// <summary>What the controller stores of a configuration: no signal names, no graph.</summary>
    private static string GetControllerText(DataStructures settings) =>
        ConfigFileSerializer.SerializeSettings(settings, null, includeCustomCanMetadata: false);
}
