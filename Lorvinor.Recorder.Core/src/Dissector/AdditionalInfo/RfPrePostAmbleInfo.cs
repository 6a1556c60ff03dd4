/*
 * Reads a three-byte block: a 16-bit preamble length decoded by BufferExtractor from bytes 0–1,
 * and a one-byte postamble length at byte 2.
 */
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Dissector.AdditionalInfo;

public sealed class RfPrePostAmbleInfo : AdditionalInfo
{
    internal RfPrePostAmbleInfo(byte[] buffer, byte offset)
        : base(buffer, offset)
    {
    }

    public ushort PreambleLength => BufferExtractor.ExtractUInt16(Data, 0);

    public byte PostambleLength => Data[2];

    public override string ToString() => $"Preamble={PreambleLength} Postamble={PostambleLength}";
}
