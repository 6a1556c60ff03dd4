/*
 * Reads a compact fast-acknowledge block with one bit per slot, eight slots per byte, and slot 0
 * in bit 0 of the first byte. Slots 0 to 63 are accepted, and slots past the data report not
 * acked. AckSlots and ToString walk all 8 × Length slots.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.AdditionalInfo;

public sealed class RfShortFastAckInfo : AdditionalInfo
{
    internal RfShortFastAckInfo(byte[] buffer, byte offset)
        : base(buffer, offset)
    {
    }

    public bool IsAcked(int ackSlot)
    {
        if (ackSlot is < 0 or >= 64)
        {
            throw new ArgumentOutOfRangeException(nameof(ackSlot));
        }

        if (ackSlot / 8 >= Length)
        {
            return false;
        }

        // Slot 10 tests bit 2, mask 0x04, of Data[1].
        return (Data[ackSlot / 8] & (0x01 << (ackSlot % 8))) != 0;
    }

    public IEnumerable<byte> AckSlots => Enumerable.Range(0, 8 * Length)
        .Where(IsAcked)
        .Select(ackSlot => (byte)ackSlot);

    IEnumerable<string> GetAsRanges()
    {
        var ackArray = Enumerable.Range(0, 8 * Length).Select(IsAcked);
        var ranges = FormattingHelper.GetTrueRanges(ackArray);

        return ranges.Select(r => r.last == r.first ? $"{r.first}" : $"{r.first}-{r.last}");
    }

    public override string ToString() => $"Ack={string.Join(",", GetAsRanges())}";
}
