/*
 * Backs the About window: it shows the version text it is given, opens the wiki through the shell,
 * and closes by calling the action the window supplies.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;

namespace Cortex.ViewModels;

public partial class AboutWindowViewModel : ViewModelBase
{
    private const string WikiUrl = "https://wiki.example";
    private readonly Action _close;

    public AboutWindowViewModel(string versionText, Action close)
    {
        VersionText = versionText;
        _close = close;
    }

    public string VersionText { get; }

    // Opens the wiki with the desktop's launcher (xdg-open on Linux).
    [RelayCommand]
    private void OpenWiki() => Process.Start(new ProcessStartInfo(WikiUrl) { UseShellExecute = true });

    [RelayCommand]
    private void Close() => _close();
}
