/*
 * Packs custom CAN message slots, signal slots and up to 26 multiplex ranges into one fixed-length
 * request, then expands it into a nibble-encoded payload. Encode checks its inputs and writes a
 * header, every message slot, every signal slot and then the ranges at a running offset, ending
 * with a CRC-32 from ComputeCrc32 over all preceding bytes.
 */
using System.Buffers.Binary;
using Cortex.Models;

namespace Cortex.Services;

internal static class CustomCanTransactionCodec
{
    internal const int MaximumRanges = 26;
    /// <summary>
    /// Layout is a 10-byte header, 9 bytes per message slot, 13 per signal slot, one range-count
    /// byte, all 26 18-byte range records whether used or not, and a 4-byte CRC.
    /// </summary>
    internal const int RequestLength = 2 + 4 + 4 + DataStructures.CustomCanSlotCount * 9 + DataStructures.CustomCanSlotCount * 13 + 1 + MaximumRanges * 18 + 4;

    internal static byte[] Encode(
        DataStructures settings,
        IReadOnlyList<CustomCanMuxRange> ranges,
        uint transactionId,
        uint expectedRevision,
        bool recovery)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(ranges);
        // Every slot is written, so both lists must hold exactly CustomCanSlotCount entries.
        if (settings.CustomCanMessagesStaticData.Count != DataStructures.CustomCanSlotCount ||
            settings.CustomCanSignalsStaticData.Count != DataStructures.CustomCanSlotCount || ranges.Count > MaximumRanges || transactionId == 0)
            throw new ArgumentException("Custom CAN transaction has an invalid slot count, range count or transaction ID.");

        var request = new byte[RequestLength];
        request[0] = 1;
        request[1] = recovery ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(2), transactionId);
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(6), expectedRevision);
        var offset = 10;

        for (var i = 0; i < DataStructures.CustomCanSlotCount; i++)
        {
            var message = settings.CustomCanMessagesStaticData[i];
            // Slots are written by list position, so each stored Index must match its position.
            if (message.Index != i) throw new ArgumentException("Custom CAN message slots are not in index order.");
            BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(offset), message.Id);
            BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(offset + 4), message.TimeoutMs);
            request[offset + 6] = message.Dlc;
            request[offset + 7] = message.Flags;
            request[offset + 8] = message.TxTrigger;
            offset += 9;
        }

        for (var i = 0; i < DataStructures.CustomCanSlotCount; i++)
        {
            var signal = settings.CustomCanSignalsStaticData[i];
            if (signal.Index != i || !float.IsFinite(signal.Factor) || !float.IsFinite(signal.Offset))
                throw new ArgumentException("Custom CAN signal slots or scaling values are invalid.");
            request[offset] = signal.MessageIndex;
            request[offset + 1] = signal.StartBit;
            // A zero bit length is sent as 1 unless flag bit 0x01 is set.
            request[offset + 2] = signal.BitLength == 0 && (signal.Flags & 0x01) == 0 ? (byte)1 : signal.BitLength;
            request[offset + 3] = signal.Flags;
            BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(offset + 4), BitConverter.SingleToInt32Bits(signal.Factor));
            BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(offset + 8), BitConverter.SingleToInt32Bits(signal.Offset));
            request[offset + 12] = signal.ValueSource;
            offset += 13;
        }

        // Records past ranges.Count stay zero, so the length never changes.
        request[offset++] = (byte)ranges.Count;
        foreach (var range in ranges)
        {
            if (range.SignalIndex >= DataStructures.CustomCanSlotCount || range.SelectorIndex >= DataStructures.CustomCanSlotCount)
                throw new ArgumentException("A multiplex rule references an invalid signal slot.");
            request[offset] = range.SignalIndex;
            request[offset + 1] = range.SelectorIndex;
            BinaryPrimitives.WriteUInt64LittleEndian(request.AsSpan(offset + 2), range.Minimum);
            BinaryPrimitives.WriteUInt64LittleEndian(request.AsSpan(offset + 10), range.Maximum);
            offset += 18;
        }

        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(RequestLength - 4), ComputeCrc32(request[..(RequestLength - 4)]));
        var payload = new byte[RequestLength * 2];
        for (var i = 0; i < request.Length; i++)
        {
            // Each byte becomes two, low nibble first, each with the top bit set, so 0xA7 becomes
            // 0x87 then 0x8A.
            payload[i * 2] = (byte)(0x80 | (request[i] & 0x0F));
            payload[i * 2 + 1] = (byte)(0x80 | (request[i] >> 4));
        }
        return payload;
    }

    private static uint ComputeCrc32(ReadOnlySpan<byte> data)
    {
        var crc = uint.MaxValue;
        foreach (var value in data)
        {
            crc ^= value;
            // This is reflected CRC-32 with polynomial 0xEDB88320. When the low bit is set, (crc &
            // 1) - 1 is zero and its complement is all ones, so the polynomial is applied without
            // a branch.
            for (var bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (0xEDB88320U & ~((crc & 1U) - 1U));
        }
        return ~crc;
    }
}
