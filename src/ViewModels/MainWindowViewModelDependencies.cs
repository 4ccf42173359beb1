/*
 * Collects the services the main window view model needs. Each optional argument replaces a
 * default instance; any left null is created here with its parameterless or null-argument
 * constructor. Properties are set once at construction, so the same instances are reused for the
 * object's lifetime; DownloadedLogDirectory stays null when not given.
 */
using Avalonia;
using Avalonia.Threading;
using Cortex.Models;
using Cortex.Services;
using Cortex.ViewModels.IoFlow;

namespace Cortex.ViewModels;

public sealed class MainWindowViewModelDependencies(
    AppUpdateService? appUpdateService = null,
    FirmwareUpdateService? firmwareUpdateService = null,
    ProvisioningApiClient? provisioningApiClient = null,
    ProvisioningSessionStore? provisioningSessionStore = null,
    IoFlowGraphStore? ioFlowGraphStore = null,
    ConfigurationBackupStore? configurationBackupStore = null,
    string? downloadedLogDirectory = null)
{
    public AppUpdateService AppUpdateService { get; } = appUpdateService ?? new AppUpdateService();
    public FirmwareUpdateService FirmwareUpdateService { get; } = firmwareUpdateService ?? new FirmwareUpdateService(null);
    public ProvisioningApiClient ProvisioningApiClient { get; } = provisioningApiClient ?? new ProvisioningApiClient();
    public ProvisioningSessionStore ProvisioningSessionStore { get; } = provisioningSessionStore ?? new ProvisioningSessionStore(null);
    public IoFlowGraphStore IoFlowGraphStore { get; } = ioFlowGraphStore ?? new IoFlowGraphStore(null);
    public ConfigurationBackupStore ConfigurationBackupStore { get; } = configurationBackupStore ?? new ConfigurationBackupStore(null);
    public string? DownloadedLogDirectory { get; } = downloadedLogDirectory;
}
