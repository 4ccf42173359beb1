using CommunityToolkit.Mvvm.ComponentModel;

namespace Cortex.Models;

/// <summary>
/// One of the eight digital inputs: its polarity setting and its live electrical state.
/// </summary>
public sealed partial class DigitalInput : ObservableObject
{
    /// <summary>1–8.</summary>
    [ObservableProperty] public partial int InputNumber { get; set; }
    [ObservableProperty] public partial bool IsActiveHigh { get; set; }
    /// <summary>Live; null while unavailable.</summary>
    [ObservableProperty] public partial bool? LiveElectricalState { get; set; }
}
