/*
 * Decodes an RF medium block. Byte 0 packs two signal strengths and two flags, bytes 1 to 6 form a
 * 48-bit serial number or domain address, and byte 7 is the Lfn value, so Data must hold at least
 * eight bytes.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.AdditionalInfo;

public sealed class RfMediumInfo : AdditionalInfo
{
    public RfMediumInfo(byte[] buffer, byte offset)
        : base(buffer, offset)
    {
    }

    /// <summary>
    /// For Data[0] = 0x3A, bits 5–4 give 3 (Strong) and bits 3–2 give 2 (Medium). Bit 1 is set, so
    /// IsBatteryOk is true, and bit 0 is clear, so IsUniDirectional is false.
    /// </summary>
    public RfSignalStrength SignalStrength
    {
        get
        {
            return (RfSignalStrength)((Data[0] & 0x30) >> 4);
        }
    }

    public RfSignalStrength RetransmitterSignalStrength
    {
        get
        {
            return (RfSignalStrength)((Data[0] & 0x0c) >> 2);
        }
    }

    public bool IsBatteryOk => (Data[0] & 0x02) != 0;

    public bool IsUniDirectional => (Data[0] & 0x01) != 0;

    public SerialNumber SerialNumberOrDomainAddress => new SerialNumber(BufferExtractor.ExtractUInt48(Data, 1));

    public byte Lfn => Data[7];

    public override string ToString() => $"Signal={SignalStrength} LFN={Lfn}";
}
