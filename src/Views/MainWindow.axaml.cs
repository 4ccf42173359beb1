using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Cortex.Models;
using Cortex.ViewModels;

namespace Cortex.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The view model's dialogs (the I/O Flow confirmations) open over this window.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel viewModel)
                viewModel.DialogOwner = this;
        };
    }

    private async void OnAboutClick(object? sender, RoutedEventArgs e) => await new AboutWindow().ShowDialog(this);

    /// <summary>
    /// Configuration files use the same .pdm extension as the local backups.
    /// </summary>
    private static readonly FilePickerFileType ConfigurationFileType = new("Cortex configuration") { Patterns = ["*.pdm"] };

    private MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext!;

    private async void OnOpenConfigurationClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open configuration",
            FileTypeFilter = [ConfigurationFileType]
        });
        if (files.FirstOrDefault()?.TryGetLocalPath() is string path)
            ViewModel.OpenConfiguration(path);
    }

    private async void OnSaveConfigurationClick(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save configuration as",
            DefaultExtension = "pdm",
            SuggestedFileName = "configuration.pdm",
            FileTypeChoices = [ConfigurationFileType]
        });
        if (file?.TryGetLocalPath() is string path)
            ViewModel.SaveConfiguration(path);
    }

    private async void OnRestoreBackupClick(object? sender, RoutedEventArgs e)
    {
        var entry = await new ConfigurationBackupDialogWindow(ViewModel.BackupStore.GetBackups())
            .ShowDialog<ConfigurationBackupEntry?>(this);
        if (entry != null)
            ViewModel.RestoreBackup(entry);
    }
}
