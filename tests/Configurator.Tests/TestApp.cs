using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Configurator.Tests.TestApp))]

namespace Configurator.Tests;

// The program's own App (its themes and styles), on Avalonia's headless platform.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Cortex.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
