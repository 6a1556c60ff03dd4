/*
 * Decodes function-property request and response payloads that address a property by a one-byte
 * object index and a one-byte property id; the response adds a return code. Parse enforces minimum
 * lengths of 2 and 3. Format renders the index, the property name or number, the return code in
 * hex and any trailing data in hex.
 */
using Lorvinor.Recorder.Core.MetaData;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Text;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer
{
    public sealed class FunctionPropertyRequestAsdu : Asdu
    {
        private FunctionPropertyRequestAsdu(byte[] rawAsdu) : base(rawAsdu)
        {
        }

        public static FunctionPropertyRequestAsdu Parse(Apci _, byte[] rawAsdu)
        {
            if (rawAsdu.Length < 2)
            {
                return null;
            }

            return new FunctionPropertyRequestAsdu(rawAsdu);
        }


        public byte ObjectIndex => RawAsdu[0];

        public byte PropertyId => RawAsdu[1];

        public byte[] Data => RawAsdu.Skip(2).ToArray();

        public override string Format(IServiceProvider serviceProvider)
        {
            var sb = new StringBuilder();
            var propertyInformation = serviceProvider?.GetService<IPropertyInformation>();

            sb.Append($"ObjIdx#{ObjectIndex}");
            // Object index 0 is looked up with object type 0, and any other index passes null. A
            // null name or a missing service falls back to the numeric property id.
            sb.Append($",PID={propertyInformation?.GetPropertyName(ObjectIndex == 0 ? 0 : null, PropertyId) ?? PropertyId.ToString()}");
            if (Data.Length != 0)
            {
                sb.Append($",Data={Convert.ToHexString(Data)}h");
            }

            return sb.ToString();
        }
    }

    public sealed class FunctionPropertyResponseAsdu : Asdu
    {
        private FunctionPropertyResponseAsdu(byte[] rawAsdu) : base(rawAsdu)
        {
        }

        public static FunctionPropertyResponseAsdu Parse(Apci _, byte[] rawAsdu)
        {
            if (rawAsdu.Length < 3)
            {
                return null;
            }

            return new FunctionPropertyResponseAsdu(rawAsdu);
        }


        public byte ObjectIndex => RawAsdu[0];

        public byte PropertyId => RawAsdu[1];
        public byte ReturnCode => RawAsdu[2];

        /// <summary>
        /// Holds the bytes after the return code, copied fresh on each read; when this is empty,
        /// the Data part is left out of the text.
        /// </summary>
        public byte[] Data => RawAsdu.Skip(3).ToArray();

        public override string Format(IServiceProvider serviceProvider)
        {
            var sb = new StringBuilder();
            var propertyInformation = serviceProvider?.GetService<IPropertyInformation>();

            sb.Append($"ObjIdx#{ObjectIndex}");
            sb.Append($",PID={propertyInformation?.GetPropertyName(ObjectIndex == 0 ? 0 : null, PropertyId) ?? PropertyId.ToString()}");
            sb.Append($",RetCode={ReturnCode:X2}h");
            if (Data.Length != 0)
            {
                sb.Append($",Data={Convert.ToHexString(Data)}h");
            }

            return sb.ToString();
        }
    }
}
