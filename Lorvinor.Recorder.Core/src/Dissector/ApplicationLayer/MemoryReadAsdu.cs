/*
 * Decodes a memory-read payload in which the first byte is the count and the next two bytes are a
 * big-endian address, which ToString prints in hex.
 */
using System;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer
{
    public sealed class MemoryReadAsdu : Asdu
    {
        public MemoryReadAsdu(Byte[] rawAsdu) : base(rawAsdu)
        { }

        public Byte Count { get { return RawAsdu[0]; } }

        /// <summary>
        /// The high byte comes first, so payload bytes 0x12 and 0x34 give the address 0x1234.
        /// </summary>
        public UInt16 Address { get { return (UInt16) ((RawAsdu[1] << 8) | RawAsdu[2]); } }

        public override String ToString(String format)
        {
            return String.Format("Address={0:X4},Count={1}", Address, Count);
        }
    }
}
