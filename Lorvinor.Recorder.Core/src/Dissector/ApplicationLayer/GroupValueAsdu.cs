using Lorvinor.Recorder.Core.MetaData;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class GroupValueAsdu : Asdu
{
    private GroupValueAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    public static GroupValueAsdu Parse(Apci a, byte[] rawAsdu) => new(rawAsdu);

    // Optional Datapoint Type
    public DatapointTypeId? DatapointType { get; set; }

    // Raw value without the first byte, ToArray() makes a copy of the data
    public byte[] RawValue => RawAsdu.Length > 1 ? RawAsdu.Skip(1).ToArray() : RawAsdu;

    // ASDU structure variations:
    //  - empty ...............: group read request
    //  - 1 byte ..............: the byte itself
    //  - 2 bytes .............: the second byte
    //  - 3+ bytes ............: the second and the following bytes
    public object? Value
    {
        get
        {
            if (RawAsdu.Length == 0) return null;
            if (RawAsdu.Length == 1) return RawAsdu[0];
            if (RawAsdu.Length == 2) return RawAsdu[1];
            return RawAsdu.Skip(1).ToArray();
        }
    }

    // This method produces the data type specific format
    public object? GetValue(IServiceProvider serviceProvider)
    {
        if (DatapointType != null)
        {
            var formatter = serviceProvider?.GetService<IGroupValueFormatter>();
            if (formatter != null)
            {
                return formatter.GetCanonicalValue(RawAsdu, DatapointType);
            }
        }
        // return the raw value as default
        return Value;
    }

    // This method produces the human readable version
    public string? GetFormattedValue(IServiceProvider serviceProvider)
    {
        if (Value == null) return null;
        if (DatapointType != null)
        {
            var formatter = serviceProvider?.GetService<IGroupValueFormatter>();
            if (formatter != null)
            {
                return formatter.Format(RawAsdu, DatapointType);
            }
        }
        // return the raw value (formatted) as default
        return (Value is byte[] bytes) ? Convert.ToHexString(bytes) : Value.ToString();
    }
}
#pragma warning restore
