/*
 * Decodes the confirmation of an extended property write. It uses the same 8-byte header layout as
 * the extended value ASDU, then a result code at byte 8 and any result bytes after it. Parse
 * rejects anything shorter than 9 bytes. Format uses the same optional name lookups and leaves out
 * fields equal to 1, but it always prints the result code. It prints the result data only when
 * some is present.
 */
using System;
using System.Linq;
using System.Text;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;

public sealed class PropertyExtendedValueWriteConAsdu : Asdu
{
    private PropertyExtendedValueWriteConAsdu(byte[] rawAsdu)
        : base(rawAsdu)
    {
    }

    public static PropertyExtendedValueWriteConAsdu? Parse(Apci a, byte[] rawAsdu)
    {
        return rawAsdu.Length < 9 ? null : new PropertyExtendedValueWriteConAsdu(rawAsdu);
    }

    public ushort ObjectType => BufferExtractor.ExtractUInt16(RawAsdu, 0);
    /// <summary>
    /// The 12-bit instance comes from byte 2 and the high nibble of byte 3, and the low nibble
    /// starts the 12-bit PropertyId on the next line.
    /// </summary>
    public ushort Instance => (ushort)((RawAsdu[2] << 4) | ((RawAsdu[3] & 0xf0) >> 4));
    public ushort PropertyId => (ushort)(((RawAsdu[3] & 0x0f) << 8) | RawAsdu[4]);
    public byte NumberOfElements => RawAsdu[5];
    public ushort StartIndex => BufferExtractor.ExtractUInt16(RawAsdu, 6);
    public byte ResultCode => RawAsdu[8];
    /// <summary>
    /// A view over the array with no copy; it is empty when the ASDU is exactly 9 bytes, which
    /// Parse allows.
    /// </summary>
    public Span<byte> ResultData => new Span<byte>(RawAsdu, 9, RawAsdu.Length - 9);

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

        // The code is printed as two hex digits with an "h" suffix, so 5 becomes "RetCode=05h".
        sb.Append($",RetCode={ResultCode:X2}h");

        if (ResultData.Length > 0)
            sb.Append($",ResultData={Convert.ToHexString(ResultData)}h");

        return sb.ToString();
    }
}
