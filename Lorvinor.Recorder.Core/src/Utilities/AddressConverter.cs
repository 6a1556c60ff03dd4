using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Lorvinor.Recorder.Core.Dissector;

namespace Lorvinor.Recorder.Core.Utilities
{
	/// <summary>
    /// Provides methods for formatting and parsing KNX addresses.
    /// </summary>
    public static class AddressConverter
    {
	    private static readonly Regex IndividualAddressRegex = new Regex(@"^(?<a>\d+)\.(?<l>\d+)\.(?<d>\d+)$");
	    private static readonly Regex GroupAddressRegex = new Regex(@"^(?<m>\d+)(/(?<i>\d+))?/(?<s>\d+)$");
	    private static readonly Regex IndividualAddressWithWildcardsRegex = new Regex(@"^(?<a>(\d+|\*))\.(?<l>(\d+|\*))\.(?<d>(\d+|\*))$");
	    private static readonly Regex SerialNumberRegex = new Regex(@"^(?<m>[0-9A-Fa-f]{4}):?(?<n>[0-9A-Fa-f]{8})$");
	    private static readonly Regex GroupAddressWithWildcardsRegex = new Regex(@"^(?<m>(\d+|\*))(/(?<i>(\d+|\*)))?/(?<s>(\d+|\*))$");

        /// <summary>
        /// Formats the KNX group address in textual format.
        /// </summary>
        /// <param name="addr">the group address</param>
        /// <param name="levels">the group address format (2 for 2-level, 3 for 3-level). 0 or 1 will be interpreted as free style</param>
        /// <returns>textual form of the address</returns>
        public static string FormatGroupAddress(UInt16 addr, int levels = 3)
        {
            switch (levels)
            {
                case 0:
                case 1:
                    return addr.ToString();
                case 2:
                    return string.Format("{0}/{1}", addr >> 11, addr & 0x7FF);
                case 3:
                default:
                    return string.Format("{0}/{1}/{2}", addr >> 11, (addr & 0x700) >> 8, addr & 0xFF);
            }
        }

        /// <summary>
        /// Formats the KNX group address in textual format with leading zeroes. This guarantees that addresses
        /// order lexically the same way then order numerically.
        /// </summary>
        /// <param name="addr">the group address</param>
        /// <param name="levels">the group address format (2 for 2-level, 3 for 3-level). 0 or 1 will be interpreted as free style</param>
        /// <returns>textual form of the address</returns>
        public static string FormatGroupAddressWithLeadingZeroes(UInt16 addr, int levels = 3)
        {
            switch (levels)
            {
                case 0:
                case 1:
                    return addr.ToString();
                case 2:
                    return string.Format("{0:D2}/{1:D4}", addr >> 11, addr & 0x7FF);
                case 3:
                default:
                    return string.Format("{0:D2}/{1:D1}/{2:D3}", addr >> 11, (addr & 0x700) >> 8, addr & 0xFF);
            }
        }

        /// <summary>
        /// Formats the KNX physical address in textual format.
        /// </summary>
        /// <param name="addr">the address</param>
        /// <returns>textual form of the address</returns>
        public static string FormatIndividualAddress(UInt16 addr)
        {
            return string.Format("{0}.{1}.{2}", addr >> 12, (addr & 0xF00) >> 8, addr & 0xFF);
        }

        /// <summary>
        /// Formats the KNX physical address in textual format with leading zeroes. This guarantees that addresses
        /// order lexically the same way then order numerically.
        /// </summary>
        /// <param name="addr">the address</param>
        /// <returns>textual form of the address</returns>
        public static string FormatIndividualAddressWithLeadingZeroes(UInt16 addr)
        {
            return string.Format("{0:D2}.{1:D2}.{2:D3}", addr >> 12, (addr & 0xF00) >> 8, addr & 0xFF);
        }

        /// <summary>
        /// Tries to parse the address as a group address.
        /// </summary>
        /// <param name="str">the address string</param>
        /// <param name="addr">returns the address</param>
        /// <returns>whether the parse succeeded</returns>
        public static bool TryParseAsGroupAddress(string str, out UInt16 addr)
        {
            var m = GroupAddressRegex.Match(str);
            if (m.Success && IsInRange(m, "m", 31) && IsInRange(m, "i", 7) && IsInRange(m, "s", m.Groups["i"].Success ? 0xFF : 0x7FF))
            {
                addr = m.Groups["i"].Success
                    ? (UInt16)((Convert.ToByte(m.Groups["m"].Value) << 11) | (Convert.ToByte(m.Groups["i"].Value) << 8) | Convert.ToByte(m.Groups["s"].Value))
                    : (UInt16)((Convert.ToByte(m.Groups["m"].Value) << 11) | Convert.ToUInt16(m.Groups["s"].Value));
                return true;
            }
            else
            {
                return UInt16.TryParse(str, out addr);
            }
        }

        /// <summary>
        /// Tries to parse the address as a physical address.
        /// </summary>
        /// <param name="str">the address string</param>
        /// <param name="addr">returns the address</param>
        /// <returns>whether the parse succeeded</returns>
        public static bool TryParseAsIndividualAddress(string str, out UInt16 addr)
        {
            Match m = IndividualAddressRegex.Match(str);
            if (m.Success && IsInRange(m, "a", 15) && IsInRange(m, "l", 15) && IsInRange(m, "d", 0xFF))
            {
                addr = (UInt16)((Convert.ToByte(m.Groups["a"].Value) << 12) | (Convert.ToByte(m.Groups["l"].Value) << 8) | Convert.ToByte(m.Groups["d"].Value));
                return true;
            }
            else
            {
                return UInt16.TryParse(str, out addr);
            }
        }

        /// <summary>
        /// Tries to parse the address as a group address that contains wildcards.
        /// </summary>
        /// <param name="str">the address string</param>
        /// <param name="addr">returns the address</param>
        /// <param name="mask">returns the mask</param>
        /// <returns>whether the parse succeeded</returns>
        public static bool TryParseAsGroupAddressWithWildcards(string str, out UInt16 addr, out UInt16 mask)
        {
            mask = 0xffff;

            var m = GroupAddressWithWildcardsRegex.Match(str);
            if (m.Success && IsInRange(m, "m", 31) && IsInRange(m, "i", 7) && IsInRange(m, "s", m.Groups["i"].Success ? 0xFF : 0x7FF))
            {
                // check if we're in 3-level or 2-level mode
                if (m.Groups["i"].Success)
                {
                    // 3-level mode
                    addr = (UInt16)(
                        ((m.Groups["m"].Value == "*") ? 0 : Convert.ToByte(m.Groups["m"].Value) << 11) |
                        ((m.Groups["i"].Value == "*") ? 0 : Convert.ToByte(m.Groups["i"].Value) << 8) |
                        ((m.Groups["s"].Value == "*") ? 0 : Convert.ToByte(m.Groups["s"].Value)));
                    if (m.Groups["m"].Value == "*")
                        mask = (UInt16) (mask & 0x7FF);
                    if (m.Groups["i"].Value == "*")
                        mask = (UInt16) (mask & 0xF8FF);
                    if (m.Groups["s"].Value == "*")
                        mask = (UInt16) (mask & 0xFF00);
                }
                else
                {
                    // 2-level mode
                    addr = (UInt16) (
                        ((m.Groups["m"].Value == "*") ? 0 : Convert.ToByte(m.Groups["m"].Value) << 11) |
                        ((m.Groups["s"].Value == "*") ? 0 : Convert.ToUInt16(m.Groups["s"].Value)));
                    if (m.Groups["m"].Value == "*")
                        mask = (UInt16) (mask & 0x7FF);
                    if (m.Groups["s"].Value == "*")
                        mask = (UInt16) (mask & 0xF800);
                }

                return true;
            }
            else
            {
                return UInt16.TryParse(str, out addr);
            }
        }

        /// <summary>
        /// Tries to parse the address as a physical address that contains wildcards.
        /// </summary>
        /// <param name="str">the address string</param>
        /// <param name="addr">returns the address</param>
        /// <param name="mask">returns the mask</param>
        /// <returns>whether the parse succeeded</returns>
        public static bool TryParseAsIndividualAddressWithWildcards(string str, out UInt16 addr, out UInt16 mask)
        {
            mask = 0xffff;

            var m = IndividualAddressWithWildcardsRegex.Match(str);
            if (m.Success && IsInRange(m, "a", 15) && IsInRange(m, "l", 15) && IsInRange(m, "d", 0xFF))
            {
                addr = (UInt16)(
                    ((m.Groups["a"].Value == "*") ? 0 : Convert.ToByte(m.Groups["a"].Value) << 12) |
                    ((m.Groups["l"].Value == "*") ? 0 : Convert.ToByte(m.Groups["l"].Value) << 8) |
                    ((m.Groups["d"].Value == "*") ? 0 : Convert.ToByte(m.Groups["d"].Value)));
                if (m.Groups["a"].Value == "*")
                    mask = (UInt16) (mask & 0xFFF);
                if (m.Groups["l"].Value == "*")
                    mask = (UInt16) (mask & 0xF0FF);
                if (m.Groups["d"].Value == "*")
                    mask = (UInt16) (mask & 0xFF00);

                return true;
            }
            else
            {
                return UInt16.TryParse(str, out addr);
            }
        }

        /// <summary>
        /// Tells whether a matched address part is absent, a wildcard or a number that fits its field (at most <paramref name="max"/>).
        /// </summary>
        private static bool IsInRange(Match m, string part, int max)
        {
            return !m.Groups[part].Success || m.Groups[part].Value == "*" || (int.TryParse(m.Groups[part].Value, out var value) && value <= max);
        }

        /// <summary>
        /// Formats a KNX serial number (manufacturer code and device number) in textual format.
        /// </summary>
        /// <param name="serialNumber">the 48-bit serial number</param>
        /// <returns>textual form of the serial number, e.g. 00FA:12345678</returns>
        public static string FormatSerialNumber(UInt64 serialNumber)
        {
            return string.Format("{0:X4}:{1:X8}", (serialNumber >> 32) & 0xFFFF, serialNumber & 0xFFFFFFFF);
        }

        /// <summary>
        /// Tries to parse a KNX serial number in the form written by <see cref="FormatSerialNumber"/>.
        /// </summary>
        /// <param name="str">the serial number string</param>
        /// <param name="serialNumber">returns the serial number</param>
        /// <returns>whether the parse succeeded</returns>
        public static bool TryParseAsSerialNumber(string str, out SerialNumber serialNumber)
        {
            Match m = SerialNumberRegex.Match(str);
            serialNumber = m.Success ? UInt64.Parse(m.Groups["m"].Value + m.Groups["n"].Value, NumberStyles.AllowHexSpecifier) : null;
            return m.Success;
        }
    }
}
