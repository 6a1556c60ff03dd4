/*
 * Turns an RF bus monitor frame into the fields KnxMessage exposes. The constructor unpacks the
 * payload by skipping the two CRC bytes after each 16-byte block. It then reads the frame type
 * and, for the types in isGroupData, rebuilds a compact control, address and TPDU layout in _data.
 * The overrides read from _data, not from the raw buffer. AdditionalInfo appends an RF medium
 * record when none is present.
 */
using Lorvinor.Recorder.Core.Dissector.AdditionalInfo;
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector;

public class KnxMessageBusmonRf : KnxMessage
{
    private readonly byte[] _data;

    internal KnxMessageBusmonRf(byte[] buffer) : base(buffer)
    {
        // The frame starts after buffer[1] bytes of additional info, and its first byte is
        // dataLength. Unpacking starts 12 bytes in and yields dataLength minus 9 bytes, never
        // fewer than 0. With dataLength 21, 12 bytes are unpacked in one pass.
        var frameOffset = 2 + buffer[1];
        byte dataLength = buffer[frameOffset];
        int pos = frameOffset + 12;
        var rawData = new byte[Math.Max(dataLength - 9, 0)];
        int offs = 0;
        while (pos < buffer.Length - 2 && offs < rawData.Length)
        {
            // L-Data Layout:
            // [flags][][][][][][]CRC[]CRC       decoded: [flags][payload   ]CRC
            // [flags][][][][][][]CRC[]CRC
            // [flags][][][][][][]CRC[]CRC
            // [flags][][][][][][]CRC[]CRC
            // [flags][][][][CRC   ]CRC          => UNREELED == flags + payload + pkt-len - (1 + 5*flags + 2*CRC)
            Array.Copy(buffer, pos, rawData, offs, Math.Min(Math.Min(16, buffer.Length - pos - 2), rawData.Length - offs));
            pos += 18; // 16 + 2 byte CRC
            offs += 16;
        }

        RfFrameType = (RfFrameType)(rawData.Length > 0 ? rawData[0] >> 4 : 0);

        var isGroupData = RfFrameType
            is RfFrameType.AsyncData
            or RfFrameType.SyncData
            or RfFrameType.RfMultiAsyncData
            or RfFrameType.RfMultiAsyncDataFrameAckReq
            or RfFrameType.RepAckFrame;

        if (isGroupData && rawData.Length >= 7)
        {
            // The layout is dataLength minus 6 bytes long. With dataLength 21 it is 15 bytes,
            // TpduLength becomes 5, and six bytes from rawData[6] fill _data[9..14] exactly.
            var dataLen = 2 + dataLength - 9 + 1; // cf[2] + data + apci[2]
            _data = new byte[dataLen];

            _data[0] = buffer[0]; //flags;
            _data[1] = 0; // extended control Field = 0
            _data[2] = 0x10 | 0x00; // Priority := system
            // Priority stays 0x10 unless bytes 3 and 4 are zero and byte 5 has bit 7 set and bit 0
            // clear.
            if (rawData[3] == 0 && rawData[4] == 0 && (rawData[5] & 0x81) == 0x80)
            {
                _data[2] = 0;
            }

            // two bytes cf (1 + 1), two bytes src address, two bytes dst address and one byte npdu-length and tpduLength
            _data[3] = (byte)(rawData[5] & 0xF0 | rawData[0] & 0x0F);
            Array.Copy(rawData, 1, _data, 4, 4);

            _data[8] = (byte)(dataLength - 9 - 7);
            Array.Copy(rawData, 6, _data, 9, dataLength - 9 - 6);
        }
        else
        {
            // Other frames get a zeroed 10-byte layout, so the control, address, length, TPCI and
            // APCI accessors read 0.
            _data = new byte[2 + 8];
        }
    }
    public override IEnumerable<AdditionalInfo.AdditionalInfo> AdditionalInfo
    {
        get
        {
            var addInfoTypes = new List<AdditionalInfoType>();
            foreach (var additionalInfo in base.AdditionalInfo)
            {
                addInfoTypes.Add(additionalInfo.Type);
                yield return additionalInfo;
            }

            // Base records are passed through first. Only if none is RfMediumInfo is one built
            // from frame bytes 3 to 9 and bits 1 to 3 of frame byte 17.
            if (!addInfoTypes.Contains(AdditionalInfoType.RfMediumInfo))
            {
                var buffer = new byte[2 + 8];
                buffer[0] = (byte)AdditionalInfoType.RfMediumInfo;
                buffer[1] = 8;
                buffer[2] = RawData[2 + AdditionalInfoLength + 3];
                Array.Copy(RawData, 2 + AdditionalInfoLength + 4, buffer, 3, 6);
                buffer[9] = (byte)((RawData[2 + AdditionalInfoLength + 12 + 5] >> 1) & 0x07);

                yield return new RfMediumInfo(buffer, 0);
            }
        }
    }

    public RfFrameType RfFrameType { get; }

    public override byte Ctrl1 => _data[2];
    public override byte Ctrl2 => _data[3];

    public override IndividualAddress SourceAddress => BufferExtractor.ExtractUInt16(_data, 4);

    protected override ushort RawDestinationAddress => BufferExtractor.ExtractUInt16(_data, 6);

    public override byte TpduLength => _data[8];

    protected override byte RawTpci => _data[9];

    protected override ushort RawApci => BufferExtractor.ExtractUInt16(_data, 9);
    protected override Span<byte> GetRawData(int offs, int len) => new(_data, 2 + 8 + offs, len);
}
