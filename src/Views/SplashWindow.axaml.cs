/*
 * Avalonia splash window whose SetProgress stores a progress value and status text on the view
 * model used as its DataContext.
 */
using Avalonia.Controls;
using Cortex.ViewModels;

namespace Cortex.Views;

public partial class SplashWindow : Window
{
    private readonly SplashViewModel splashState = new();

    public SplashWindow()
    {
        InitializeComponent();
        // Set after InitializeComponent, so the loaded controls get the same instance that
        // SetProgress later updates.
        DataContext = splashState;
    }

    public void SetProgress(double value, string status)
    {
        splashState.ProgressValue = value;
        splashState.ProgressStatus = status;
    }
}
