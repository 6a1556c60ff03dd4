/*
 * Decodes a seven-byte property description response into object index, property id and index,
 * data type, write flag, element count and access levels, and renders them as one line.
 */
using Knx.Falcon;
using System.Text;
using Lorvinor.Recorder.Core.MetaData;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class PropertyDescriptionResponseAsdu : Asdu
{
    private PropertyDescriptionResponseAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    public static PropertyDescriptionResponseAsdu? Parse(Apci a, byte[] rawAsdu) { return rawAsdu.Length == 7 ? new(rawAsdu) : null; }

    public byte ObjectIndex => RawAsdu[0];
    public byte PropertyId => RawAsdu[1];
    public byte PropertyIndex => RawAsdu[2];
    /// <summary>
    /// Byte 3 packs the write flag in bit 7 and the data type in bits 0 to 5; bit 6 is not read.
    /// </summary>
    public bool IsWritable => (RawAsdu[3] & 0b_1000_0000) != 0;
    public PropertyDataType Type => (PropertyDataType)(RawAsdu[3] & 0b_0011_1111);
    /// <summary>
    /// Twelve bits: the low nibble of byte 4 above byte 5, so 01 2C gives 300, in the range 0 to
    /// 4095.
    /// </summary>
    public ushort MaxNumberOfElements => (ushort)(((RawAsdu[4] & 0b_0000_1111) << 8) | RawAsdu[5]);
    /// <summary>
    /// Byte 6 holds the read level in its high nibble and the write level in its low one, so 32h
    /// gives Access=3/2 and !Wr marks a cleared write flag.
    /// </summary>
    public byte ReadLevel => (byte)((RawAsdu[6] & 0b_1111_0000) >> 4);
    public byte WriteLevel => (byte)(RawAsdu[6] & 0b_0000_1111);

    public override string Format(IServiceProvider serviceProvider)
    {
        StringBuilder sb = new StringBuilder();
        IPropertyInformation? pi = serviceProvider?.GetService<IPropertyInformation>();

        sb.Append($"ObjIdx#{ObjectIndex}");
        sb.Append($",PID={pi?.GetPropertyName(ObjectIndex != 0 ? null : 0, PropertyId) ?? PropertyId.ToString()}");
        sb.Append($",PropIdx={PropertyIndex}");
        sb.Append($",Type={Type}");
        if (MaxNumberOfElements > 1) sb.Append($"[{MaxNumberOfElements}]");
        sb.Append($",{(IsWritable ? "" : "!")}Wr,Access={ReadLevel}/{WriteLevel}");
        return sb.ToString();
    }
}
#pragma warning restore
