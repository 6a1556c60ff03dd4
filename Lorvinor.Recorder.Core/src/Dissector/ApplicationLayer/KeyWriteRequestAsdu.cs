/*
 * Wraps a five-byte key write request: a level in byte 0 and a 32-bit key from bytes 1 to 4,
 * printed as eight hex digits.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class KeyWriteRequestAsdu : Asdu
{
    private KeyWriteRequestAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    public static KeyWriteRequestAsdu? Parse(Apci a, byte[] rawAsdu) { return rawAsdu.Length == 5 ? new(rawAsdu) : null; }

    public byte Level => RawAsdu[0];
    public uint Key => BufferExtractor.ExtractUInt32(RawAsdu, 1);

    public override string ToString() => $"Level={Level},Key={Key:X8}h";
}
#pragma warning restore
