/*
 * Checks startup and the About dialog headlessly. The first test records each splash progress
 * value together with the splash's visibility. It then awaits App.ShowMainWindowAsync with a view
 * model whose stores point at a random temporary folder. The second test raises the About menu
 * item's click and closes the owned AboutWindow through its view model's command.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Cortex;
using Cortex.Services;
using Cortex.ViewModels;
using Cortex.Views;
using Xunit;

namespace Configurator.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Start_reports_progress_on_the_splash_then_shows_the_main_window()
    {
        var splash = new SplashWindow();
        var splashState = (SplashViewModel)splash.DataContext!;
        var seen = new List<(double Value, bool SplashVisible)>();
        // Stores each ProgressValue change together with whether the splash was still visible at
        // that moment.
        splashState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SplashViewModel.ProgressValue))
                seen.Add((splashState.ProgressValue, splash.IsVisible));
        };
        splash.Show();
        // The window's stores point into the temporary folder, not the user's ~/.config or ~/.local/share.
        var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var state = new MainWindowViewModel(new IoFlowGraphStore(Path.Combine(folder, "ioflow-graph.json")))
        {
            BackupStore = new ConfigurationBackupStore(folder)
        };

        MainWindow main = await App.ShowMainWindowAsync(splash, state);

        // Progress must arrive as 10, 60 and then 100, all while the splash is shown. The splash
        // must be hidden only after that.
        Assert.Equal([(10d, true), (60d, true), (100d, true)], seen);
        Assert.StartsWith("Version ", splashState.VersionText);
        Assert.False(splash.IsVisible);
        Assert.True(main.IsVisible);
        Assert.Same(state, main.DataContext);
    }

    [AvaloniaFact]
    public void Help_About_shows_the_version_and_closes()
    {
        // The I/O Flow layout store points into the temporary folder, not the user's ~/.config.
        var layout = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "ioflow-graph.json");
        var main = new MainWindow { DataContext = new MainWindowViewModel(new IoFlowGraphStore(layout)) };
        main.Show();

        main.FindControl<MenuItem>("AboutMenuItem")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        // The About window must be the main window's only owned window, and it must leave
        // OwnedWindows once it is closed.
        var about = Assert.IsType<AboutWindow>(Assert.Single(main.OwnedWindows));
        var state = (AboutWindowViewModel)about.DataContext!;
        Assert.Matches(@"^Version \d", state.VersionText);
        Assert.Contains(about.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == state.VersionText);

        state.CloseCommand.Execute(null);

        Assert.False(about.IsVisible);
        Assert.Empty(main.OwnedWindows);
    }
}
