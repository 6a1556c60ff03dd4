/*
 * Checks that KnxMessage.Create takes source, destination, APCI and ASDU out of raw frames written
 * as hex, and that AddressConverter turns down address parts that do not fit their bit fields. The
 * expected address values are KNX addresses packed into 16 bits, e.g. 0x1101 for individual
 * address 1.1.1 (1<<12 | 1<<8 | 1) and 0x0A03 for group address 1/2/3 (1<<11 | 2<<8 | 3).
 */
using Lorvinor.Recorder.Core.Dissector;
using Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
using Lorvinor.Recorder.Core.Utilities;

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

        // Create gets no frame format here, yet the type check expects the busmonitor TP message
        // for this frame.
        Assert.IsType<KnxMessageBusmonTp>(message);
        Assert.Equal(0x1102, (ushort)message.SourceAddress);
        Assert.Equal(new GroupAddress(0x0A04), message.DestinationAddress);
        Assert.Equal(Apci.AGroupValueWrite, message.Apci);
    }

    [Fact]
    public void MemoryResponseAsduWithData()
    {
        var message = KnxMessage.Create(Convert.FromHexString("2900B060110111020542421000AABB"));

        // Assert.IsType returns the ASDU already cast, so its Address and Data can be read without
        // a second cast.
        var asdu = Assert.IsType<MemoryAsdu>(message.Asdu);
        Assert.Equal(0x1000, asdu.Address);
        Assert.Equal(new byte[] { 0xAA, 0xBB }, asdu.Data);
    }

    [Fact]
    public void RfSyncDataFrameCarriesGroupData()
    {
        var frame = Convert.FromHexString("2B0012" + "0000000000000000000000" + "401105" + "0A03800081" + "00" + "0000");
        // BusmonFrameFormat.Rf makes Create read the frame as RF, so the test can cast the result
        // to KnxMessageBusmonRf.
        var message = KnxMessage.Create(frame, BusmonFrameFormat.Rf);

        Assert.Equal(RfFrameType.SyncData, ((KnxMessageBusmonRf)message).RfFrameType);
        Assert.Equal(0x1105, (ushort)message.SourceAddress);
        Assert.Equal(new GroupAddress(0x0A03), message.DestinationAddress);
    }

    [Fact]
    public void AddressPartsBeyondTheirFieldsAreRefused()
    {
        // Three-level group parts have 5, 3 and 8 bits (at most 31/7/255), two-level ones 5 and 11
        // bits (at most 31/2047), and individual parts 4, 4 and 8 bits (at most 15.15.255); each
        // of these texts passes one limit by one.
        foreach (var text in new[] { "1/2/300", "32/0/0", "1/8/3", "1/2048" })
        {
            Assert.False(AddressConverter.TryParseAsGroupAddress(text, out _), text);
            Assert.False(AddressConverter.TryParseAsGroupAddressWithWildcards(text, out _, out _), text);
        }
        // A wildcard in one part does not excuse a sub group of 300 in another.
        Assert.False(AddressConverter.TryParseAsGroupAddressWithWildcards("*/1/300", out _, out _));
        foreach (var text in new[] { "16.1.1", "1.16.1", "1.1.256" })
        {
            Assert.False(AddressConverter.TryParseAsIndividualAddress(text, out _), text);
            Assert.False(AddressConverter.TryParseAsIndividualAddressWithWildcards(text, out _, out _), text);
        }

        // 31<<11 | 7<<8 | 255 = 0xF800 + 0x700 + 0xFF = 0xFFFF, so the largest address fills all
        // 16 bits, as 31<<11 | 2047 and 15<<12 | 15<<8 | 255 do below.
        Assert.True(AddressConverter.TryParseAsGroupAddress("31/7/255", out var group) && group == 0xFFFF);
        Assert.True(AddressConverter.TryParseAsGroupAddress("31/2047", out group) && group == 0xFFFF);
        Assert.True(AddressConverter.TryParseAsIndividualAddress("15.15.255", out var individual) && individual == 0xFFFF);
    }
}
