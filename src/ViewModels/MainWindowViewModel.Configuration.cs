using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Cortex.Models;
using Cortex.Services;

namespace Cortex.ViewModels;

/// <summary>
/// The configuration and live data the window shows, the Connector tab's pins and legend, and the
/// configuration file and backup jobs. The file jobs take paths so that the window's pickers and
/// dialogs only choose what to open.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>The local configuration backups (the default folder unless given).</summary>
    public ConfigurationBackupStore BackupStore { get; init; } = new();

    /// <summary>The configuration being edited: what files and backups load into and save from.</summary>
    [ObservableProperty]
    public partial DataStructures Configuration { get; set; } = new();

    /// <summary>The controller's live data.</summary>
    [ObservableProperty]
    public partial DataStructures LiveData { get; set; } = new();

    [ObservableProperty]
    public partial IReadOnlyList<ConnectorPinDisplayItem> ConnectorPins { get; private set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<ConnectorLegendItem> ConnectorLegendItems { get; private set; } = [];

    /// <summary>The window's status line: the outcome of the last file or backup job.</summary>
    [ObservableProperty]
    public partial string StatusMessage { get; private set; } = string.Empty;

    partial void OnConfigurationChanged(DataStructures value) => RebuildFromData();

    partial void OnLiveDataChanged(DataStructures value) => RebuildFromData();

    /// <summary>
    /// The connector pins and the I/O Flow graph over the configuration and live data; built again
    /// when either is replaced.
    /// </summary>
    private void RebuildFromData()
    {
        RebuildConnectorPins();
        IoFlowGraph = CreateIoFlowGraph();
    }

    /// <summary>
    /// One item per catalog pin, attached to its channel or input in the configuration and the
    /// live data; the items it replaces are disposed. The legend has one chip per role, in the
    /// colours the pins use.
    /// </summary>
    private void RebuildConnectorPins()
    {
        static T? At<T>(IList<T> items, int? number) where T : class =>
            number is int n && n >= 1 && n <= items.Count ? items[n - 1] : null;

        var oldPins = ConnectorPins;
        ConnectorPins = ConnectorPinCatalog.Pins.Select(definition =>
        {
            var pin = new ConnectorPinDisplayItem(definition);
            pin.AttachSources(
                At(Configuration.ChannelsStaticData, definition.OutputChannelNumber),
                At(LiveData.ChannelsLiveData, definition.OutputChannelNumber),
                At(Configuration.DigitalInputsStaticData, definition.DigitalInputNumber),
                At(LiveData.DigitalInputsLiveData, definition.DigitalInputNumber),
                At(Configuration.AnalogueInputsStaticData, definition.AnalogueInputNumber),
                At(LiveData.AnalogueInputsLiveData, definition.AnalogueInputNumber));
            return pin;
        }).ToList();
        foreach (var pin in oldPins)
            pin.Dispose();

        ConnectorLegendItems = ConnectorPins
            .GroupBy(pin => pin.Role)
            .OrderBy(group => group.Key)
            .Select(group => new ConnectorLegendItem
            {
                Text = group.First().RoleText,
                Background = group.First().BadgeBrush,
                Foreground = group.First().PinTextBrush
            })
            .ToList();
    }

    /// <summary>
    /// Reads a configuration file into the configuration. A file that does not load leaves the
    /// configuration as it was; its message goes to the status line.
    /// </summary>
    public bool OpenConfiguration(string path)
    {
        string json;
        try
        {
            json = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = $"Could not read {Path.GetFileName(path)}: {ex.Message}";
            return false;
        }

        if (!ApplyConfigurationJson(json))
            return false;
        StatusMessage = $"Opened {Path.GetFileName(path)}.";
        return true;
    }

    /// <summary>
    /// Writes the configuration to a file.
    /// </summary>
    public bool SaveConfiguration(string path)
    {
        try
        {
            File.WriteAllText(path, ConfigFileSerializer.SerializeSettings(Configuration, CreateIoFlowGraphConfigSnapshot()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = $"Could not save {Path.GetFileName(path)}: {ex.Message}";
            return false;
        }

        StatusMessage = $"Saved {Path.GetFileName(path)}.";
        return true;
    }

    /// <summary>
    /// Stages a backup's settings in the configuration; nothing is sent to the controller.
    /// </summary>
    public bool RestoreBackup(ConfigurationBackupEntry entry)
    {
        string json;
        try
        {
            json = BackupStore.ReadBackup(entry);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            StatusMessage = $"Could not read the backup: {ex.Message}";
            return false;
        }

        if (!ApplyConfigurationJson(json))
            return false;
        StatusMessage = $"Restored the backup of {entry.DateText} {entry.TimeText}; it is not saved to the controller until you click Save to controller.";
        return true;
    }

    private bool ApplyConfigurationJson(string json)
    {
        if (!ConfigFileSerializer.TryDeserialize(json, out var snapshot, out var error))
        {
            StatusMessage = error ?? "The configuration could not be read.";
            return false;
        }

        try
        {
            ConfigFileSerializer.ApplySnapshot(Configuration, snapshot!);
        }
        catch (ArgumentException ex)
        {
            StatusMessage = ex.Message;
            return false;
        }

        ReloadIoFlowGraph(snapshot!.IoFlowGraph);

        return true;
    }
}
