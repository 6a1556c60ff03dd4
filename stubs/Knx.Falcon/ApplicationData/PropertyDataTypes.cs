// Stand-in for the Knx.Falcon SDK (served by no registry): decoders for interface object property values by PDT.
using System.Buffers.Binary;
using Knx.Falcon.ApplicationData.DatapointTypes;

namespace Knx.Falcon.ApplicationData.PropertyDataTypes;

public sealed class PdtBase
{
    private readonly PropertyDataType _type;

    internal PdtBase(PropertyDataType type, int sizeInBit)
    {
        _type = type;
        SizeInBit = sizeInBit;
    }

    // 0 for types of variable length.
    public int SizeInBit { get; }

    // Numbers for the numeric types, the raw bytes for all others.
    public object? ToValue(byte[] data) => data.Length * 8 != SizeInBit ? null : _type switch
    {
        PropertyDataType.Char => (sbyte)data[0],
        PropertyDataType.UnsignedChar => data[0],
        PropertyDataType.Int => BinaryPrimitives.ReadInt16BigEndian(data),
        PropertyDataType.UnsignedInt => BinaryPrimitives.ReadUInt16BigEndian(data),
        PropertyDataType.KnxFloat => Dpt9.Decode(data),
        PropertyDataType.Long => BinaryPrimitives.ReadInt32BigEndian(data),
        PropertyDataType.UnsignedLong => BinaryPrimitives.ReadUInt32BigEndian(data),
        PropertyDataType.Float => BinaryPrimitives.ReadSingleBigEndian(data),
        PropertyDataType.Double => BinaryPrimitives.ReadDoubleBigEndian(data),
        _ => data,
    };
}

public static class PdtFactory
{
    // Never null: PropertyInformation reads SizeInBit of every entry it gets.
    public static PdtBase Create(PropertyDataType type) => new(type, 8 * type switch
    {
        PropertyDataType.Control or PropertyDataType.Char or PropertyDataType.UnsignedChar or PropertyDataType.BinaryInformation
            or PropertyDataType.Bitset8 or PropertyDataType.Enum8 or PropertyDataType.Scaling => 1,
        PropertyDataType.Int or PropertyDataType.UnsignedInt or PropertyDataType.KnxFloat or PropertyDataType.Version
            or PropertyDataType.Bitset16 => 2,
        PropertyDataType.Date or PropertyDataType.Time or PropertyDataType.PollGroupSettings => 3,
        PropertyDataType.Long or PropertyDataType.UnsignedLong or PropertyDataType.Float => 4,
        PropertyDataType.ShortCharBlock => 5,
        PropertyDataType.AlarmInfo => 6,
        PropertyDataType.Double or PropertyDataType.DateTime => 8,
        PropertyDataType.CharBlock => 10,
        >= PropertyDataType.Generic01 and <= PropertyDataType.Generic20 => type - PropertyDataType.Generic01 + 1,
        _ => 0,
    });
}
