/*
 * Decodes a system network parameter ASDU: a 16-bit object type, a 12-bit property id, then test
 * info or result bytes. Parse needs 4 bytes, and Format names the object and property through
 * IPropertyInformation when it is available.
 */
using System;
using System.Text;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;

public sealed class SystemNetworkParameterAsdu : Asdu
{
    private SystemNetworkParameterAsdu(byte[] rawAsdu)
        : base(rawAsdu)
    {
    }

    public static SystemNetworkParameterAsdu? Parse(Apci a, byte[] rawAsdu)
    {
        return rawAsdu.Length < 4 ? null : new SystemNetworkParameterAsdu(rawAsdu);
    }

    public ushort ObjectType => BufferExtractor.ExtractUInt16(RawAsdu, 0);
    /// <summary>
    /// Byte 2 and the high nibble of byte 3 give the id; bytes 0x03,0x70 give 0x37 = 55.
    /// </summary>
    public ushort PropertyId => (ushort)((RawAsdu[2] << 4) | (RawAsdu[3] >> 4));
    /// <summary>
    /// Starts at byte 4, so the low nibble of byte 3 belongs to neither field.
    /// </summary>
    public Span<byte> TestInfoResult => new Span<byte>(RawAsdu, 4, RawAsdu.Length - 4);

    /// <inheritdoc />
    public override string Format(IServiceProvider? serviceProvider)
    {
        var sb = new StringBuilder();
        var propertyInformation = serviceProvider?.GetService<IPropertyInformation>();

        sb.Append(propertyInformation?.GetInterfaceObjectName(ObjectType) ?? $"OT-{ObjectType}");
        sb.Append($",PID={propertyInformation?.GetPropertyName(ObjectType, PropertyId) ?? PropertyId.ToString()}");
        
        // The hex block is appended only when bytes follow the header.
        if (TestInfoResult.Length > 0)
            sb.Append($",TestInfo/Result={Convert.ToHexString(TestInfoResult)}h");

        return sb.ToString();
    }
}
