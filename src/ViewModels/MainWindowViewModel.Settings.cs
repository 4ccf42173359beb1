using System;
using System.Collections.Generic;
using Cortex.Models;

namespace Cortex.ViewModels;

/// <summary>
/// What the Settings tab's views bind on the window's view model: the option lists of the IoFlow
/// properties panels and the request to show the CAN Messages tab.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// The analogue input modes, matched on Type against AnalogueInput.ChanType.
    /// </summary>
    public IReadOnlyList<AnalogueChannelTypeOption> AnalogueChannelTypes { get; } =
    [
        new(AnalogueInput.AnalogueChannelType.RawVoltage, "Raw voltage (0-5 V)"),
        new(AnalogueInput.AnalogueChannelType.Active, "Active sensor"),
        new(AnalogueInput.AnalogueChannelType.Passive, "Passive sensor"),
        new(AnalogueInput.AnalogueChannelType.NTC, "NTC thermistor"),
        new(AnalogueInput.AnalogueChannelType.Digital, "Digital"),
    ];

    /// <summary>
    /// In MathOperation order: a rule's Operation is its index here.
    /// </summary>
    public IReadOnlyList<OutputChannel.MathOperation> MathOperations { get; } = Enum.GetValues<OutputChannel.MathOperation>();

    /// <summary>
    /// Asks the Settings tab to show its CAN Messages tab.
    /// </summary>
    public event EventHandler? CanMessagesNavigationRequested;
}

public sealed record AnalogueChannelTypeOption(AnalogueInput.AnalogueChannelType Type, string Label);
