/*
 * Runs the main window's controller jobs against ControllerStandIn, whose Stored data, Revision
 * and input and load arrays are read and set directly. Each window made by NewWindow links to the
 * same _controller and the same backup folder, so PINs, saved data and backups carry from one
 * window to the next within a test. A ManualClock drives the controller's time, so PIN retry waits
 * pass only when a test calls Advance. Configurations are compared as serialized text with the
 * Custom CAN metadata left out.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Cortex.Models;
using Cortex.Services;
using Cortex.Services.Serial;
using Cortex.Stubs;
using Cortex.ViewModels;
using Cortex.ViewModels.IoFlow;
using Cortex.Views;
using Xunit;

namespace Configurator.Tests;

/// <summary>
/// The main window's controller jobs against the controller stand-in: connect and unlock, read,
/// save with its backup, PIN and recovery, live values, CAN TX changes, the mismatch warning.
/// </summary>
public sealed class ControllerTests : IDisposable
{
    /// <summary>
    /// One folder per test instance holds the layout, the backups and the controller's own file,
    /// and Dispose removes them.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("cortex-controller-").FullName;
    /// <summary>
    /// Starts at the Unix epoch and never moves on its own.
    /// </summary>
    private readonly ManualClock _clock = new();
    /// <summary>
    /// Shared by every window of a test, so a PIN set through one window locks the next.
    /// </summary>
    private readonly ControllerStandIn _controller;

    public ControllerTests() => _controller = new ControllerStandIn(_clock, Path.Combine(_folder, "controller-stand-in.json"));

    public void Dispose() => Directory.Delete(_folder, true);

    private MainWindowViewModel NewWindow() =>
        new(new IoFlowGraphStore(Path.Combine(_folder, "layout.json")))
        {
            ControllerLink = _controller,
            BackupStore = new ConfigurationBackupStore(_folder)
        };

    /// <summary>
    /// Precondition: no PIN is set yet, otherwise the connection stays locked and the assert fails.
    /// </summary>
    private async Task<MainWindowViewModel> ConnectedWindowAsync()
    {
        MainWindowViewModel vm = NewWindow();
        Assert.False((await vm.ConnectControllerAsync()).IsLocked);
        return vm;
    }

    /// <summary>
    /// The null second argument and the dropped metadata make the text cover only what both sides
    /// are compared on.
    /// </summary>
    private static string ControllerText(DataStructures settings) =>
        ConfigFileSerializer.SerializeSettings(settings, null, includeCustomCanMetadata: false);

    /// <summary>
    /// The returned text is the recovery code; the null-forgiving operator assumes setting a PIN
    /// always yields one.
    /// </summary>
    private async Task<string> SetPinAsync(string pin) =>
        (await (await ConnectedWindowAsync()).SetControllerPinAsync(pin))!;

    [AvaloniaFact]
    public async Task StartReadsTheUnlockedControllersConfiguration()
    {
        // Changed on the controller before connecting, so reading it proves the window loaded the
        // controller's data.
        _controller.Stored.ChannelsStaticData[0].ChanType = OutputChannel.ChannelType.PWM;

        MainWindowViewModel vm = await ConnectedWindowAsync();

        Assert.True(vm.IsControllerConnected);
        Assert.Equal(ControllerText(_controller.Stored), ControllerText(vm.Configuration));
        // Multiplex ranges are read too, so the bank is not left in the unread state that backups
        // refuse.
        Assert.NotNull(vm.Configuration.CustomCanMuxRangesStatic);
        Assert.Equal(OutputChannel.ChannelType.PWM, vm.IoFlowGraph.ControllerChannels![0].ChanType);
        Assert.Equal(OutputChannel.ChannelType.PWM,
            vm.IoFlowGraph.OutputNodes.Single(node => node.ChannelNumber == 1).Channel.ChanType);
        Assert.Equal("PWM output", vm.ConnectorPins.Single(pin => pin.PinNumber == 24).ConfiguredType);
        // A freshly read configuration matches the controller, so no warning shows.
        Assert.False(vm.HasIoFlowControllerMismatchWarning);
    }

    [AvaloniaFact]
    public async Task TheWindowAsksAgainWithTheControllersMessageAfterAWrongPinThenConnects()
    {
        // A first window sets the PIN, so the window under test meets a locked controller.
        await SetPinAsync("1234");
        MainWindowViewModel vm = NewWindow();
        var main = new MainWindow { DataContext = vm };
        main.Show();

        // Not awaited yet: the PIN dialog must open and be answered before connecting can finish.
        Task connecting = main.ConnectControllerAsync();
        EnterPin(main, "0000");
        var again = Assert.IsType<PinUnlockDialogWindow>(Assert.Single(main.OwnedWindows));
        Assert.Equal("Wrong PIN.", again.FindControl<TextBlock>("StatusText")!.Text);
        // After one wrong PIN the controller asks for a one-second wait.
        Assert.Equal("Retry after 1 seconds.", again.FindControl<TextBlock>("RetryText")!.Text);
        // Without moving the clock past the wait, the correct PIN would also be refused.
        _clock.Advance(TimeSpan.FromSeconds(1));
        EnterPin(main, "1234");
        await connecting;

        Assert.Empty(main.OwnedWindows);
        Assert.True(vm.IsControllerConnected);
    }

    /// <summary>
    /// The PIN must have at least four characters; each one goes into its own box, PinBox1 to
    /// PinBox4.
    /// </summary>
    private static void EnterPin(MainWindow main, string pin)
    {
        var dialog = Assert.IsType<PinUnlockDialogWindow>(Assert.Single(main.OwnedWindows));
        for (int i = 0; i < 4; i++)
            dialog.FindControl<TextBox>($"PinBox{i + 1}")!.Text = pin[i].ToString();
        dialog.FindControl<Button>("UnlockButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The unlock result is handled in queued UI jobs, so they are run before the next check.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task TheRecoveryCodeFromSetPinRecoversTheControllerWithANewPinAndCode()
    {
        string recoveryCode = await SetPinAsync("1234");
        MainWindowViewModel vm = NewWindow();
        await vm.ConnectControllerAsync();

        // The third value is the recovery code and the fourth the new PIN; a wrong code keeps the
        // lock and gives no new code.
        ControllerLockStatus status = await vm.UnlockControllerAsync(new PinUnlockDialogResult(true, "", "WRONG-KEY", "5678"));
        Assert.True(status.IsLocked);
        Assert.Null(status.RecoveryCode);

        // A failed attempt starts a one-second wait, so the clock is moved before the next try.
        _clock.Advance(TimeSpan.FromSeconds(1));
        status = await vm.UnlockControllerAsync(new PinUnlockDialogResult(true, "", recoveryCode, "5678"));

        Assert.False(status.IsLocked);
        Assert.True(vm.IsControllerConnected);
        Assert.False(string.IsNullOrEmpty(status.RecoveryCode));
        // Each recovery issues a fresh code, so the old one is spent.
        Assert.NotEqual(recoveryCode, status.RecoveryCode);
        MainWindowViewModel next = NewWindow();
        // The new PIN persists on the controller, so a later window is locked and opens with 5678.
        Assert.True((await next.ConnectControllerAsync()).IsLocked);
        Assert.False((await next.UnlockControllerAsync(new PinUnlockDialogResult(true, "5678"))).IsLocked);
    }

    [AvaloniaFact]
    public async Task SaveToControllerStoresTheConfigurationAndMakesABackup()
    {
        MainWindowViewModel vm = await ConnectedWindowAsync();
        var outcomes = new List<bool>();
        // Records every save outcome, to show exactly one success is reported.
        vm.ConfigurationSaveCompleted += (_, e) => outcomes.Add(e.Succeeded);
        vm.Configuration.ChannelsStaticData[4].ChanType = OutputChannel.ChannelType.PWM;
        vm.Configuration.ChannelsStaticData[4].PWMSetDuty = 40;
        CustomCanMessage message = vm.Configuration.CustomCanMessagesStaticData[7];
        (message.Id, message.Dlc, message.IsEnabled, message.IsTx, message.TxTrigger) = (0x321, 8, true, true, 3);
        vm.Configuration.CustomCanSignalsStaticData[2].MessageIndex = 7;
        vm.Configuration.CustomCanSignalsStaticData[2].Factor = 0.5f;
        uint revision = _controller.Revision;

        Assert.True(await vm.SaveToControllerAsync());

        Assert.Equal([true], outcomes);
        // One save raises the controller's revision by exactly one.
        Assert.Equal(revision + 1, _controller.Revision);
        Assert.Equal(ControllerText(vm.Configuration), ControllerText(_controller.Stored));
        Assert.Equal(0x321u, _controller.Stored.CustomCanMessagesStaticData[7].Id);
        // The backup holds the saved configuration, read back here with the serializer.
        ConfigurationBackupEntry backup = Assert.Single(vm.BackupStore.GetBackups());
        Assert.True(ConfigFileSerializer.TryDeserialize(vm.BackupStore.ReadBackup(backup), out var snapshot, out _));
        Assert.Equal((byte?)40, snapshot!.Channels![4].PWMSetDuty);
        Assert.Equal("Saved to the controller; a backup was made.", vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task AStaleRevisionIsRefusedAndTheSaveFails()
    {
        // Both windows read the same revision, so whichever saves second is stale.
        MainWindowViewModel first = await ConnectedWindowAsync();
        MainWindowViewModel stale = await ConnectedWindowAsync();
        var outcomes = new List<bool>();
        stale.ConfigurationSaveCompleted += (_, e) => outcomes.Add(e.Succeeded);
        Assert.True(await first.SaveToControllerAsync());
        string stored = ControllerText(_controller.Stored);
        uint revision = _controller.Revision;

        stale.Configuration.ChannelsStaticData[0].PWMSetDuty = 10;
        // The stale save is refused by revision and reported as failed through the event and the
        // status.
        Assert.False(await stale.SaveToControllerAsync());
        Assert.Equal([false], outcomes);
        Assert.Contains("revision", stale.StatusMessage);

        // The refused save leaves both the stored text and the revision untouched.
        Assert.Equal((stored, revision), (ControllerText(_controller.Stored), _controller.Revision));
        // Both windows share one backup folder, so a single backup means the refused save made
        // none.
        Assert.Single(first.BackupStore.GetBackups());
    }

    [AvaloniaFact]
    public async Task LiveValuesReachTheOutputNodeAndTheConnectorPins()
    {
        // Output channel 1 is driven by digital input 1, active high, currently high, with a 2.5 A
        // load.
        _controller.Stored.ChannelsStaticData[0].InputControlPin = InputPinCatalog.DIChannelInputPins[0];
        _controller.Stored.DigitalInputsStaticData[0].IsActiveHigh = true;
        _controller.DigitalInputLevels[0] = true;
        _controller.OutputLoadCurrents[0] = 2.5f;
        MainWindowViewModel vm = await ConnectedWindowAsync();

        // Live values arrive only on a refresh, not when connecting.
        await vm.RefreshLiveDataAsync();

        Assert.Equal("2.5 A", vm.IoFlowGraph.OutputNodes.Single(node => node.ChannelNumber == 1).LiveCurrentText);
        ConnectorPinDisplayItem output = vm.ConnectorPins.Single(pin => pin.PinNumber == 24);
        Assert.Equal(("Active", "2.5 A / 0%"), (output.ActiveState, output.LiveValue));
        // The pin is found by digital input number rather than pin number.
        Assert.Equal("High", vm.ConnectorPins.Single(pin => pin.DigitalInputNumber == 1).ActiveState);

        // With the input low the output is off, and the next refresh shows 0.0 A on the node and
        // the pin.
        _controller.DigitalInputLevels[0] = false;
        await vm.RefreshLiveDataAsync();
        Assert.Equal("0.0 A", vm.IoFlowGraph.OutputNodes.Single(node => node.ChannelNumber == 1).LiveCurrentText);
        Assert.Equal("0.0 A / 0%", output.LiveValue);
    }

    [AvaloniaFact]
    public async Task ACanTxTriggerChangeInTheGraphReachesTheController()
    {
        CustomCanMessage message = _controller.Stored.CustomCanMessagesStaticData[0];
        (message.Id, message.Dlc, message.IsTx, message.IsEnabled, message.TxTrigger) = (0x200, 8, true, true, 0);
        MainWindowViewModel vm = await ConnectedWindowAsync();
        CanTxNodeViewModel canTx = Assert.Single(vm.IoFlowGraph.CanTxNodes);

        // Wiring output 3 into the CAN TX node sets trigger 2 on the controller at once, without a
        // save.
        await vm.IoFlowGraph.ConnectNodes(vm.IoFlowGraph.OutputNodes.Single(node => node.ChannelNumber == 3), canTx);

        Assert.Equal(2, _controller.Stored.CustomCanMessagesStaticData[0].TxTrigger);
        Assert.Equal(2, vm.Configuration.CustomCanMessagesStaticData[0].TxTrigger);
        await vm.RefreshLiveDataAsync();
        // The controller and the window were changed together, so the refresh finds no mismatch.
        Assert.False(vm.HasIoFlowControllerMismatchWarning);
    }

    [AvaloniaFact]
    public async Task LiveValuesReachALogicRuleWiredToAnOutput()
    {
        MainWindowViewModel vm = await ConnectedWindowAsync();
        IoFlowGraphViewModel graph = vm.IoFlowGraph;
        // Adds digital input 1 and a standalone logic rule, then wires input to rule to output 2.
        graph.AddNextDigitalNodeCommand.Execute(null);
        graph.AddLogicNodeCommand.Execute(null);
        MathRuleNodeViewModel rule = graph.MathRuleNodes.Single();
        await graph.ConnectNodes(graph.DigitalNodes.Single(), rule);
        await graph.ConnectNodes(rule, graph.OutputNodes.Single(node => node.ChannelNumber == 2));
        // The rule turns channel index 1 into a MATH channel only on the controller after this
        // save.
        Assert.True(await vm.SaveToControllerAsync());

        await vm.RefreshLiveDataAsync();

        Assert.Equal(OutputChannel.ChannelType.MATH, _controller.Stored.ChannelsStaticData[1].ChanType);
        Assert.False(vm.HasIoFlowControllerMismatchWarning);
        // The refresh fills the rule node's live result once the controller runs the rule.
        Assert.True(rule.HasLiveResult);
    }

    [AvaloniaFact]
    public async Task TheMismatchWarningShowsAfterAnUnsavedEditAndClearsAfterSaving()
    {
        MainWindowViewModel vm = await ConnectedWindowAsync();
        // An edit that is not saved makes the window differ from the controller.
        vm.Configuration.ChannelsStaticData[1].CurrentThresholdHigh = 12;

        // The mismatch is found on a live refresh, not when the value is edited.
        await vm.RefreshLiveDataAsync();
        Assert.True(vm.HasIoFlowControllerMismatchWarning);
        Assert.NotEmpty(vm.IoFlowControllerMismatchWarning);

        // The save itself clears the warning, with no further refresh.
        Assert.True(await vm.SaveToControllerAsync());
        Assert.False(vm.HasIoFlowControllerMismatchWarning);
        Assert.Empty(vm.IoFlowControllerMismatchWarning);
    }

    /// <summary>
    /// Only GetUtcNow is overridden, so time-based checks see whatever Advance has set.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        private DateTimeOffset _now = DateTimeOffset.UnixEpoch;

        public override DateTimeOffset GetUtcNow() => _now;

        public void Advance(TimeSpan by) => _now += by;
    }
}
