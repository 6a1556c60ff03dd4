/*
 * Decodes a seven-byte extended property description read in which the 12-bit instance, property
 * id and property index share bytes. Format renders the object name, the instance and the
 * property.
 */
using System.Text;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class PropertyExtendedDescriptionReadAsdu : Asdu
{
    private PropertyExtendedDescriptionReadAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    public static PropertyExtendedDescriptionReadAsdu? Parse(Apci a, byte[] rawAsdu) { return rawAsdu.Length == 7 ? new(rawAsdu) : null; }

    public ushort ObjectType => BufferExtractor.ExtractUInt16(RawAsdu, 0);
    /// <summary>
    /// Byte 2 forms the high eight bits and the high nibble of byte 3 the low four; the id takes
    /// that byte's low nibble, so 00 1F 05 gives instance 1 and id F05h.
    /// </summary>
    public ushort Instance => (ushort)((RawAsdu[2] << 4) | ((RawAsdu[3] & 0xF0) >> 4));
    public ushort PropertyId => (ushort)(((RawAsdu[3] & 0x0f) << 8) | RawAsdu[4]);
    public ushort PropertyIndex => (ushort)(((RawAsdu[5] & 0x0f) << 8) | RawAsdu[6]);

    public override string Format(IServiceProvider serviceProvider)
    {
        StringBuilder sb = new StringBuilder();
        IPropertyInformation? pi = serviceProvider?.GetService<IPropertyInformation>();

        sb.Append(pi?.GetInterfaceObjectName(ObjectType) ?? $"OT-{ObjectType}");
        // Instance 1 is left out of the text, and a zero property id falls back to printing the
        // index.
        if (Instance != 1) sb.Append($"[{Instance}]");
        if (PropertyId != 0) sb.Append($",PID={pi?.GetPropertyName(ObjectType, PropertyId) ?? PropertyId.ToString()}");
        else sb.Append($",PropIdx={PropertyIndex}");
        return sb.ToString();
    }
}
#pragma warning restore
