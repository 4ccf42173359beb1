using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Configurator.Tests.TestApp))]
// One Avalonia session serves every test: plain tests must not run beside it on other threads.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Configurator.Tests;

// The program's own App (its themes and styles), on Avalonia's headless platform.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Cortex.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
