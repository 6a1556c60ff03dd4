/*
 * Wraps an ASDU holding only an individual address, read from its first two bytes and shown as
 * four hex digits.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class IndividualAddressWriteAsdu : Asdu
{
    private IndividualAddressWriteAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    /// <summary>
    /// Exactly two bytes are accepted; any other length, longer input included, returns null.
    /// </summary>
    public static IndividualAddressWriteAsdu? Parse(Apci a, byte[] rawAsdu) { return rawAsdu.Length == 2 ? new(rawAsdu) : null; }

    public ushort IndividualAddress => BufferExtractor.ExtractUInt16(RawAsdu, 0);

    public override string ToString() => $"Address={IndividualAddress:X4}h";
}
#pragma warning restore
