using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cortex.Models;

/// <summary>
/// The controller's input pin codes, as an output channel's InputControlPin names them: 0 is
/// none, the eight digital inputs, then the eight analogue inputs, then the ignition input 66.
/// </summary>
public static class InputPinCatalog
{
    public const byte IgnitionPin = 66;

    /// <summary>Index = digital input number − 1.</summary>
    public static byte[] DIChannelInputPins { get; } = [50, 51, 52, 53, 54, 55, 56, 57];

    /// <summary>Index = analogue input number − 1.</summary>
    public static byte[] ANAChannelInputPins { get; } = [58, 59, 60, 61, 62, 63, 64, 65];

    public static IReadOnlySet<byte> AllInputPins { get; } =
        new HashSet<byte>(DIChannelInputPins.Concat(ANAChannelInputPins).Append(IgnitionPin));

    /// <summary>
    /// "None", "DIN n", "AIN n", "Ignition", or "Pin n" for a code outside the catalog.
    /// </summary>
    public static string GetLabelForPin(byte pin)
    {
        if (pin == 0) return "None";
        if (pin == IgnitionPin) return "Ignition";
        int index = Array.IndexOf(DIChannelInputPins, pin);
        if (index >= 0) return $"DIN {index + 1}";
        index = Array.IndexOf(ANAChannelInputPins, pin);
        return index >= 0 ? $"AIN {index + 1}" : $"Pin {pin}";
    }

    /// <summary>
    /// The pin a label from GetLabelForPin names (0 for "None"), or null when it names none.
    /// </summary>
    public static byte? TryParseLabel(string label)
    {
        string text = label.Trim();
        if (text.Equals("None", StringComparison.OrdinalIgnoreCase)) return 0;
        if (text.Equals("Ignition", StringComparison.OrdinalIgnoreCase)) return IgnitionPin;
        string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int number))
            return null;
        return parts[0].ToUpperInvariant() switch
        {
            "DIN" when number is >= 1 and <= DataStructures.DigitalInputCount => DIChannelInputPins[number - 1],
            "AIN" when number is >= 1 and <= DataStructures.AnalogueInputCount => ANAChannelInputPins[number - 1],
            "PIN" when number is >= 0 and <= 255 => (byte)number,
            _ => null
        };
    }
}
