/*
 * Wraps an extended memory write of at least four bytes: a count in byte 0, a 24-bit address at
 * offset 1, and data from byte 4 on.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class MemoryExtendedWriteAsdu : Asdu
{
    private MemoryExtendedWriteAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    public static MemoryExtendedWriteAsdu? Parse(Apci a, byte[] rawAsdu) { return rawAsdu.Length >= 4 ? new(rawAsdu) : null; }

    public byte Count => RawAsdu[0];
    public uint Address => BufferExtractor.ExtractUInt24(RawAsdu, 1);
    public byte[] Data => RawAsdu.Skip(4).ToArray();

    /// <summary>
    /// Data is always appended here, so a four-byte ASDU prints an empty Data= field.
    /// </summary>
    public override string ToString() => $"Address={Address:X4}h,Count={Count},Data={Convert.ToHexString(Data)}h";
}
#pragma warning restore
