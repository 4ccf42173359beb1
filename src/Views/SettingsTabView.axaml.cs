using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Cortex.ViewModels;
using System;

namespace Cortex.Views;

public partial class SettingsTabView : UserControl
{
    /// <summary>
    /// Kept separately because DataContext already holds the new value when the change fires, so
    /// the old view model is reachable only here.
    /// </summary>
    private MainWindowViewModel? _subscribedViewModel;

    public SettingsTabView()
    {
        AvaloniaXamlLoader.Load(this);

        // Initialize to IO Flow tab
        var settingsTabs = this.FindControl<TabControl>("SettingsTabs");
        var ioFlowTab = this.FindControl<TabItem>("IoFlowTab");
        settingsTabs!.SelectedItem = ioFlowTab;

        // Subscribe to ViewModel navigation events when DataContext changes
        DataContextChanged += (_, _) => UpdateViewModelSubscription();
    }

    private void UpdateViewModelSubscription()
    {
        // Unsubscribe from old ViewModel
        if (_subscribedViewModel != null)
        {
            // Without this, a replaced view model would still switch this view's tab and keep the
            // view referenced.
            _subscribedViewModel.CanMessagesNavigationRequested -= ViewModel_CanMessagesNavigationRequested;
        }

        // Subscribe to new ViewModel
        _subscribedViewModel = DataContext as MainWindowViewModel;
        if (_subscribedViewModel != null)
        {
            _subscribedViewModel.CanMessagesNavigationRequested += ViewModel_CanMessagesNavigationRequested;
        }
    }

    private void ViewModel_CanMessagesNavigationRequested(object? sender, EventArgs e)
    {
        // Navigate to CAN Messages tab
        var settingsTabs = this.FindControl<TabControl>("SettingsTabs");
        var canMessagesTab = this.FindControl<TabItem>("CanMessagesTab");

        // Either lookup may return null, and then the current tab stays selected.
        if (settingsTabs != null && canMessagesTab != null)
        {
            settingsTabs.SelectedItem = canMessagesTab;
        }
    }
}
