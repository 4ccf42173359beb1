using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Cortex.Stubs;
using Cortex.ViewModels;
using Cortex.Views;

namespace Cortex;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var splash = new SplashWindow();
            desktop.MainWindow = splash;
            splash.Show();
            Dispatcher.UIThread.Post(async () =>
            {
                var mainWindow = await ShowMainWindowAsync(splash);
                desktop.MainWindow = mainWindow;
                await mainWindow.ConnectControllerAsync();
            });
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Reports progress on the splash while the main view model (unless given) and window are
    /// created, then shows the main window and closes the splash.
    /// </summary>
    public static async Task<MainWindow> ShowMainWindowAsync(SplashWindow splash, MainWindowViewModel? viewModel = null)
    {
        splash.SetProgress(10, "Loading configuration...");
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        // No other controller is reachable, so the start connects to the stand-in.
        viewModel ??= new MainWindowViewModel { ControllerLink = new ControllerStandIn() };

        splash.SetProgress(60, "Opening main window...");
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        var mainWindow = new MainWindow { DataContext = viewModel };

        splash.SetProgress(100, "Ready");
        mainWindow.Show();
        splash.Close();
        return mainWindow;
    }
}
