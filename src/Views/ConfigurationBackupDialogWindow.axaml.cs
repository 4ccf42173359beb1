using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cortex.Models;

namespace Cortex.Views;

/// <summary>
/// Modal dialog for selecting a locally saved configuration backup.
/// </summary>
public partial class ConfigurationBackupDialogWindow : Window
{
    private readonly ListBox _backupList;
    private readonly Button _restoreButton;

    /// <summary>
    /// Creates an empty dialog for XAML design support.
    /// </summary>
    public ConfigurationBackupDialogWindow()
        : this([])
    {
    }

    /// <summary>
    /// Creates a dialog for saved configuration backups.
    /// </summary>
    /// <param name="backups">Backups ordered with the newest first.</param>
    public ConfigurationBackupDialogWindow(IReadOnlyList<ConfigurationBackupEntry> backups)
    {
        InitializeComponent();
        // Assigned before DataContext because Backups raises no change notification for the
        // ItemsSource binding.
        Backups = backups;
        DataContext = this;
        _backupList = this.FindControl<ListBox>("BackupList")
            ?? throw new System.InvalidOperationException("The configuration backup list was not found.");
        _restoreButton = this.FindControl<Button>("RestoreButton")
            ?? throw new System.InvalidOperationException("The configuration backup restore button was not found.");
        // Preselects the first entry, which is the newest given the expected order. With no
        // backups nothing is selected and Restore stays disabled.
        _backupList.SelectedItem = backups.FirstOrDefault();
        // Called directly because an empty list raises no selection change to set the button
        // state.
        UpdateRestoreButton();
    }

    /// <summary>
    /// Saved backups ordered with the newest first.
    /// </summary>
    public IReadOnlyList<ConfigurationBackupEntry> Backups { get; }

    private void OnBackupSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateRestoreButton();
    }

    private void OnRestoreClick(object? sender, RoutedEventArgs e)
    {
        if (_backupList.SelectedItem is ConfigurationBackupEntry backup)
            Close(backup);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        // A null result means the user made no choice.
        Close(null);
    }

    private void UpdateRestoreButton()
    {
        _restoreButton.IsEnabled = _backupList.SelectedItem is ConfigurationBackupEntry;
    }
}
