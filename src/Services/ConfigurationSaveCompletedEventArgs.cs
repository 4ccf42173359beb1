/*
 * Event arguments that carry one success flag, set by the constructor and read-only afterward.
 */
using System;
using Cortex.Models;
using System.Text.Json;

namespace Cortex.Services;

public sealed class ConfigurationSaveCompletedEventArgs : EventArgs
{
    public ConfigurationSaveCompletedEventArgs(bool succeeded)
    {
        Succeeded = succeeded;
    }

    public bool Succeeded { get; }
}
