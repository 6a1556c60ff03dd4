/*
 * Wraps a four-byte extended memory read: a count in byte 0 and a 24-bit address from bytes 1 to
 * 3.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class MemoryExtendedReadAsdu : Asdu
{
    private MemoryExtendedReadAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    public static MemoryExtendedReadAsdu? Parse(Apci a, byte[] rawAsdu) { return rawAsdu.Length == 4 ? new(rawAsdu) : null; }

    public byte Count => RawAsdu[0];
    public uint Address => BufferExtractor.ExtractUInt24(RawAsdu, 1);

    /// <summary>
    /// X4 pads to at least four hex digits, so addresses above FFFFh print with five or six.
    /// </summary>
    public override string ToString() => $"Address={Address:X4}h,Count={Count}";
}
#pragma warning restore
