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
            int value = Data[1] >> 4;
            return (FastCallChannel)value;
        }
    }

    public SlowCallChannel SlowCallChannel
    {
        get
        {
            int value = Data[1] & 0x0f;
            return (SlowCallChannel)value;
        }
    }

    public byte ExpectedFastAcks => Data[2];

    public RfBandAndMode Reception => (RfBandAndMode)Data[3];

    public override string ToString() => $"Rx={Reception} ExpAcks={ExpectedFastAcks}";
}
