// Stand-in for the Knx.Falcon SDK (served by no registry): a group value as carried in a group telegram.
namespace Knx.Falcon;

public sealed class GroupValue
{
    // A value of up to six bits travels in the low bits of the APCI octet.
    public GroupValue(byte value, int sizeInBit)
    {
        Value = [(byte)(sizeInBit < 8 ? value & ((1 << sizeInBit) - 1) : value)];
    }

    public GroupValue(byte[] value)
    {
        Value = value;
    }

    internal byte[] Value { get; }
}
