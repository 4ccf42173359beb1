using System.Threading.Tasks;
using Cortex.Models;

namespace Cortex.Services.Serial;

/// <summary>
/// What the controller reports on connect and after an unlock or recover attempt. AllowRecovery,
/// RetryAfterMs and StatusMessage are the PinUnlockDialogWindow arguments; RecoveryCode is set
/// only by a successful recover.
/// </summary>
public sealed record ControllerLockStatus(
    bool IsPinEnabled,
    bool IsLocked,
    bool AllowRecovery,
    uint RetryAfterMs,
    string StatusMessage,
    string? RecoveryCode = null);

/// <summary>
/// The outcome of a configuration save; Revision is the controller's revision after it.
/// </summary>
public sealed record ControllerSaveResult(bool Succeeded, uint Revision, string Message);

/// <summary>
/// The operations the configurator needs from the controller.
/// </summary>
public interface IControllerLink
{
    Task<ControllerLockStatus> ConnectAsync();

    Task<ControllerLockStatus> UnlockAsync(string pin);

    Task<ControllerLockStatus> RecoverAsync(string recoveryKey, string newPin);

    /// <summary>
    /// Sets or changes the PIN; returns the recovery code, or null when the controller refuses.
    /// </summary>
    Task<string?> SetPinAsync(string pin);

    /// <summary>
    /// Reads every stored settings section, the Custom CAN multiplex ranges included, into
    /// target; returns the controller's configuration revision.
    /// </summary>
    Task<uint> ReadConfigurationAsync(DataStructures target);

    /// <summary>
    /// Saves the settings; the Custom CAN bank travels as the encoded transaction
    /// (CustomCanTransactionCodec.Encode) and is taken from it, not from settings.
    /// </summary>
    Task<ControllerSaveResult> SaveConfigurationAsync(DataStructures settings, byte[] customCanTransaction);

    /// <summary>
    /// Writes the current live values into the live members and lists of live.
    /// </summary>
    Task ReadLiveDataAsync(DataStructures live);

    Task<bool> SetCustomCanTxStateAsync(int messageIndex, byte txTrigger, bool enabled);

    bool SetCustomCanTxMode(int messageIndex, bool periodic, ushort timeoutMs);
}
