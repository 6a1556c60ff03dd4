// Stand-in for the Knx.Falcon SDK (served by no registry): decoders for the datapoint types the recorder names (9 and 14).
using System.Buffers.Binary;

namespace Knx.Falcon.ApplicationData.DatapointTypes;

public abstract class DptBase
{
    public abstract int SizeInBit { get; }

    // Null when the value does not fit the type.
    public abstract object? ToValue(GroupValue value);
}

// DPT 9, 2-octet float: value = 0.01 * M * 2^E, bits MEEEEMMM MMMMMMMM, M 12-bit two's complement (sign bit first).
public sealed class Dpt9 : DptBase
{
    public override int SizeInBit => 16;

    public override object? ToValue(GroupValue value) => value.Value.Length == 2 ? Decode(value.Value) : null;

    internal static double? Decode(ReadOnlySpan<byte> data)
    {
        var raw = BinaryPrimitives.ReadUInt16BigEndian(data);
        if (raw == 0x7FFF)
        {
            return null; // the code for "invalid data"
        }

        var exponent = (raw >> 11) & 0x0F;
        var mantissa = raw & 0x07FF;
        if ((raw & 0x8000) != 0)
        {
            mantissa -= 0x800;
        }

        return mantissa * (1 << exponent) / 100.0;
    }
}

// DPT 14, 4-octet float: IEEE 754 single precision, big-endian.
public sealed class Dpt14 : DptBase
{
    public override int SizeInBit => 32;

    public override object? ToValue(GroupValue value) => value.Value.Length == 4 ? BinaryPrimitives.ReadSingleBigEndian(value.Value) : null;
}

public sealed class DptFactory
{
    public static DptFactory Default { get; } = new();

    // Main numbers the stand-in knows; any other answers null.
    public MasterData.DatapointType? GetDatapointType(int mainNumber) =>
        Get(mainNumber, 0) is { } dpt ? new MasterData.DatapointType(dpt.SizeInBit) : null;

    public DptBase? Get(int mainNumber, int subNumber) => mainNumber switch
    {
        9 => new Dpt9(),
        14 => new Dpt14(),
        _ => null,
    };
}
