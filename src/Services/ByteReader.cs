/*
 * Reads values in sequence from a byte array and moves one shared cursor forward by each value's
 * size. Every read first calls EnsureAvailable, so a read that would pass the end throws and
 * leaves the position unchanged. Multi-byte numbers go through BitConverter and so use the
 * platform's byte order.
 */
using System;
using System.Text;


namespace Cortex.Services;


public class ByteReader
{
  private readonly byte[] _buffer;


  private int _index;


  /// <summary>
  /// startIndex may equal buffer.Length, which gives a reader with Remaining 0 where every read of
  /// one or more bytes throws.
  /// </summary>
  public ByteReader(byte[] buffer, int startIndex = 0)
  {
    ArgumentNullException.ThrowIfNull(buffer);

    if (startIndex < 0 || startIndex > buffer.Length)
    {
      throw new ArgumentOutOfRangeException(nameof(startIndex));
    }

    _buffer = buffer;
    _index = startIndex;
  }


  public int Position
  {
    get { return _index; }
  }


  public int Remaining
  {
    get { return _buffer.Length - _index; }
  }


  public byte ReadByte()
  {
    EnsureAvailable(sizeof(byte));
    return _buffer[_index++];
  }


  public int ReadInt32()
  {
    EnsureAvailable(sizeof(int));

    int value = BitConverter.ToInt32(_buffer, _index);
    _index += sizeof(int);
    return value;
  }


  public uint ReadUInt32()
  {
    EnsureAvailable(sizeof(uint));

    uint value = BitConverter.ToUInt32(_buffer, _index);
    _index += sizeof(uint);
    return value;
  }


  public float ReadSingle()
  {
    EnsureAvailable(sizeof(float));

    float value = BitConverter.ToSingle(_buffer, _index);
    _index += sizeof(float);
    return value;
  }


  public short ReadInt16()
  {
    EnsureAvailable(sizeof(short));

    short value = BitConverter.ToInt16(_buffer, _index);
    _index += sizeof(short);
    return value;
  }


  public ushort ReadUInt16()
  {
    EnsureAvailable(sizeof(ushort));

    ushort value = BitConverter.ToUInt16(_buffer, _index);
    _index += sizeof(ushort);
    return value;
  }


  /// <summary>
  /// Each byte is widened straight to a char with no text decoding.
  /// </summary>
  public char[] ReadChars(int count)
  {
    EnsureAvailable(count);

    char[] chars = new char[count];

    for (int i = 0; i < count; i++)
    {
      chars[i] = (char)_buffer[_index++];
    }

    return chars;
  }


  public byte[] ReadBytes(int count)
  {
    EnsureAvailable(count);

    byte[] bytes = new byte[count];
    Buffer.BlockCopy(_buffer, _index, bytes, 0, count);
    _index += count;
    return bytes;
  }


  /// <summary>
  /// Always consumes count bytes, but the text stops at the first zero byte and loses trailing
  /// whitespace, so bytes 'A','B',0,'C' give "AB" and advance the position by four.
  /// </summary>
  public string ReadFixedAsciiString(int count)
  {
    byte[] bytes = ReadBytes(count);
    int terminator = Array.IndexOf(bytes, (byte)0);

    if (terminator < 0)
    {
      terminator = bytes.Length;
    }

    return Encoding.ASCII.GetString(bytes, 0, terminator).TrimEnd();
  }


  private void EnsureAvailable(int count)
  {
    // Checked before the length test so that a negative count throws ArgumentOutOfRangeException,
    // since it would otherwise pass the comparison with Remaining.
    if (count < 0)
    {
      throw new ArgumentOutOfRangeException(nameof(count));
    }

    if (count > Remaining)
    {
      throw new ArgumentException(
        "The requested data exceeds the remaining buffer.",
        nameof(count));
    }
  }
}
