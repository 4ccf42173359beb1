/*
 * Lists which bits 0–63 of an 8-byte CAN payload a signal covers, given its start bit, length and
 * byte order, stopping early at the payload edge.
 */
using System.Collections.Generic;

namespace Cortex.Models;

public static class CustomCanBitLayout
{
    public static IReadOnlyList<int> GetOccupiedBits(int startBit, int bitLength, bool isMotorola)
    {
        var occupiedBits = new List<int>();
        var currentBit = startBit;

        for (var i = 0; i < bitLength; i++)
        {
            if (currentBit <0 || currentBit >= 64)
            {
                break;
            }

            occupiedBits.Add(currentBit);

            if (isMotorola)
            {
                // Motorola order counts down within a byte, then jumps to the top bit of the next
                // byte. Start 3, length 6 gives 3,2,1,0,15,14.
                currentBit = (currentBit % 8)==0 ? currentBit + 15 : currentBit - 1;
            }
            else
            {
                currentBit++;
            }
        }

        return occupiedBits;
    }
}
