/*
 * Opens the About window and gives its view model a "Version …" label read from the app's
 * assembly, along with the window's Close method.
 */
using System.Reflection;
using Avalonia.Controls;
using Cortex.ViewModels;

namespace Cortex.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        DataContext = new AboutWindowViewModel(GetVersionText(), Close);
    }

    internal static string GetVersionText()
    {
        // The entry assembly can be null, for example in a designer, so this falls back to the
        // assembly that defines the window.
        Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(AboutWindow).Assembly;
        string? informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Drops build metadata after '+', so "1.2.3+abc" becomes "1.2.3".
        string? cleanedVersion = informationalVersion?.Split('+')[0];
        // If no informational version is available, this falls back to the assembly version
        // number, then to "unknown".
        string version = !string.IsNullOrWhiteSpace(cleanedVersion) ? cleanedVersion : assembly.GetName().Version?.ToString() ?? "unknown";
        return $"Version {version}";
    }
}
