/*
 * Wraps a memory ASDU of at least three bytes: a count in byte 0, a 16-bit address at offset 1,
 * and the trailing bytes as data.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class MemoryAsdu : Asdu
{
    private MemoryAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    public static MemoryAsdu? Parse(Apci a, byte[] rawAsdu) { return rawAsdu.Length >= 3 ? new(rawAsdu) : null; }

    public byte Count => RawAsdu[0];
    public ushort Address => BufferExtractor.ExtractUInt16(RawAsdu, 1);
    public byte[] Data => RawAsdu.Skip(3).ToArray();

    public override string ToString()
    {
        // When only the three header bytes are present, the text stops after Count, as in
        // Address=1000h,Count=4.
        if (Data.Length == 0) return $"Address={Address:X4}h,Count={Count}";
        return $"Address={Address:X4}h,Count={Count},Data={Convert.ToHexString(Data)}h";
    }
}
#pragma warning restore
