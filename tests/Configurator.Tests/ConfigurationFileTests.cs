/*
 * Drives MainWindowViewModel, and in some tests a shown MainWindow, through opening, saving,
 * failing to load and restoring configurations, then checks both the configuration and the
 * connector pin texts built from it. xUnit builds a new instance of the class for each test, so
 * each test gets its own temporary folder for written files, the I/O Flow layout and backups, and
 * Dispose deletes it. Files are made with ConfigFileSerializer.SerializeSettings and written by
 * WriteFile before OpenConfiguration reads them back. UI tests raise Click events directly and
 * then run the dispatcher's queued jobs, so dialog results are applied before the assertions run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Cortex.Controls;
using Cortex.Models;
using Cortex.Services;
using Cortex.ViewModels;
using Cortex.Views;
using Xunit;

namespace Configurator.Tests;

/// <summary>
/// The main window's configuration jobs: open and save a configuration file, a file that fails to
/// load, restoring a backup, and the Connector tab's pins following the data.
/// </summary>
public sealed class ConfigurationFileTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory adds a random suffix to the prefix, so test instances never share a
    /// folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("cortex-config-").FullName;

    /// <summary>
    /// Recursive delete, because tests leave .pdm files, the layout file and backup files in the
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    // The I/O Flow layout goes to the test's own folder, not the user's.
    private MainWindowViewModel NewWindow() => new(new IoFlowGraphStore(Path.Combine(_folder, "ioflow-graph.json")));

    /// <summary>
    /// Overwrites any earlier file of the same name and returns the full path, ready to pass to
    /// OpenConfiguration.
    /// </summary>
    private string WriteFile(string name, string content)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllText(path, content);
        return path;
    }

    [AvaloniaFact]
    public void OpeningAFileLoadsItAndTheConnectorPinsFollow()
    {
        // The first output and the first analogue input get the types whose pin texts are asserted
        // after the file is opened.
        var source = new DataStructures();
        source.ChannelsStaticData[0].ChanType = OutputChannel.ChannelType.PWM;
        source.AnalogueInputsStaticData[0].ChanType = AnalogueInput.AnalogueChannelType.NTC;
        var vm = NewWindow();

        // OpenConfiguration returns true only when the file was parsed and applied.
        Assert.True(vm.OpenConfiguration(WriteFile("a.pdm", ConfigFileSerializer.SerializeSettings(source))));

        Assert.Equal(OutputChannel.ChannelType.PWM, vm.Configuration.ChannelsStaticData[0].ChanType);
        // Output 1 is pin 24, analogue input 1 pin 25.
        Assert.Equal("PWM output", vm.ConnectorPins.Single(pin => pin.PinNumber == 24).ConfiguredType);
        Assert.Equal("NTC sensor input", vm.ConnectorPins.Single(pin => pin.PinNumber == 25).ConfiguredType);
        // The connector has 35 pins whatever the loaded data holds.
        Assert.Equal(35, vm.ConnectorPins.Count);
        // The legend's order is part of what is checked, not only its entries.
        Assert.Equal(
            ["Output", "Digital input", "Analogue input", "Ignition", "CAN L", "CAN H", "5V ref", "Ground"],
            vm.ConnectorLegendItems.Select(item => item.Text));
        // The status names the file only, not the temporary folder path.
        Assert.Equal("Opened a.pdm.", vm.StatusMessage);
    }

    [AvaloniaFact]
    public void ASavedFileReadsBackIntoAnotherWindow()
    {
        var vm = NewWindow();
        var channel = vm.Configuration.ChannelsStaticData[2];
        channel.Name = ['F', 'a', 'n'];
        // An input pin on a MATH channel is cleared when the I/O Flow graph reloads, so this one is digital.
        channel.ChanType = OutputChannel.ChannelType.Digital;
        // Index 3 is the fourth digital input, which the pin summary at the end shows as "DIN 4".
        channel.InputControlPin = InputPinCatalog.DIChannelInputPins[3];
        // Math fields are set on a digital channel to show that the file keeps them even when the
        // channel type does not use them.
        channel.MathRuleCount = 2;
        channel.MathRootRule = 1;
        channel.MathFollowChannel = 5;
        channel.MathRules[1].Operation = (byte)OutputChannel.MathOperation.GREATER_THAN;
        channel.MathRules[1].OperandAType = (byte)OutputChannel.MathOperandType.CanSignal;
        channel.DelayedOffTime = 1500;
        vm.Configuration.AnalogueInputsStaticData[4].NtcBeta = 3950;
        // A 15-byte time zone rule is a length the serializer accepts; the rule tests show a
        // shorter one rejected.
        vm.Configuration.SystemParamsStaticData.TimeZoneRule = new byte[15];
        vm.Configuration.CellularParamsStaticData.APN = "internet";
        // The password is set only so the check on the written text can show it is left out of the
        // file.
        vm.Configuration.CellularParamsStaticData.APNPassword = "secret";
        string path = Path.Combine(_folder, "b.pdm");

        Assert.True(vm.SaveConfiguration(path));
        // A second window with its own view model proves the values come from the file, not from
        // shared state.
        var other = NewWindow();
        Assert.True(other.OpenConfiguration(path));

        // The APN is written and read back, while the password text never reaches the file.
        Assert.DoesNotContain("secret", File.ReadAllText(path));
        var read = other.Configuration.ChannelsStaticData[2];
        Assert.Equal("Fan", new string(read.Name));
        Assert.Equal((OutputChannel.ChannelType.Digital, channel.InputControlPin, (byte)2, (byte)1, (byte)5, 1500u),
            (read.ChanType, read.InputControlPin, read.MathRuleCount, read.MathRootRule, read.MathFollowChannel, read.DelayedOffTime));
        Assert.Equal((byte)OutputChannel.MathOperandType.CanSignal, read.MathRules[1].OperandAType);
        Assert.Equal(3950f, other.Configuration.AnalogueInputsStaticData[4].NtcBeta);
        Assert.Equal("internet", other.Configuration.CellularParamsStaticData.APN);
        // Pin 1 carries output channel index 2, the one renamed "Fan".
        Assert.Equal("Name: Fan; Control input: DIN 4", other.ConnectorPins.Single(pin => pin.PinNumber == 1).SettingsSummary);
    }

    /// <summary>
    /// The last case pairs a valid Channels section with an out-of-range system CAN ID; the whole
    /// file is refused, so the channel section is not applied either.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("{}", "Configuration file does not contain any recognized configuration sections.")]
    [InlineData("not json", "Failed to parse configuration file: ")]
    // One valid section beside an invalid one: nothing is applied.
    [InlineData("{\"Channels\":[{\"ChanType\":0}],\"SystemParameters\":{\"SystemDataCANID\":2048}}",
        "Failed to parse configuration file: Invalid system CAN ID.")]
    public void AFileThatFailsToLoadLeavesTheConfigurationAndShowsWhy(string content, string message)
    {
        var vm = NewWindow();
        // A value that differs from the file's lets the asserts show the failed load left the
        // configuration alone.
        vm.Configuration.ChannelsStaticData[0].ChanType = OutputChannel.ChannelType.PWM;

        Assert.False(vm.OpenConfiguration(WriteFile("bad.pdm", content)));

        // StartsWith, because parse errors carry the parser's own text after the fixed prefix.
        Assert.StartsWith(message, vm.StatusMessage);
        Assert.Equal(OutputChannel.ChannelType.PWM, vm.Configuration.ChannelsStaticData[0].ChanType);
        // The pin texts keep matching the untouched configuration, so they are not rebuilt from
        // the rejected file.
        Assert.Equal("PWM output", vm.ConnectorPins.Single(pin => pin.PinNumber == 24).ConfiguredType);
    }

    [AvaloniaFact]
    public void FileRestoreBackupStagesTheChosenBackup()
    {
        var store = new ConfigurationBackupStore(_folder);
        var source = new DataStructures();
        source.ChannelsStaticData[13].ChanType = OutputChannel.ChannelType.Intermittent;
        // One backup is stored before the window exists; it becomes the only entry the dialog
        // lists.
        Assert.True(store.TryCreateBackup(ConfigFileSerializer.SerializeSettings(source), out _));
        // The restore menu works through BackupStore, so it is set in the initializer before the
        // window is shown.
        var vm = new MainWindowViewModel(new IoFlowGraphStore(Path.Combine(_folder, "ioflow-graph.json"))) { BackupStore = store };
        var main = new MainWindow { DataContext = vm };
        main.Show();

        main.FindControl<MenuItem>("RestoreBackupMenuItem")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The dialog is owned by the main window and is the only owned window.
        var dialog = Assert.IsType<ConfigurationBackupDialogWindow>(Assert.Single(main.OwnedWindows));
        Assert.Contains(dialog.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == store.GetBackups()[0].TimeText);
        dialog.FindControl<Button>("RestoreButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Restoring finishes on queued UI jobs; without RunJobs the configuration would not yet be
        // replaced.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(OutputChannel.ChannelType.Intermittent, vm.Configuration.ChannelsStaticData[13].ChanType);
        // Pin 35 carries output channel index 13, the one changed in the backup.
        Assert.Equal("Intermittent output", vm.ConnectorPins.Single(pin => pin.PinNumber == 35).ConfiguredType);
        Assert.StartsWith("Restored the backup of ", main.FindControl<TextBlock>("StatusLine")!.Text);
        // An entry whose relative path leaves the backup folder is refused; the status shows the
        // ArgumentException message with its parameter name.
        Assert.False(vm.RestoreBackup(new ConfigurationBackupEntry("../elsewhere.pdm", DateTimeOffset.UtcNow)));
        Assert.Equal("Could not read the backup: The selected configuration backup is invalid. (Parameter 'backup')", vm.StatusMessage);
    }

    [AvaloniaFact]
    public void TheConnectorTabDrawsThePinsOfTheWindow()
    {
        var vm = NewWindow();
        var main = new MainWindow { DataContext = vm };
        main.Show();

        var diagram = main.GetVisualDescendants().OfType<ConnectorDiagramControl>().Single();
        // Diagram and data grid both show the very collection instance the view model owns, not
        // copies.
        Assert.Same(vm.ConnectorPins, diagram.Pins);
        Assert.Same(vm.ConnectorPins, main.GetVisualDescendants().OfType<DataGrid>().Single().ItemsSource);
        // Pin 18 sits at the view's horizontal centre, 16.9 units below its vertical centre.
        var size = diagram.Bounds.Size;
        // The view is scaled uniformly to fit the control; for example, bounds twice the view's
        // size in both directions give a scale of 2, so pin 18 is hit 33.8 units below the centre.
        double scale = Math.Min(size.Width / ConnectorPinCatalog.ViewWidth, size.Height / ConnectorPinCatalog.ViewHeight);
        Assert.Equal(18, diagram.HitTestPin(new Point(size.Width / 2, size.Height / 2 + 16.9 * scale))?.PinNumber);
        // The exact centre of the view lies on no pin.
        Assert.Null(diagram.HitTestPin(new Point(size.Width / 2, size.Height / 2)));
    }

    [AvaloniaFact]
    public void ConnectorPinsShowTheLiveDataAndAreReplacedWithIt()
    {
        var vm = NewWindow();
        // The item is kept so the test can watch it after LiveData is replaced.
        var output1 = vm.ConnectorPins.Single(pin => pin.PinNumber == 24);
        var live = vm.LiveData.ChannelsLiveData[0];
        live.CurrentValue = 2.34f;
        live.PWMSetDuty = 40;
        vm.LiveData.DigitalInputsLiveData[7].LiveElectricalState = true;

        // 2.34 A shows with one decimal as 2.3, and the duty of 40 as 40%.
        Assert.Equal(("Active", "2.3 A / 40%"), (output1.ActiveState, output1.LiveValue));
        // Pin 21 follows digital input index 7, set high above.
        Assert.Equal("High", vm.ConnectorPins.Single(pin => pin.PinNumber == 21).ActiveState);

        // Replacing LiveData rebuilds the connector pin items against the new object.
        vm.LiveData = new DataStructures();
        live.CurrentValue = 0;
        // The replaced items no longer follow the old data; the new ones show the new data.
        Assert.Equal("2.3 A / 40%", output1.LiveValue);
        // The item found now is the newly built one, reading the fresh data's zero current and
        // duty.
        Assert.Equal("0.0 A / 0%", vm.ConnectorPins.Single(pin => pin.PinNumber == 24).LiveValue);
    }
}
