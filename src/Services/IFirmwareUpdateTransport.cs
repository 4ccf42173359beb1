/*
 * Declares the controller link a firmware updater works through: opening and closing a session, a
 * sized upload sent in chunks then finished or cancelled, install, diagnostic text, and polling
 * waits for handshake or reconnect.
 */
using System.Threading.Tasks;

namespace Cortex.Services;

public interface IFirmwareUpdateTransport
{
    Task BeginFirmwareUpdateSessionAsync();
    void EndFirmwareUpdateSession(bool expectControllerRestart = false);
    Task<bool> BeginFirmwareUploadAsync(byte assetType, int sizeBytes, int timeoutMs);
    Task<bool> SendFirmwareChunkAsync(byte[] chunk, int length, int timeoutMs);
    Task<bool> FinishFirmwareUploadAsync(int timeoutMs);
    Task<bool> CancelFirmwareUploadAsync(int timeoutMs);
    Task<bool> InstallFirmwareAsync(int timeoutMs);
    /// <summary>
    /// Result is nullable, so callers must allow for no text.
    /// </summary>
    Task<string?> RequestFirmwareDiagnosticAsync(int timeoutMs);
    Task<bool> WaitForControllerHandshakeAsync(int timeoutMs, int pollIntervalMs);
    Task<bool> WaitForControllerReconnectAsync(int timeoutMs, int pollIntervalMs);
}
