using System;
using System.Threading.Tasks;
using Cortex.Models;

namespace Cortex.Services.Serial;

/// <summary>
/// Drives a controller link: keeps the configuration revision the controller last reported and
/// writes each save's Custom CAN bank as one transaction with a fresh non-zero transaction ID.
/// </summary>
public sealed class ControllerSession
{
    private uint _lastTransactionId = (uint)Random.Shared.Next();

    public ControllerSession(IControllerLink link)
    {
        Link = link;
    }

    public IControllerLink Link { get; }

    public uint Revision { get; private set; }

    public async Task ReadConfigurationAsync(DataStructures target)
    {
        Revision = await Link.ReadConfigurationAsync(target);
    }

    /// <summary>
    /// Encode throws ArgumentException for a bank it cannot write; the caller reports it as a
    /// failed save.
    /// </summary>
    public async Task<ControllerSaveResult> SaveConfigurationAsync(DataStructures settings)
    {
        uint transactionId = unchecked(++_lastTransactionId);
        if (transactionId == 0)
            transactionId = _lastTransactionId = 1;
        byte[] transaction = CustomCanTransactionCodec.Encode(
            settings, settings.CustomCanMuxRangesStatic ?? [], transactionId, Revision, recovery: false);
        ControllerSaveResult result = await Link.SaveConfigurationAsync(settings, transaction);
        if (result.Succeeded)
            Revision = result.Revision;
        return result;
    }
}
