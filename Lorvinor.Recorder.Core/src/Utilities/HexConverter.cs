/*
 * Converts between byte arrays and uppercase hex strings without separators, decoding two
 * characters per byte.
 */
using System;

namespace Lorvinor.Recorder.Core.Utilities
{
    public static class HexConverter
    {
        public static string FormatHex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        public static byte[] ParseHexData(string data)
        {
            return ParseHexData(data, 0, data.Length);
        }

        /// <summary>
        /// Length counts characters, so "0A1F" with offset 0 and length 4 gives the bytes 0x0A and
        /// 0x1F. With an odd length, integer division drops the last character.
        /// </summary>
        public static byte[] ParseHexData(string data, int offset, int length)
        {
            // convert to bytes
            var bytes = new byte[length/2];
            for (int i = 0; i < length/2; i++)
            {
                bytes[i] = (byte)((GetHexVal(data[offset + 2 * i]) << 4) | GetHexVal(data[offset + 2 * i + 1]));
            }
            return bytes;
        }

        private static byte GetHexVal(Char hex)
        {
            // A character above 'Z' is treated as a lowercase letter, so 'f' and 'F' both give 15.
            if (hex > 'Z')
                return (byte)(hex - 'a' + 10);
            else if (hex > '9')
                return (byte)(hex - 'A' + 10);
            else
                return (byte)(hex - '0');
        }
    }
}
