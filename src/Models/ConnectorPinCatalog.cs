/*
 * Describes the fixed pinout of a 35-pin connector. Each pin definition records its number, label,
 * role and position in a 1024 by 768 view space. It also holds at most one channel or input
 * number, the one that matches its role. The catalog exposes the pins as a static read-only list
 * in pin-number order, next to the view size and pin radius constants.
 */
using System.Collections.Generic;

namespace Cortex.Models;

/// <summary>
/// Each optional number defaults to null. In the catalog only the one matching Role is set, so read
/// the property that fits the pin's role.
/// </summary>
public sealed class ConnectorPinDefinition(
    int pinNumber,
    string physicalFunction,
    ConnectorPinRole role,
    double x,
    double y,
    int? outputChannelNumber = null,
    int? digitalInputNumber = null,
    int? analogueInputNumber = null)
{
    public int PinNumber { get; } = pinNumber;

    public string PhysicalFunction { get; } = physicalFunction;

    public ConnectorPinRole Role { get; } = role;

    public int? OutputChannelNumber { get; } = outputChannelNumber;

    public int? DigitalInputNumber { get; } = digitalInputNumber;

    public int? AnalogueInputNumber { get; } = analogueInputNumber;

    public double X { get; } = x;

    public double Y { get; } = y;
}

public static class ConnectorPinCatalog
{
    /// <summary>
    /// This is the coordinate space for X and Y. The middle row is centred in it, with pin 18 at
    /// exactly 512, half of ViewWidth.
    /// </summary>
    public const double ViewWidth = 1024.0;
    public const double ViewHeight = 768.0;

    /// <summary>
    /// Neighbouring pins are 67.604 apart along a row and between rows, so discs of this radius at
    /// each X, Y never touch.
    /// </summary>
    public const double PinRadius = 15.0;

    /// <summary>
    /// Pins are listed by number, 1 to 35, across three rows at Y 333.297, 400.901 and 468.505,
    /// holding 12, 11 and 12 pins. The middle row is shifted half a pitch (33.802) so its pins sit
    /// between those of the outer rows. Pin numbers do not follow channel order: pin 1 carries
    /// output 3 and pin 24 carries output 1, so find a channel through OutputChannelNumber rather
    /// than by list index. Output channels 1 to 14, digital inputs 1 to 8 and analogue inputs 1 to
    /// 8 each appear exactly once.
    /// </summary>
    public static IReadOnlyList<ConnectorPinDefinition> Pins { get; } =
    [
        new(1, "Output 3", ConnectorPinRole.Output, 140.177, 333.297, outputChannelNumber: 3),
        new(2, "Output 4", ConnectorPinRole.Output, 207.781, 333.297, outputChannelNumber: 4),
        new(3, "Output 5", ConnectorPinRole.Output, 275.385, 333.297, outputChannelNumber: 5),
        new(4, "Output 6", ConnectorPinRole.Output, 342.990, 333.297, outputChannelNumber: 6),
        new(5, "Output 7", ConnectorPinRole.Output, 410.594, 333.297, outputChannelNumber: 7),
        new(6, "CAN L", ConnectorPinRole.CanLow, 478.198, 333.297),
        new(7, "CAN H", ConnectorPinRole.CanHigh, 545.802, 333.297),
        new(8, "Output 8", ConnectorPinRole.Output, 613.406, 333.297, outputChannelNumber: 8),
        new(9, "Output 9", ConnectorPinRole.Output, 681.010, 333.297, outputChannelNumber: 9),
        new(10, "Output 10", ConnectorPinRole.Output, 748.615, 333.297, outputChannelNumber: 10),
        new(11, "Output 11", ConnectorPinRole.Output, 816.219, 333.297, outputChannelNumber: 11),
        new(12, "Output 12", ConnectorPinRole.Output, 883.823, 333.297, outputChannelNumber: 12),
        new(13, "Output 2", ConnectorPinRole.Output, 173.979, 400.901, outputChannelNumber: 2),
        new(14, "Digital in 1", ConnectorPinRole.DigitalInput, 241.583, 400.901, digitalInputNumber: 1),
        new(15, "Digital in 2", ConnectorPinRole.DigitalInput, 309.188, 400.901, digitalInputNumber: 2),
        new(16, "Digital in 3", ConnectorPinRole.DigitalInput, 376.792, 400.901, digitalInputNumber: 3),
        new(17, "Digital in 4", ConnectorPinRole.DigitalInput, 444.396, 400.901, digitalInputNumber: 4),
        new(18, "Digital in 5", ConnectorPinRole.DigitalInput, 512.000, 400.901, digitalInputNumber: 5),
        new(19, "Digital in 6", ConnectorPinRole.DigitalInput, 579.604, 400.901, digitalInputNumber: 6),
        new(20, "Digital in 7", ConnectorPinRole.DigitalInput, 647.208, 400.901, digitalInputNumber: 7),
        new(21, "Digital in 8", ConnectorPinRole.DigitalInput, 714.812, 400.901, digitalInputNumber: 8),
        new(22, "Ignition", ConnectorPinRole.Ignition, 782.417, 400.901),
        new(23, "Output 13", ConnectorPinRole.Output, 850.021, 400.901, outputChannelNumber: 13),
        new(24, "Output 1", ConnectorPinRole.Output, 140.177, 468.505, outputChannelNumber: 1),
        new(25, "Analogue in 1", ConnectorPinRole.AnalogueInput, 207.781, 468.505, analogueInputNumber: 1),
        new(26, "Analogue in 2", ConnectorPinRole.AnalogueInput, 275.385, 468.505, analogueInputNumber: 2),
        new(27, "Analogue in 3", ConnectorPinRole.AnalogueInput, 342.990, 468.505, analogueInputNumber: 3),
        new(28, "Analogue in 4", ConnectorPinRole.AnalogueInput, 410.594, 468.505, analogueInputNumber: 4),
        new(29, "Analogue in 5", ConnectorPinRole.AnalogueInput, 478.198, 468.505, analogueInputNumber: 5),
        new(30, "Analogue in 6", ConnectorPinRole.AnalogueInput, 545.802, 468.505, analogueInputNumber: 6),
        new(31, "Analogue in 7", ConnectorPinRole.AnalogueInput, 613.406, 468.505, analogueInputNumber: 7),
        new(32, "Analogue in 8", ConnectorPinRole.AnalogueInput, 681.010, 468.505, analogueInputNumber: 8),
        new(33, "5V Reference", ConnectorPinRole.Sensor5V, 748.615, 468.505),
        new(34, "Ground", ConnectorPinRole.Ground, 816.219, 468.505),
        new(35, "Output 14", ConnectorPinRole.Output, 883.823, 468.505, outputChannelNumber: 14),
    ];
}
