/*
 * Wraps an extended memory response of at least four bytes: a return code in byte 0, a 24-bit
 * address at offset 1, and data from byte 4 on.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class MemoryExtendedResponseAsdu : Asdu
{
    private MemoryExtendedResponseAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    public static MemoryExtendedResponseAsdu? Parse(Apci a, byte[] rawAsdu) { return rawAsdu.Length >= 4 ? new(rawAsdu) : null; }

    public byte ReturnCode => RawAsdu[0];
    public uint Address => BufferExtractor.ExtractUInt24(RawAsdu, 1);
    public byte[] Data => RawAsdu.Skip(4).ToArray();

    public override string ToString()
    {
        // With exactly four bytes, Data is empty and only RetCode and Address are printed.
        if (Data.Length == 0) return $"RetCode={ReturnCode:X2}h,Address={Address:X4}h";
        return $"RetCode={ReturnCode:X2}h,Address={Address:X4}h,Data={Convert.ToHexString(Data)}h";
    }
}
#pragma warning restore
