/*
 * Wraps an ASDU carrying a serial number at offset 0 followed by an individual address at offset
 * 6.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class IndividualAddressSerialNumberWriteAsdu : Asdu
{
    private IndividualAddressSerialNumberWriteAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    /// <summary>
    /// Eight bytes is the minimum because the address read at offset 6 needs bytes 6 and 7; shorter
    /// input yields null.
    /// </summary>
    public static IndividualAddressSerialNumberWriteAsdu? Parse(Apci a, byte[] rawAsdu) { return rawAsdu.Length >= 8 ? new(rawAsdu) : null; }

    public ulong SerialNumber => BufferExtractor.ExtractUInt48(RawAsdu, 0);
    public ushort IndividualAddress => BufferExtractor.ExtractUInt16(RawAsdu, 6);

    public override string ToString() => $"SerialNumber={SerialNumber:X12}h,Address={IndividualAddress:X4}h";
}
#pragma warning restore
