/*
 * Lays out secure ASDUs: byte 0 is the SCF and, for all of them, the last four bytes are read as
 * the MAC. A data ASDU has a 6-byte sequence number at byte 1 and the encrypted APDU between byte
 * 7 and the MAC, so 11 bytes is the smallest with an empty payload. Sync request and response both
 * carry three 6-byte fields after the SCF, which is why Parse needs exactly 19 bytes.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.ApplicationLayer;

public abstract class SecureAsdu : Asdu
{
    protected SecureAsdu(byte[] rawAsdu)
        : base(rawAsdu)
    {
        
    }

    public byte SCF => RawAsdu[0];
    /// <summary>
    /// The MAC is always the final four bytes, wherever the body ends.
    /// </summary>
    public byte[] Mac => BufferExtractor.Extract(RawAsdu, RawAsdu.Length - 4, 4);
}

public sealed class SecureDataAsdu : SecureAsdu
{
    private SecureDataAsdu(byte[] rawAsdu)
        : base(rawAsdu)
    {
    }

    public static SecureDataAsdu? Parse(Apci a, byte[] rawAsdu)
    {
        return rawAsdu.Length < 11 ? null : new SecureDataAsdu(rawAsdu);
    }

    public ulong SequenceNumber => BufferExtractor.ExtractUInt48(RawAsdu, 1);
    /// <summary>
    /// The length removes 11 bytes (1 SCF, 6 sequence, 4 MAC); a 20-byte ASDU gives 9 encrypted
    /// bytes starting at index 7.
    /// </summary>
    public byte[] EncryptedApdu => BufferExtractor.Extract(RawAsdu, 7, RawAsdu.Length - 11);

    public override string ToString() => $"SCF={SCF:X2},Seq={SequenceNumber}";
}

public sealed class SecureSyncRequestAsdu : SecureAsdu
{
    private SecureSyncRequestAsdu(byte[] rawAsdu)
        : base(rawAsdu)
    {
    }
        
    public static SecureSyncRequestAsdu? Parse(Apci a, byte[] rawAsdu)
    {
        return rawAsdu.Length != 19 ? null : new SecureSyncRequestAsdu(rawAsdu);
    }

    public ulong SequenceNumberLocal => BufferExtractor.ExtractUInt48(RawAsdu, 1);
    public ulong SerialNumber => BufferExtractor.ExtractUInt48(RawAsdu, 7);
    public ulong Challenge => BufferExtractor.ExtractUInt48(RawAsdu, 13);

    /// <summary>
    /// X12 pads the 48-bit serial number to twelve hex digits.
    /// </summary>
    public override string ToString() => $"SCF={SCF:X2},Serial={SerialNumber:X12}";
}

public sealed class SecureSyncResponseAsdu : SecureAsdu
{
    public SecureSyncResponseAsdu(byte[] rawAsdu) : base(rawAsdu)
    {
    }

    public static SecureSyncResponseAsdu? Parse(Apci a, byte[] rawAsdu)
    {
        return rawAsdu.Length != 19 ? null : new SecureSyncResponseAsdu(rawAsdu);
    }
        
    /// <summary>
    /// Response fields sit at offsets 1, 7 and 13, the same positions as the request fields but
    /// holding different values.
    /// </summary>
    public ulong ChallengeXorRandom => BufferExtractor.ExtractUInt48(RawAsdu, 1);
    public ulong SequenceNumberRemote => BufferExtractor.ExtractUInt48(RawAsdu, 7);
    public ulong SequenceNumberLocal => BufferExtractor.ExtractUInt48(RawAsdu, 13);

    public override string ToString() => $"SCF={SCF:X2},SeqLoc={SequenceNumberLocal}";
}
