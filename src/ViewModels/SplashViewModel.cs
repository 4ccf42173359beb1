using CommunityToolkit.Mvvm.ComponentModel;
using Cortex.Views;

namespace Cortex.ViewModels;

public partial class SplashViewModel : ViewModelBase
{
    [ObservableProperty]
    private double _progressValue;

    [ObservableProperty]
    private string _progressStatus = string.Empty;

    public string VersionText { get; } = AboutWindow.GetVersionText();
}
