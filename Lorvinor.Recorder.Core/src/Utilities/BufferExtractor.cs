/*
 * Reads and writes unsigned integers of 16, 24, 32 and 48 bits in big-endian order at a byte
 * offset of a span. The 48-bit methods split the value into a high 16-bit part at the offset and a
 * low 32-bit part two bytes later, so reading and writing use the same six-byte layout.
 */
using System.Buffers.Binary;

namespace Lorvinor.Recorder.Core.Utilities;

/// <summary>
/// Reads and writes big-endian (KNX byte order) unsigned integers in byte buffers.
/// </summary>
public static class BufferExtractor
{
    public static ushort ExtractUInt16(ReadOnlySpan<byte> buffer, int offset = 0) => BinaryPrimitives.ReadUInt16BigEndian(buffer[offset..]);

    /// <summary>
    /// Built from three bytes by hand, so it reads exactly three bytes: 0x12 0x34 0x56 gives
    /// 0x123456.
    /// </summary>
    public static uint ExtractUInt24(ReadOnlySpan<byte> buffer, int offset = 0) => (uint)((buffer[offset] << 16) | (buffer[offset + 1] << 8) | buffer[offset + 2]);

    public static uint ExtractUInt32(ReadOnlySpan<byte> buffer, int offset = 0) => BinaryPrimitives.ReadUInt32BigEndian(buffer[offset..]);

    /// <summary>
    /// Needs six bytes from offset. Bytes 00 01 00 00 00 02 give (1 &lt;&lt; 32) | 2 = 0x100000002.
    /// </summary>
    public static ulong ExtractUInt48(ReadOnlySpan<byte> buffer, int offset = 0) => ((ulong)ExtractUInt16(buffer, offset) << 32) | ExtractUInt32(buffer, offset + 2);

    public static byte[] Extract(ReadOnlySpan<byte> buffer, int offset, int length) => buffer.Slice(offset, length).ToArray();

    public static void WriteUInt16(Span<byte> buffer, int offset, ushort value) => BinaryPrimitives.WriteUInt16BigEndian(buffer[offset..], value);

    public static void WriteUInt48(Span<byte> buffer, int offset, ulong value)
    {
        // The bits above 48 are dropped by the ushort cast.
        WriteUInt16(buffer, offset, (ushort)(value >> 32));
        BinaryPrimitives.WriteUInt32BigEndian(buffer[(offset + 2)..], (uint)value);
    }
}
