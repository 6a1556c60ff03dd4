/*
 * Holds ADC read request and response payloads. Each Parse checks for one exact byte count and
 * returns null for any other length; otherwise it keeps the array, and the properties read it at
 * fixed offsets.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer
{
    public sealed class AdcReadRequestAsdu : Asdu
    {
        private AdcReadRequestAsdu(byte[] rawAsdu) : base(rawAsdu)
        {
        }

        /// <summary>
        /// The Apci argument is ignored, so only the length decides. A 2-byte payload is read as
        /// channel, then count.
        /// </summary>
        public static AdcReadRequestAsdu Parse(Apci _, byte[] rawAsdu)
        {
            if (rawAsdu.Length != 2)
            {
                return null;
            }

            return new AdcReadRequestAsdu(rawAsdu);
        }

        public byte Channel => RawAsdu[0];

        public byte Count => RawAsdu[1];
        public override string ToString() => $"Channel={Channel},Count={Count}";
    }

    public sealed class AdcReadResponseAsdu : Asdu
    {
        private AdcReadResponseAsdu(byte[] rawAsdu) : base(rawAsdu)
        {
        }

        public static AdcReadResponseAsdu Parse(Apci _, byte[] rawAsdu)
        {
            if (rawAsdu.Length != 4)
            {
                return null;
            }

            return new AdcReadResponseAsdu(rawAsdu);
        }

        public byte Channel => RawAsdu[0];

        public byte Count => RawAsdu[1];

        /// <summary>
        /// The 16-bit value comes from bytes 2 and 3, which the exact 4-byte check in Parse
        /// guarantees exist.
        /// </summary>
        public ushort Value => BufferExtractor.ExtractUInt16(RawAsdu, 2);

        public override string ToString() => $"Channel={Channel},Count={Count},Value={Value}";
    }
}
