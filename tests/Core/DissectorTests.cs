using Lorvinor.Recorder.Core.Dissector;
using Lorvinor.Recorder.Core.Dissector.ApplicationLayer;

namespace Lorvinor.Recorder.Tests.Core;

public class DissectorTests
{
    [Fact]
    public void GroupWriteFromLinkLayer()
    {
        var message = KnxMessage.Create(Convert.FromHexString("2900BCE011010A03010081"));

        Assert.Equal(0x1101, (ushort)message.SourceAddress);
        Assert.Equal(new GroupAddress(0x0A03), message.DestinationAddress);
        Assert.Equal(Apci.AGroupValueWrite, message.Apci);
        Assert.Equal((byte)1, ((GroupValueAsdu)message.Asdu).Value);
    }

    [Fact]
    public void BusmonitorTpFrame()
    {
        var message = KnxMessage.Create(Convert.FromHexString("2B00BC11020A04E1008100"));

        Assert.IsType<KnxMessageBusmonTp>(message);
        Assert.Equal(0x1102, (ushort)message.SourceAddress);
        Assert.Equal(new GroupAddress(0x0A04), message.DestinationAddress);
        Assert.Equal(Apci.AGroupValueWrite, message.Apci);
    }

    [Fact]
    public void MemoryResponseAsduWithData()
    {
        var message = KnxMessage.Create(Convert.FromHexString("2900B060110111020542421000AABB"));

        var asdu = Assert.IsType<MemoryAsdu>(message.Asdu);
        Assert.Equal(0x1000, asdu.Address);
        Assert.Equal(new byte[] { 0xAA, 0xBB }, asdu.Data);
    }
}
