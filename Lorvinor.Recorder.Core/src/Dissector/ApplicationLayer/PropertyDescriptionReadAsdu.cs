/*
 * Decodes a three-byte property description read (object index, property id, property index) into
 * one line of text.
 */
using System.Text;
using Lorvinor.Recorder.Core.MetaData;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
#pragma warning disable CS1591

public sealed class PropertyDescriptionReadAsdu : Asdu
{
    private PropertyDescriptionReadAsdu(byte[] rawAsdu) : base(rawAsdu) { }
    public static PropertyDescriptionReadAsdu? Parse(Apci a, byte[] rawAsdu) { return rawAsdu.Length == 3 ? new(rawAsdu) : null; }

    public byte ObjectIndex => RawAsdu[0];
    public byte PropertyId => RawAsdu[1];
    public byte PropertyIndex => RawAsdu[2];

    public override string Format(IServiceProvider serviceProvider)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append($"ObjIdx#{ObjectIndex}");
        // A zero property id means the property is chosen by index, so bytes 03 00 05 print
        // ObjIdx#3,PropIdx=5; otherwise the id is shown and the index is left out.
        if (PropertyId != 0)
        {
            IPropertyInformation? pi = serviceProvider?.GetService<IPropertyInformation>();
            // The name lookup gets object type 0 only for object index 0; any other index passes
            // null.
            sb.Append($",PID={pi?.GetPropertyName(ObjectIndex != 0 ? null : 0, PropertyId) ?? PropertyId.ToString()}");
        }
        else
        {
            sb.Append($",PropIdx={PropertyIndex}");
        }
        return sb.ToString();
    }
}
#pragma warning restore
