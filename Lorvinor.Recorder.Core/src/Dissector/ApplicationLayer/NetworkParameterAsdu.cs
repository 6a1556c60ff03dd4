/*
 * Decodes a network parameter ASDU of at least three bytes into an object type, a property id and
 * any trailing test info or result bytes. Format renders them with names from an
 * IPropertyInformation service when one is registered.
 */
using System.Text;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class NetworkParameterAsdu : Asdu
{
    private NetworkParameterAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    public static NetworkParameterAsdu? Parse(Apci a, byte[] rawAsdu) { return (rawAsdu.Length >= 3) ? new(rawAsdu) : null; }

    public ushort ObjectType => BufferExtractor.ExtractUInt16(RawAsdu, 0);
    public byte PropertyId => RawAsdu[2];
    /// <summary>
    /// The span views RawAsdu from offset 3 without copying; with exactly three bytes its length is
    /// zero.
    /// </summary>
    public Span<byte> TestInfoResult => new(RawAsdu, 3, RawAsdu.Length - 3);

    public override string Format(IServiceProvider serviceProvider)
    {
        StringBuilder sb = new StringBuilder();
        IPropertyInformation? pi = serviceProvider?.GetService<IPropertyInformation>();
        sb.Append(pi?.GetInterfaceObjectName(ObjectType) ?? $"OT-{ObjectType}");
        sb.Append($",PID={pi?.GetPropertyName(ObjectType, PropertyId) ?? PropertyId.ToString()}");
        // With no provider or service the fallbacks give text such as OT-11,PID=52, and
        // TestInfo/Result is added only when bytes follow.
        if (TestInfoResult.Length > 0) sb.Append($",TestInfo/Result={Convert.ToHexString(TestInfoResult)}h");
        return sb.ToString();
    }
}
#pragma warning restore
