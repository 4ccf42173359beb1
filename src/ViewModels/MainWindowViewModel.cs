using Cortex.Services;

namespace Cortex.ViewModels;

/// <summary>
/// The main window's view model, and the DataContext of its tabs (ConnectorTabView, SettingsTabView,
/// CanMessagesTabView, IoFlowTabView).
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <param name="ioFlowGraphStore">Where the I/O Flow layout is kept; the store's default path
    /// unless given.</param>
    public MainWindowViewModel(IoFlowGraphStore? ioFlowGraphStore = null)
    {
        _ioFlowGraphStore = ioFlowGraphStore ?? new IoFlowGraphStore();
        RebuildFromData();
    }
}
