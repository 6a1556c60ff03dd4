/*
 * Wraps a one-byte key write response whose only byte is the level; Parse returns null for any
 * other length.
 */
namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class KeyWriteResponseAsdu : Asdu
{
    private KeyWriteResponseAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    public static KeyWriteResponseAsdu? Parse(Apci a, byte[] rawAsdu) { return rawAsdu.Length == 1 ? new(rawAsdu) : null; }

    public byte Level => RawAsdu[0];

    public override string ToString() => $"Level={Level}";
}
#pragma warning restore
