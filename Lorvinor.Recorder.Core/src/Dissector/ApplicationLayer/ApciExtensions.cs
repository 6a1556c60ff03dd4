/*
 * Extension helpers that split an Apci value into bytes and classify it, either by inclusive enum
 * ranges or by bit pattern.
 */
using Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer
{
    public static class ApciExtensions
    {
        public static byte LowByte(this Apci apci) =>
            (byte)(((ushort)apci) & 0x00ff);
        /// <summary>
        /// Only bits 8 and 9 survive the 0x03 mask, so the result is 0 to 3; for 0x3C5 it is 3.
        /// </summary>
        public static byte HighByte(this Apci apci) =>
            (byte)(((ushort)apci >> 8) & 0x03);
        public static bool IsReservedUserMessage(this Apci apci) =>
            apci >= Apci.AUserMsgBegin && apci <= Apci.AUserMsgEnd;
        public static bool IsReservedManufacturerUserMessage(this Apci apci) =>
            apci >= Apci.AManufUserMsgBegin && apci <= Apci.AManufUserMsgEnd;

        /// <summary>
        /// Bits 6 to 9 select a group. Groups 0x180 and 0x1C0 count as short only when the low six
        /// bits are at most 7, so 0x1C5 gives true and 0x1C8 gives false. Groups not listed, such
        /// as 0x0C0, give false.
        /// </summary>
        public static bool IsShortApci(this Apci apci)
        {
            switch ((ushort)apci & 0x3c0)
            {
                case 0x000:
                case 0x040:
                case 0x080:
                case 0x200:
                case 0x240:
                case 0x280:
                case 0x300:
                case 0x340:
                    return true;
                case 0x180:
                case 0x1c0:
                    return (byte)((ushort)apci & 0x3F) <= 0x07;
            }

            return false;
        }
    }
}
