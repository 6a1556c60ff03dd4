/*
 * Wraps a serial-number ASDU of at least six bytes, exposing the serial number read from offset 0
 * and printing it as twelve hex digits with an h suffix.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class IndividualAddressSerialNumberAsdu : Asdu
{
    private IndividualAddressSerialNumberAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    public static IndividualAddressSerialNumberAsdu? Parse(Apci a, byte[] rawAsdu) { return rawAsdu.Length >= 6 ? new(rawAsdu) : null; }

    public ulong SerialNumber => BufferExtractor.ExtractUInt48(RawAsdu, 0);

    public override string ToString() => $"SerialNumber={SerialNumber:X12}h";
}
#pragma warning restore
