/*
 * Parses two variable-length domain address payloads, one led by a type byte and one led by a
 * 6-byte serial number. Parse checks only a minimum length, and the trailing address bytes are
 * exposed as spans over the same array.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer
{
    public sealed class DomainAddressAsdu : Asdu
    {
        private DomainAddressAsdu(byte[] rawAsdu) : base(rawAsdu)
        {
        }

        public static DomainAddressAsdu Parse(Apci _, byte[] rawAsdu)
        {
            if (rawAsdu.Length < 2)
            {
                return null;
            }

            return new DomainAddressAsdu(rawAsdu);
        }

        public byte Type => RawAsdu[0];




        // Type = 0: Coordinator Address 0-510
        // Type = 1: Line address      0-255
        // Type = 2: Domain Address    0-255 BAU Session-Key Length
        public Span<byte> DomainAddress => Type != 0 ? new(RawAsdu, 1, RawAsdu.Length - 1) : new Span<byte>(RawAsdu);

        /// <summary>
        /// For type 0 the span covers the whole payload, type byte included. For any other type it
        /// starts after the type byte, and the minimum length of 2 keeps it non-empty.
        /// </summary>
        public override string ToString() => $"DoA={Convert.ToHexString(DomainAddress)}h";
    }

    public sealed class DomainAddressSerialNumberAsdu : Asdu
    {
        private DomainAddressSerialNumberAsdu(byte[] rawAsdu) : base(rawAsdu)
        {
        }

        public static DomainAddressSerialNumberAsdu Parse(Apci _, byte[] rawAsdu)
        {
            if (rawAsdu.Length < 6)
            {
                return null;
            }

            return new DomainAddressSerialNumberAsdu(rawAsdu);
        }

        /// <summary>
        /// Bytes 0 to 5 form the serial number, printed as twelve hex digits. The domain address
        /// span is empty for a payload of exactly 6 bytes, and ToString then omits the DoA part.
        /// </summary>
        public ulong SerialNumber => BufferExtractor.ExtractUInt48(RawAsdu, 0);


        public Span<byte> DomainAddress => new(RawAsdu, 6, RawAsdu.Length - 6);

        public override string ToString()
        {
            if (RawAsdu.Length > 6)
            {
                return $"SerialNumber={SerialNumber:X12}h,DoA={Convert.ToHexString(DomainAddress)}h";
            }

            return $"SerialNumber={SerialNumber:X12}h";
        }
    }
}
