/*
 * Decodes a property value ASDU that has an 8-byte extended header. The header holds a 16-bit
 * object type, a 12-bit instance, a 12-bit property id, an element count and a 16-bit start index,
 * and the value bytes follow it. Parse returns null for anything shorter than the header. Format
 * builds comma-separated text and uses IPropertyInformation from the service provider for names
 * when one is registered. It leaves out instance, start and count when they equal 1.
 */
using System;
using System.Linq;
using System.Text;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;

public sealed class PropertyExtendedValueAsdu : Asdu
{
    private PropertyExtendedValueAsdu(byte[] rawAsdu)
        : base(rawAsdu)
    {
    }

    public static PropertyExtendedValueAsdu? Parse(Apci a, byte[] rawAsdu)
    {
        return rawAsdu.Length < 8 ? null : new PropertyExtendedValueAsdu(rawAsdu);
    }

    public ushort ObjectType => BufferExtractor.ExtractUInt16(RawAsdu, 0);
    /// <summary>
    /// The instance is byte 2 followed by the high nibble of byte 3; bytes 0x01,0x23 give 0x12 =
    /// 18, and the low nibble 3 becomes the top of PropertyId.
    /// </summary>
    public ushort Instance => (ushort)((RawAsdu[2] << 4) | ((RawAsdu[3] & 0xf0) >> 4));
    public ushort PropertyId => (ushort)(((RawAsdu[3] & 0x0f) << 8) | RawAsdu[4]);
    public byte NumberOfElements => RawAsdu[5];
    public ushort StartIndex => BufferExtractor.ExtractUInt16(RawAsdu, 6);
    /// <summary>
    /// Each access copies a new array, so Format's two reads make two copies.
    /// </summary>
    public byte[] Data => RawAsdu.Skip(8).ToArray();

    /// <inheritdoc />
    public override string Format(IServiceProvider? serviceProvider)
    {
        var sb = new StringBuilder();
        var propertyInformation = serviceProvider?.GetService<IPropertyInformation>();

        sb.Append(propertyInformation?.GetInterfaceObjectName(ObjectType) ?? $"OT-{ObjectType}");

        if (Instance != 1)
            sb.Append($"[{Instance}]");
        sb.Append($",PID={propertyInformation?.GetPropertyName(ObjectType, PropertyId) ?? PropertyId.ToString()}");

        if (StartIndex != 1)
            sb.Append($",Start={StartIndex}");

        if (NumberOfElements != 1)
            sb.Append($",NumberOfElements={NumberOfElements}");

        // The value part is appended only when bytes follow the 8-byte header.
        if (Data.Length != 0)
        {
            var formattedValue =
                propertyInformation.FormatPropertyValue(ObjectType, PropertyId, StartIndex, NumberOfElements, Data);
            sb.Append($",Data={formattedValue}");
        }

        return sb.ToString();
    }
}
