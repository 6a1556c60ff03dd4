/*
 * Decodes extended function-property request and response payloads. A five-byte header packs a
 * 16-bit object type, a 12-bit instance and a 12-bit property id, and the response adds a return
 * code byte. Format asks the provider for an optional IPropertyInformation service to get object
 * and property names. It falls back to numbers when there is no provider, no service or no name.
 */
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Text;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer
{
    public sealed class FunctionPropertyExtendedRequestAsdu : Asdu
    {
        private FunctionPropertyExtendedRequestAsdu(byte[] rawAsdu) : base(rawAsdu)
        {
        }

        public static FunctionPropertyExtendedRequestAsdu Parse(Apci _, byte[] rawAsdu)
        {
            if (rawAsdu.Length < 5)
            {
                return null;
            }

            return new FunctionPropertyExtendedRequestAsdu(rawAsdu);
        }


        public ushort ObjectType => BufferExtractor.ExtractUInt16(RawAsdu, 0);

        /// <summary>
        /// The instance is byte 2 shifted left four bits plus the upper nibble of byte 3. The
        /// property id is the lower nibble of byte 3 shifted left eight bits plus byte 4. For bytes
        /// 2 to 4 of 00 1A 05, Instance is 1 and PropertyId is 0xA05, which is 2565.
        /// </summary>
        public ushort Instance => (ushort)((RawAsdu[2] << 4) | ((RawAsdu[3] & 0xF0) >> 4));

        public ushort PropertyId => (ushort)(((RawAsdu[3] & 0x0F) << 8) | RawAsdu[4]);

        /// <summary>
        /// Each read builds a new array of the bytes from index 5 on; it is empty when the payload
        /// is exactly five bytes.
        /// </summary>
        public byte[] Data => RawAsdu.Skip(5).ToArray();


        public override string Format(IServiceProvider serviceProvider)
        {
            var sb = new StringBuilder();
            var propertyInformation = serviceProvider?.GetService<IPropertyInformation>();

            sb.Append(propertyInformation?.GetInterfaceObjectName(ObjectType) ?? $"OT-{ObjectType}");
            // Instance 1 is left out of the text, so only other instances appear in brackets after
            // the object name.
            if (Instance != 1)
            {
                sb.Append($"[{Instance}]");
            }
            sb.Append($",PID={propertyInformation?.GetPropertyName(ObjectType, PropertyId) ?? PropertyId.ToString()}");
            if (Data.Length != 0)
            {
                sb.Append($",Data={Convert.ToHexString(Data)}h");
            }

            return sb.ToString();
        }
    }

    public sealed class FunctionPropertyExtendedResponseAsdu : Asdu
    {
        private FunctionPropertyExtendedResponseAsdu(byte[] rawAsdu) : base(rawAsdu)
        {
        }

        public static FunctionPropertyExtendedResponseAsdu Parse(Apci _, byte[] rawAsdu)
        {
            if (rawAsdu.Length < 6)
            {
                return null;
            }

            return new FunctionPropertyExtendedResponseAsdu(rawAsdu);
        }


        public ushort ObjectType => BufferExtractor.ExtractUInt16(RawAsdu, 0);

        public ushort Instance => (ushort)((RawAsdu[2] << 4) | ((RawAsdu[3] & 0xF0) >> 4));

        public ushort PropertyId => (ushort)(((RawAsdu[3] & 0x0F) << 8) | RawAsdu[4]);
        /// <summary>
        /// The return code follows the shared five-byte header, which is why Parse demands at least
        /// six bytes and Data starts at index 6.
        /// </summary>
        public byte ReturnCode => RawAsdu[5];
        public byte[] Data => RawAsdu.Skip(6).ToArray();

        public override string Format(IServiceProvider serviceProvider)
        {
            var sb = new StringBuilder();
            var propertyInformation = serviceProvider?.GetService<IPropertyInformation>();

            sb.Append(propertyInformation?.GetInterfaceObjectName(ObjectType) ?? $"OT-{ObjectType}");
            if (Instance != 1)
            {
                sb.Append($"[{Instance}]");
            }
            sb.Append($",PID={propertyInformation?.GetPropertyName(ObjectType, PropertyId) ?? PropertyId.ToString()}");
            sb.Append($",RetCode={ReturnCode:X2}h");
            if (Data.Length != 0)
            {
                sb.Append($",Data={Convert.ToHexString(Data)}h");
            }

            return sb.ToString();
        }
    }
}
