/*
 * Decodes a user memory ASDU: byte 0 packs a 4-bit count with the top four address bits, and bytes
 * 1–2 complete a 20-bit address ahead of the data.
 */
using System;
using System.Linq;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;

public sealed class UserMemoryAsdu : Asdu
{
    private UserMemoryAsdu(byte[] rawAsdu)
        : base(rawAsdu)
    {
    }

    public static UserMemoryAsdu? Parse(Apci a, byte[] rawAsdu)
    {
        return rawAsdu.Length < 3 ? null : new UserMemoryAsdu(rawAsdu);
    }

    public byte Count => (byte)(RawAsdu[0] & 0x0f);
    /// <summary>
    /// Bytes 0x12,0x34,0x56 give address 0x13456 and count 2; X4 sets only a minimum width, so all
    /// five digits print.
    /// </summary>
    public uint Address => (uint)((RawAsdu[0] & 0xf0) << 12 | RawAsdu[1] << 8 | RawAsdu[2]);
    public byte[] Data => RawAsdu.Skip(3).ToArray();

    public override string ToString()
    {
        if (Data.Length == 0)
            return $"Address={Address:X4}h,Count={Count}";
        return $"Address={Address:X4}h,Count={Count},Data={Convert.ToHexString(Data)}h";
    }
}
