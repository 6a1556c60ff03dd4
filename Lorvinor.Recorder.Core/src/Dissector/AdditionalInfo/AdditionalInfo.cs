/*
 * Reads one tagged block out of a shared frame buffer: the first byte is the type, the second is
 * the payload length, and the payload follows. Create looks at the type byte and returns the
 * matching subclass, or a plain AdditionalInfo for unrecognised types. Every property reads the
 * buffer again on each access, because nothing is copied or cached. A Data span is only valid if
 * offset + 2 + Length fits inside the array.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Lorvinor.Recorder.Core.Dissector.AdditionalInfo;

public class AdditionalInfo
{
    /// <summary>
    /// Held by reference and read on every property access, so later writes to the array show up in
    /// Type, Length and Data.
    /// </summary>
    private readonly byte[] _buffer;
    /// <summary>
    /// Offsets are a byte, so a block can only start within the first 256 bytes of the buffer.
    /// </summary>
    private readonly byte _offset;

    protected AdditionalInfo(byte[] buffer, byte offset)
    {
        _buffer = buffer;
        _offset = offset;
    }

    /// <summary>
    /// Dispatch checks nothing but the type byte; the subclass reads its fields lazily from Data
    /// when they are first used.
    /// </summary>
    public static AdditionalInfo Create(byte[] buffer, byte offset)
    {
        return (AdditionalInfoType)buffer[offset] switch
        {
            AdditionalInfoType.RfMediumInfo => new RfMediumInfo(buffer, offset),
            AdditionalInfoType.BusmonStatusInfo => new BusmonitorStatusInfo(buffer, offset),
            AdditionalInfoType.RelativeTimestamp => new RelativeTimestampInfo(buffer, offset),
            AdditionalInfoType.ExtendedRelativeTimestamp => new ExtendedRelativeTimestampInfo(buffer, offset),
            AdditionalInfoType.RfMultiInfo => new RfMultiInfo(buffer, offset),
            AdditionalInfoType.RfPrePostamble => new RfPrePostAmbleInfo(buffer, offset),
            AdditionalInfoType.RfFastAckInfo => new RfFastAckInfo(buffer, offset),
            AdditionalInfoType.RfShortFastAckInfo => new RfShortFastAckInfo(buffer, offset),
            AdditionalInfoType.ExtRfMultiInfo => new ExtRfMultiInfo(buffer, offset),
            _ => new AdditionalInfo(buffer, offset)
        };
    }

    [Browsable(false)] public AdditionalInfoType Type => (AdditionalInfoType)_buffer[_offset];
    [Browsable(false)] public byte Length => _buffer[_offset + 1];
    /// <summary>
    /// The payload starts right after the type and length bytes; for example, offset 5 with a
    /// length byte of 2 covers bytes 7 and 8, and an overrunning length makes the Span constructor
    /// throw.
    /// </summary>
    [Browsable(false)] public Span<byte> Data => new Span<byte>(_buffer, _offset + 2, Length);

    public override string ToString()
    {
        return $"{Type}";
    }
}

public sealed class BusmonitorStatusInfo : AdditionalInfo
{
    public BusmonitorStatusInfo(byte[] buffer, byte offset)
        : base(buffer, offset)
    {
    }

    /// <summary>
    /// All flags and the 3-bit sequence number share the first payload byte: bits 7, 6, 5 and 3 are
    /// flags and bits 0–2 are the sequence number.
    /// </summary>
    public bool FrameError => (Data[0] & 0x80) != 0;
    public bool BitError => (Data[0] & 0x40) != 0;
    public bool ParityError => (Data[0] & 0x20) != 0;
    public bool FrameLost => (Data[0] & 0x08) != 0;
    public byte SequenceNumber => (byte)(Data[0] & 0x07);

    /// <summary>
    /// Status 0xA3 sets 0x80 and 0x20 with sequence 3, so the text is "FP3"; with no flags set,
    /// only the digit is printed.
    /// </summary>
    public override string ToString() => $"{(FrameError ? "F" : "")}{(BitError ? "B" : "")}{(ParityError ? "P" : "")}{(FrameLost ? "L" : "")}{SequenceNumber}";
}

public sealed class ExtendedRelativeTimestampInfo : AdditionalInfo
{
    public ExtendedRelativeTimestampInfo(byte[] buffer, byte offset)
        : base(buffer, offset)
    {
    }

    public uint Ticks => Utilities.BufferExtractor.ExtractUInt32(Data);

    public override string ToString() => $"{Ticks}";
}

public sealed class ExtRfMultiInfo : AdditionalInfo
{
    internal ExtRfMultiInfo(byte[] buffer, byte offset)
        : base(buffer, offset)
    {
    }

    /// <summary>
    /// The extracted 16-bit value is reinterpreted as signed, so 0xFFB0 reads as -80; the third
    /// payload byte must also exist for ExpectedOccupiedFastAcks.
    /// </summary>
    public short Rssi => (short)Utilities.BufferExtractor.ExtractUInt16(Data);
    public byte ExpectedOccupiedFastAcks => Data[2];

    public override string ToString() => $"Rssi={Rssi} ExpOccAcks={ExpectedOccupiedFastAcks}";
}

public sealed class RelativeTimestampInfo : AdditionalInfo
{
    public RelativeTimestampInfo(byte[] buffer, byte offset)
        : base(buffer, offset)
    {
    }

    public ushort Ticks => Utilities.BufferExtractor.ExtractUInt16(Data);

    public override string ToString() => $"{Ticks}";
}
