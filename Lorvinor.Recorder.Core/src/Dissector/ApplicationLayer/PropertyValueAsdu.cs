/*
 * Decodes the compact property value ASDU: object index, property id, a 4-bit element count packed
 * with a 12-bit start index, then value bytes. Parse returns null below the 4-byte header. Format
 * addresses the property by object index instead of object type, because this layout carries no
 * type.
 */
using System;
using System.Linq;
using System.Text;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;

public sealed class PropertyValueAsdu : Asdu
{
    private PropertyValueAsdu(byte[] rawAsdu)
        : base(rawAsdu)
    {
    }

    public static PropertyValueAsdu? Parse(Apci a, byte[] rawAsdu)
    {
        return rawAsdu.Length < 4 ? null : new PropertyValueAsdu(rawAsdu);
    }

    public byte ObjectIndex => RawAsdu[0];
    public byte PropertyId => RawAsdu[1];
    /// <summary>
    /// The low nibble of byte 2 and byte 3 form the start index; bytes 0x10,0x01 give start 1 and,
    /// on the next line, count 1.
    /// </summary>
    public ushort StartIndex => (ushort)(((RawAsdu[2] & 0x0f) << 8) | RawAsdu[3]);
    public byte NumberOfElements => (byte)((RawAsdu[2] & 0xf0) >> 4);
    public byte[] Data => RawAsdu.Skip(4).ToArray();

    /// <inheritdoc />
    public override string Format(IServiceProvider? serviceProvider)
    {
        var sb = new StringBuilder();
        var propertyInformation = serviceProvider?.GetService<IPropertyInformation>();

        sb.Append($"ObjIdx#{ObjectIndex}");
        // Only object index 0 is looked up as object type 0; any other index passes null as the
        // object type.
        sb.Append($",PID={propertyInformation?.GetPropertyName(ObjectIndex == 0 ? (ushort)0 : null, PropertyId) ?? PropertyId.ToString()}");

        if (StartIndex != 1)
            sb.Append($",Start={StartIndex}");

        if (NumberOfElements != 1)
            sb.Append($",NumberOfElements={NumberOfElements}");

        if (Data.Length != 0)
        {
            var formattedValue = propertyInformation.FormatPropertyValue(ObjectIndex == 0 ? (ushort)0 : null, PropertyId, StartIndex, NumberOfElements, Data);
            sb.Append($",Data={formattedValue}");
        }

        return sb.ToString();
    }
}
