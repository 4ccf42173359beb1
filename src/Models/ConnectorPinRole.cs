namespace Cortex.Models;

/// <summary>
/// What a connector pin does. Sensor5V is another name for the 5 V reference pin.
/// </summary>
public enum ConnectorPinRole
{
    Output,
    DigitalInput,
    AnalogueInput,
    Ignition,
    CanLow,
    CanHigh,
    Reference5V,
    Sensor5V = Reference5V,
    Ground
}
