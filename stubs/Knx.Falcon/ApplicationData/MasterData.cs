// Stand-in for the Knx.Falcon SDK (served by no registry): a datapoint type as the KNX master data describes it.
namespace Knx.Falcon.ApplicationData.MasterData;

public sealed class DatapointType(int sizeInBit)
{
    public int SizeInBit { get; } = sizeInBit;
}
