/*
 * Parses confirmed restart payloads by exact length: a 2-byte request of erase code and channel,
 * and a 3-byte response of return code and a 16-bit time. Any other length yields null, and
 * ToString renders the fields as name=value pairs.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer
{
    public sealed class ConfirmedRestartRequestAsdu : Asdu
    {
        private ConfirmedRestartRequestAsdu(byte[] rawAsdu) : base(rawAsdu)
        {
        }

        public static ConfirmedRestartRequestAsdu Parse(Apci _, byte[] rawAsdu)
        {
            if (rawAsdu.Length != 2)
            {
                return null;
            }

            return new ConfirmedRestartRequestAsdu(rawAsdu);
        }

        public byte EraseCode => RawAsdu[0];

        public byte Channel => RawAsdu[1];

        public override string ToString() => $"EraseCode={EraseCode},Channel={Channel}";
    }

    public sealed class ConfirmedRestartResponseAsdu : Asdu
    {
        private ConfirmedRestartResponseAsdu(byte[] rawAsdu) : base(rawAsdu)
        {
        }

        public static ConfirmedRestartResponseAsdu Parse(Apci _, byte[] rawAsdu)
        {
            if (rawAsdu.Length != 3)
            {
                return null;
            }

            return new ConfirmedRestartResponseAsdu(rawAsdu);
        }

        public byte ReturnCode => RawAsdu[0];
        /// <summary>
        /// Bytes 1 and 2 form the 16-bit value that ToString prints with an "s" suffix.
        /// </summary>
        public ushort RequiredSeconds => BufferExtractor.ExtractUInt16(RawAsdu, 1);

        public override string ToString() => $"RetCode={ReturnCode},Time={RequiredSeconds}s";
    }
}
