/*
 * Holds authorize request and response payloads. Parse accepts each only at an exact length, 5 and
 * 1 bytes, and rejects anything else with null.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer
{
    public sealed class AuthorizeRequestAsdu : Asdu
    {
        private AuthorizeRequestAsdu(byte[] rawAsdu) : base(rawAsdu)
        {
        }

        public static AuthorizeRequestAsdu Parse(Apci _, byte[] rawAsdu)
        {
            if (rawAsdu.Length != 5)
            {
                return null;
            }

            return new AuthorizeRequestAsdu(rawAsdu);
        }

        /// <summary>
        /// The 32-bit key is read from bytes 1 to 4. Byte 0 is required by Parse but not exposed,
        /// and ToString prints the key as eight hex digits.
        /// </summary>
        public uint Key => BufferExtractor.ExtractUInt32(RawAsdu, 1);
        public override string ToString() => $"Key={Key:X8}h";
    }

    public sealed class AuthorizeResponseAsdu : Asdu
    {
        private AuthorizeResponseAsdu(byte[] rawAsdu) : base(rawAsdu)
        {
        }

        public static AuthorizeResponseAsdu Parse(Apci _, byte[] rawAsdu)
        {
            if (rawAsdu.Length != 1)
            {
                return null;
            }

            return new AuthorizeResponseAsdu(rawAsdu);
        }

        public byte Level => RawAsdu[0];

        public override string ToString() => $"Level={Level}";
    }
}
