/*
 * Reads twisted-pair bus monitor frames from the raw data after the two header bytes and the
 * additional info. A one-byte frame with bit 0 clear counts as an acknowledgement, and then every
 * accessor except Ctrl1 returns 0. For other frames, IsStandardFrame chooses between fixed
 * standard-frame offsets and the base implementation.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector;

public class KnxMessageBusmonTp : KnxMessage
{
    internal KnxMessageBusmonTp(byte[] buffer) : base(buffer) { }
    public bool IsAck => RawData.Length == 2 + AdditionalInfoLength + 1 && (RawData[2 + AdditionalInfoLength] & 0x01) == 0;
    public LinkLayerAck Ack => (LinkLayerAck)RawData[2 + AdditionalInfoLength];
    /// <summary>
    /// Bit 4 (0x10) of the first frame byte is cleared before the byte is returned.
    /// </summary>
    public override byte Ctrl1 => (byte)(RawData[2 + AdditionalInfoLength] & ~0x10);

    public override byte Ctrl2
    {
        get
        {
            if (IsAck)
            {
                return 0x00;
            }

            return IsStandardFrame ? (byte)(RawData[2 + AdditionalInfoLength + 5] & 0xF0) : base.Ctrl2;
        }
    }

    public override IndividualAddress SourceAddress
    {
        get
        {
            if (IsAck)
            {
                return 0;
            }

            // Standard frames hold the source at frame offset 1 and the destination at 3, one byte
            // before the offsets 2 and 4 used otherwise.
            var pos = 2 + AdditionalInfoLength + 2;
            if (IsStandardFrame)
            {
                pos--;
            }

            return BufferExtractor.ExtractUInt16(RawData, pos);
        }
    }

    protected override ushort RawDestinationAddress
    {
        get
        {
            if (IsAck)
            {
                return 0;
            }

            var pos = 2 + AdditionalInfoLength + 4;
            if (IsStandardFrame)
            {
                pos--;
            }

            return BufferExtractor.ExtractUInt16(RawData, pos);
        }
    }

    public override byte TpduLength
    {
        get
        {
            if (IsAck)
            {
                return 0;
            }

            return IsStandardFrame ? (byte)(RawData[2 + AdditionalInfoLength + 5] & 0x0F) : base.TpduLength;
        }
    }

    protected override byte RawTpci
    {
        get
        {
            if (IsAck)
            {
                return 0;
            }
            return IsStandardFrame ? RawData[2 + AdditionalInfoLength + 6] : base.RawTpci;
        }
    }

    protected override ushort RawApci
    {
        get
        {
            if (IsAck)
            {
                return 0;
            }

            return IsStandardFrame ? BufferExtractor.ExtractUInt16(RawData, 2 + AdditionalInfoLength + 6) : base.RawApci;
        }
    }

    protected override Span<byte> GetRawData(int offs, int len)
    {
        if (IsAck)
        {
            return null!;
        }

        // Standard frame data sits one byte earlier, so the offset is moved back by one before the
        // base call. For an acknowledgement, the null array becomes an empty span.
        return IsStandardFrame ? base.GetRawData(offs - 1, len) : base.GetRawData(offs, len);
    }

    public byte? CheckSum
    {
        get
        {
            // Returns the last byte, or null when at most one byte follows the header, as in an
            // acknowledgement. With no additional info, a 3-byte buffer gives null and a 10-byte
            // buffer gives byte 9.
            if (RawData.Length <= 2 || RawData.Length - (AdditionalInfoLength + 2) <= 1)
            {
                return null;
            }

            var rawData = RawData;
            return rawData?[rawData.Length - 1];
        }
    }
}
