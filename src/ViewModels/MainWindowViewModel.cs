namespace Cortex.ViewModels;

/// <summary>
/// The main window's view model, and the DataContext of its tabs (ConnectorTabView, SettingsTabView,
/// CanMessagesTabView, IoFlowTabView).
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    public MainWindowViewModel()
    {
        RebuildConnectorPins();
    }
}
