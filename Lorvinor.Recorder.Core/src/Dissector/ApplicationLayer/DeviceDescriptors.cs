/*
 * Parses device descriptor read and response payloads, whose first byte is the descriptor type.
 * The read must be exactly one byte; the response needs at least one, and everything after the
 * type is the descriptor.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer
{
    public sealed class DeviceDescriptorReadAsdu : Asdu
    {
        private DeviceDescriptorReadAsdu(byte[] rawAsdu) : base(rawAsdu)
        {
        }

        public static DeviceDescriptorReadAsdu Parse(Apci _, byte[] rawAsdu)
        {
            if (rawAsdu.Length != 1)
            {
                return null;
            }

            return new DeviceDescriptorReadAsdu(rawAsdu);
        }


        public byte Type => RawAsdu[0];

        public override string ToString() => $"#{Type}";
    }

    public sealed class DeviceDescriptorResponseAsdu : Asdu
    {
        private DeviceDescriptorResponseAsdu(byte[] rawAsdu) : base(rawAsdu)
        {
        }

        public static DeviceDescriptorResponseAsdu Parse(Apci _, byte[] rawAsdu)
        {
            if (rawAsdu.Length < 1)
            {
                return null;
            }

            return new DeviceDescriptorResponseAsdu(rawAsdu);
        }


        public byte Type => RawAsdu[0];

        // for type = 0 - 6 byte device descriptor 
        public Span<byte> DeviceDescriptor => new(RawAsdu, 1, RawAsdu.Length - 1);

        /// <summary>
        /// A response holding only the type byte gives an empty span, so the text becomes "#n=h"
        /// with no hex digits.
        /// </summary>
        public override string ToString() => $"#{Type}={Convert.ToHexString(DeviceDescriptor)}h";
    }
}
