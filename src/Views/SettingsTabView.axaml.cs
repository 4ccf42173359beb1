/*
 * Code-behind for a settings view built around a tab control. It loads the XAML, selects the IO
 * Flow tab at start, and switches to the CAN Messages tab when the bound main-window view model
 * raises its navigation event. One field tracks the subscribed view model, so each DataContext
 * change detaches from the previous one before attaching to the new one. Static helpers build text
 * blocks bound to a named property of the current data item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Cortex.ViewModels;
using System;

namespace Cortex.Views;

public partial class SettingsTabView : UserControl
{
    /// <summary>
    /// The view model whose event currently holds this view's handler, kept so the handler can be
    /// removed later; null when DataContext is not a MainWindowViewModel.
    /// </summary>
    private MainWindowViewModel? _subscribedViewModel;

    public SettingsTabView()
    {
        AvaloniaXamlLoader.Load(this);

        // Initialize to IO Flow tab
        var settingsTabs = this.FindControl<TabControl>("SettingsTabs");
        var ioFlowTab = this.FindControl<TabItem>("IoFlowTab");
        // The null-forgiving access means a missing SettingsTabs control throws during
        // construction, unlike the checked lookup in the navigation handler.
        settingsTabs!.SelectedItem = ioFlowTab;

        // Subscribe to ViewModel navigation events when DataContext changes
        DataContextChanged += (_, _) => UpdateViewModelSubscription();
    }

    private void UpdateViewModelSubscription()
    {
        // Unsubscribe from old ViewModel
        if (_subscribedViewModel != null)
        {
            // Detaching first stops a replaced view model from still switching this view's tabs.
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

        // Both lookups are checked, so a missing control makes navigation a no-op.
        if (settingsTabs != null && canMessagesTab != null)
        {
            settingsTabs.SelectedItem = canMessagesTab;
        }
    }

    private static TextBlock CreateBoundText(string path)
    {
        // The ! indexer attaches a Binding to TextProperty, resolved against the TextBlock's
        // DataContext, such as the item being templated.
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(path),
        };
    }

    private static Control BuildNameTemplate()
    {
        return CreateBoundText("Name");
    }

    private static Control BuildNameWithDescriptionTemplate()
    {
        var panel = new StackPanel();
        // Name is stacked above Description in the panel's default vertical layout.
        panel.Children.Add(CreateBoundText("Name"));
        panel.Children.Add(CreateBoundText("Description"));
        return panel;
    }

    private static Control BuildHeaderTemplate()
    {
        return CreateBoundText("Header");
    }

    private static Control BuildFirstDisplayNameTemplate()
    {
        return CreateBoundText("DisplayName");
    }

    private static Control BuildSecondDisplayNameTemplate()
    {
        return CreateBoundText("DisplayName");
    }

    private static Control BuildThirdDisplayNameTemplate()
    {
        return CreateBoundText("DisplayName");
    }

    private static Control BuildFourthDisplayNameTemplate()
    {
        return CreateBoundText("DisplayName");
    }

    private static Control BuildFifthDisplayNameTemplate()
    {
        return CreateBoundText("DisplayName");
    }

    private static Control BuildSixthDisplayNameTemplate()
    {
        return CreateBoundText("DisplayName");
    }
}
