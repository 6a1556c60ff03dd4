/*
 * Decodes a fifteen-byte extended property description response into object type, instance,
 * property id and index, main and sub datapoint numbers, data type, write flag, element count and
 * access levels. Format renders the object, property, type, element count and access levels as one
 * line.
 */
using Knx.Falcon;
using System.Text;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class PropertyExtendedDescriptionResponseAsdu : Asdu
{
    private PropertyExtendedDescriptionResponseAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    public static PropertyExtendedDescriptionResponseAsdu? Parse(Apci a, byte[] rawAsdu) { return rawAsdu.Length == 15 ? new(rawAsdu) : null; }

    public ushort ObjectType => BufferExtractor.ExtractUInt16(RawAsdu, 0);
    /// <summary>
    /// Instance is byte 2 shifted left four plus the high nibble of byte 3; the id takes that
    /// byte's low nibble above byte 4, and the index takes the low nibble of byte 5 above byte 6.
    /// </summary>
    public ushort Instance => (ushort)((RawAsdu[2] << 4) | ((RawAsdu[3] & 0xF0) >> 4));
    public ushort PropertyId => (ushort)(((RawAsdu[3] & 0x0f) << 8) | RawAsdu[4]);
    public ushort PropertyIndex => (ushort)(((RawAsdu[5] & 0x0f) << 8) | RawAsdu[6]);
    public ushort MainDptNumber => BufferExtractor.ExtractUInt16(RawAsdu, 7);
    public ushort SubDptNumber => BufferExtractor.ExtractUInt16(RawAsdu, 9);
    public bool IsWritable => (RawAsdu[11] & 0b_1000_0000) != 0;
    public PropertyDataType Type => (PropertyDataType)(RawAsdu[11] & 0b_0011_1111);
    /// <summary>
    /// Unlike the 12-bit count of the short description, this is a full 16-bit value read at offset
    /// 12.
    /// </summary>
    public ushort MaxNumberOfElements => BufferExtractor.ExtractUInt16(RawAsdu, 12);
    public byte ReadLevel => (byte)((RawAsdu[14] & 0b_1111_0000) >> 4);
    public byte WriteLevel => (byte)(RawAsdu[14] & 0b_0000_1111);

    public override string Format(IServiceProvider serviceProvider)
    {
        StringBuilder sb = new StringBuilder();
        IPropertyInformation? pi = serviceProvider?.GetService<IPropertyInformation>();

        sb.Append(pi?.GetInterfaceObjectName(ObjectType) ?? $"OT-{ObjectType}");
        // Instance 1 and a count of 1 add no bracket suffix; unlike the read, the property id is
        // printed even when it is zero.
        if (Instance != 1) sb.Append($"[{Instance}]");
        sb.Append($",PID={pi?.GetPropertyName(ObjectType, PropertyId) ?? PropertyId.ToString()}");
        sb.Append($",PropIdx={PropertyIndex}");
        sb.Append($",Type={Type}");
        if (MaxNumberOfElements > 1) sb.Append($"[{MaxNumberOfElements}]");
        sb.Append($",{(IsWritable ? "" : "!")}Wr,Access={ReadLevel}/{WriteLevel}");
        return sb.ToString();
    }
}
#pragma warning restore
