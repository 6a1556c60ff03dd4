/*
 * Reads a fast-acknowledge block as consecutive two-byte slots, status byte then info byte, using
 * the Data and Length supplied by the AdditionalInfo base. GetStatus and GetInfo reject slots
 * outside 0 to 63 and return 0 for slots beyond the data. IsAcked tests bit 0 of the status, and
 * AckSlots and ToString walk slots from 0 up to Length / 2 through IsAcked.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.AdditionalInfo;

public sealed class RfFastAckInfo : AdditionalInfo
{
    internal RfFastAckInfo(byte[] buffer, byte offset)
        : base(buffer, offset)
    {
    }

    public byte GetStatus(int ackSlot)
    {
        if (ackSlot is < 0 or >= 64)
        {
            throw new ArgumentOutOfRangeException(nameof(ackSlot));
        }

        // With Length 6 there are three slots: slot 1 reads Data[2], and slot 3 lies past the data
        // and yields 0. An odd trailing byte is dropped by the integer division.
        return ackSlot < Length / 2 ? Data[2 * ackSlot] : (byte)0;
    }

    public byte GetInfo(int ackSlot)
    {
        if (ackSlot is < 0 or >= 64)
        {
            throw new ArgumentOutOfRangeException(nameof(ackSlot));
        }

        return ackSlot < Length / 2 ? Data[(2 * ackSlot) + 1] : (byte)0;
    }

    public bool IsAcked(int ackSlot)
    {
        return (GetStatus(ackSlot) & 0x01) != 0;
    }

    /// <summary>
    /// Each slot below Length / 2 is passed to IsAcked, so this relies on that count staying within
    /// the 64 slots GetStatus accepts.
    /// </summary>
    public IEnumerable<byte> AckSlots => Enumerable.Range(0, Length / 2)
        .Where(IsAcked)
        .Select(ackSlot => (byte)ackSlot);

    IEnumerable<string> GetAsRanges()
    {
        var ackArray = Enumerable.Range(0, Length / 2).Select(IsAcked);
        var ranges = FormattingHelper.GetTrueRanges(ackArray);

        // Each (first, last) tuple becomes a single number or a dashed span, so ranges (0,2) and
        // (5,5) make ToString return "Ack=0-2,5".
        return ranges.Select(r => r.last == r.first ? $"{r.first}" : $"{r.first}-{r.last}");
    }

    public override string ToString() => $"Ack={string.Join(",", GetAsRanges())}";
}
