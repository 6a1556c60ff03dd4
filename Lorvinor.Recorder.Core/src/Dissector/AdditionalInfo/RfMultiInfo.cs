/*
 * Reads a four-byte RF multi block: transmission band and mode, then a byte with the fast channel
 * in its high nibble and the slow channel in its low nibble, then the expected fast-ack count,
 * then reception band and mode.
 */
namespace Lorvinor.Recorder.Core.Dissector.AdditionalInfo;

public sealed class RfMultiInfo : AdditionalInfo
{
    internal RfMultiInfo(byte[] buffer, byte offset)
        : base(buffer, offset)
    {
    }

    public RfBandAndMode Transmission => (RfBandAndMode)Data[0];

    public FastCallChannel FastCallChannel
    {
        get
        {
            return (FastCallChannel)(Data[1] >> 4);
        }
    }

    public SlowCallChannel SlowCallChannel
    {
        get
        {
            return (SlowCallChannel)(Data[1] & 0x0f);
        }
    }

    public byte ExpectedFastAcks => Data[2];

    public RfBandAndMode Reception => (RfBandAndMode)Data[3];

    public override string ToString() => $"Rx={Reception} ExpAcks={ExpectedFastAcks}";
}
