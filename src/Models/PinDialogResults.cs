namespace Cortex.Models;

/// <summary>
/// What PinSetupDialogWindow returns when the user confirms a new PIN.
/// </summary>
public sealed record PinSetupDialogResult(bool IsConfirmed, string Pin);

/// <summary>
/// What PinUnlockDialogWindow returns: a PIN, or in recovery mode a recovery key and a new PIN.
/// </summary>
public sealed record PinUnlockDialogResult(
    bool IsConfirmed,
    string Pin,
    string? RecoveryKey = null,
    string? NewPin = null);
