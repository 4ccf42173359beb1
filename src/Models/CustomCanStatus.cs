namespace Cortex.Models;

/// <summary>
/// A Custom CAN signal's live decode status, as CustomCanSignal.Status reports it.
/// </summary>
public enum CustomCanStatus : byte
{
    Valid,
    Disabled,
    NotReceived,
    Timeout,
    InvalidFrame,
    DecodeError,
    InvalidConfig,
    Inactive
}
