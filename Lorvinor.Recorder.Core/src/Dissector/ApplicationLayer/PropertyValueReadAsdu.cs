/*
 * Decodes a property-read payload from four fixed byte positions in the raw bytes.
 */
using System;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer
{
    public sealed class PropertyValueReadAsdu : Asdu
    {
        public PropertyValueReadAsdu(Byte[] rawAsdu) : base(rawAsdu)
        {
        }

        public Byte ObjectIndex { get { return RawAsdu[0]; } }

        public Byte PropertyId { get { return RawAsdu[1]; } }

        /// <summary>
        /// Byte 2 is split into two nibbles: the low nibble forms the top bits of a 12-bit start
        /// index and the high nibble is the element count, so 0x12 followed by 0x34 gives Start=564
        /// and Count=1.
        /// </summary>
        public UInt16 StartIndex { get { return (UInt16) (((RawAsdu[2] & 0xF) << 8) | RawAsdu[3]); } }

        public Byte NumberOfElements { get { return (Byte) ((RawAsdu[2] & 0xF0) >> 4); } }

        public override String ToString(String format)
        {
            return String.Format("ObjIdx={0},PID={1},Start={2},Count={3}", ObjectIndex, PropertyId, StartIndex, NumberOfElements);
        }
    }
}
