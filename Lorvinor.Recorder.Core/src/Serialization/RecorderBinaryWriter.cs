/*
 * Encodes logger events into the segmented binary format that RecorderBinaryReader decodes. OnOpen
 * must run first: it positions the stream and writes the four-byte signature for a new file, and
 * until then every write method silently does nothing. Write emits one record per event, starting
 * a new segment when the time offset no longer fits or a pool has grown past its limit.
 * StartSegment resets the time base and both pools that WriteString and WriteData use to replace
 * repeats with short index references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Utilities;

namespace Lorvinor.Recorder.Core.Serialization;

/// <summary>
/// Writes event data in the custom binary Recorder format.
/// </summary>
public class RecorderBinaryWriter : RecorderStreamWriter
{
    private BinaryWriter _binaryWriter;
    private readonly byte _version;

    /// <summary>
    /// Time of the last written event in whole milliseconds; MinValue forces a segment record
    /// before the first event, also when appending to an existing file.
    /// </summary>
    private DateTime _lastSegmentTime = DateTime.MinValue;

    private const int MaxSegmentStrings = 50;

    /// <summary>
    /// Pool limits are only checked between events, so one event can overshoot them; 16,000 stays
    /// under the 14-bit index limit of the two-byte form.
    /// </summary>
    private const int MaxSegmentData = 16_000;

    private readonly Dictionary<string, ushort> _segmentStrings = new Dictionary<string, ushort>(MaxSegmentStrings);
    private readonly Dictionary<byte[], ushort> _segmentData = new Dictionary<byte[], ushort>(MaxSegmentData, new ByteArrayComparer());

    /// <summary>
    /// Creates a binary file writer from an existing <see cref="Stream" />.
    /// </summary>
    /// <param name="stream">The stream to write to.</param>
    /// <param name="serviceProvider">A service provider to use for DI services (logging) etc.</param>
    /// <param name="version">The version of the Recorder format to write. Defaults to 2.</param>
    public RecorderBinaryWriter(Stream stream, IServiceProvider serviceProvider, byte version = 2) : base(stream, serviceProvider)
    {
        if (version < 1 || version > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(version));
        }

        _version = version;
    }

    /// <inheritdoc />
    public override void OnOpen()
    {
        // A seekable stream that already holds data is appended to and keeps its signature; empty
        // or non-seekable streams get a new signature.
        if (Stream.CanSeek && Stream.Length > 0)
        {
            Stream.Seek(0, SeekOrigin.End);
        }

        _binaryWriter = new BinaryWriter(Stream);

        if (!Stream.CanSeek || Stream.Length == 0) // write header
        {
            _binaryWriter.Write(new byte[] { 0x52, 0x45, 0x43, 0x1A });
        }
    }

    /// <inheritdoc />
    public override void OnClose() => _binaryWriter?.Flush();

    /// <inheritdoc />
    public override void Flush() => _binaryWriter?.Flush();

    /// <inheritdoc />
    public override void Write(IEnumerable<LoggerEvent> loggerEvents)
    {
        if (_binaryWriter == null)
        {
            return; // abort if not initialized
        }

        foreach (var loggerEvent in loggerEvents)
        {
            // need to start new segment?
            var subTicks = (loggerEvent.Timestamp.Ticks - _lastSegmentTime.Ticks) / TimeSpan.TicksPerMillisecond + 10;
            // Example: 25.4 ms after the last event gives 25 + 10 = 35. A negative value (more
            // than about 10 ms earlier) or one too large for the ushort starts a new segment based
            // on this event's own millisecond, so the recomputed offset is 10.
            if (subTicks is < 0 or >= ushort.MaxValue || _segmentStrings.Count > MaxSegmentStrings || _segmentData.Count > MaxSegmentData)
            {
                StartSegment(loggerEvent.Timestamp);
                subTicks = (loggerEvent.Timestamp.Ticks - _lastSegmentTime.Ticks) / TimeSpan.TicksPerMillisecond + 10;
            }

            // Events of any other type are skipped without a record.
            switch (loggerEvent)
            {
                // FRAME
                case FrameEvent frameEvent:
                    _binaryWriter.Write((byte)0x54);
                    _binaryWriter.Write((ushort)subTicks);
                    this.WriteData(frameEvent.RawData);
                    this.WriteString(frameEvent.Interface);
                    if (_version >= 2)
                    {
                        this.WriteTags(loggerEvent.TagList);
                    }

                    // The base advances by the encoded whole milliseconds, not the exact
                    // timestamp, so it equals the time the reader reconstructs.
                    _lastSegmentTime = _lastSegmentTime.AddTicks((subTicks - 10) * TimeSpan.TicksPerMillisecond);
                    break;
                // META
                case MetaEvent metaEvent:
                    // Every meta event uses the generic record type, storing its type as a raw
                    // byte.
                    _binaryWriter.Write((byte)0x4D);
                    _binaryWriter.Write((ushort)subTicks);
                    _binaryWriter.Write((byte)metaEvent.Type);
                    this.WriteString(metaEvent.Interface);
                    if (_version >= 2)
                    {
                        this.WriteTags(loggerEvent.TagList);
                    }

                    _lastSegmentTime = _lastSegmentTime.AddTicks((subTicks - 10) * TimeSpan.TicksPerMillisecond);
                    break;
                // LOAD
                case BusloadEvent busloadEvent:
                    _binaryWriter.Write((byte)0x4C);
                    _binaryWriter.Write((ushort)subTicks);
                    _binaryWriter.Write(busloadEvent.Mean);
                    _binaryWriter.Write(busloadEvent.Maximum);
                    this.WriteString(busloadEvent.Interface);

                    if (_version >= 2)
                    {
                        this.WriteTags(loggerEvent.TagList);
                    }
                    _lastSegmentTime = _lastSegmentTime.AddTicks((subTicks - 10) * TimeSpan.TicksPerMillisecond);
                    break;
            }
        }
    }

    private void StartSegment(DateTime baseTime)
    {
        if (_binaryWriter == null)
        {
            return; // abort if not initialized
        }

        // Truncating to whole milliseconds matches the Int64 millisecond count written below, so
        // writer and reader start from the same base.
        _lastSegmentTime = new DateTime(baseTime.Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond);

        // clear pools
        _segmentStrings.Clear();
        // Indices restart at 1 in every segment, as the reader clears its lists at the same
        // record.
        _segmentData.Clear();

        _binaryWriter.Write((byte)0x52);
        _binaryWriter.Write(_version);
        _binaryWriter.Write(_lastSegmentTime.Ticks / TimeSpan.TicksPerMillisecond);
    }

    private void WriteString(string str)
    {
        if (_binaryWriter == null)
        {
            return; // abort if not initialized
        }

        switch (str)
        {
            case null:
                _binaryWriter.Write((byte)0b10000000);
                break;
            case "":
                _binaryWriter.Write((byte)0b00000000);
                break;
            default:
            {
                // A known string is written as its 1-based index: below 64 as one byte with bit 7
                // set (index 3 gives 0x83), otherwise two bytes with bits 7 and 6 set in the first
                // (index 100 gives 0xC0 0x64). Starting at 1 keeps a short reference from
                // equalling the null marker 0x80.
                if (_segmentStrings.TryGetValue(str, out var index))
                {
                    if (index < 0b01000000)
                    {
                        _binaryWriter.Write((byte)(0b10000000 | index));
                    }
                    else
                    {
                        _binaryWriter.Write((byte)((index >> 8) | 0b11000000));
                        _binaryWriter.Write((byte)index);
                    }
                }
                else
                {
                    // Added before its bytes are written, with the number the reader assigns when
                    // it appends the decoded string.
                    _segmentStrings.Add(str, (ushort)(_segmentStrings.Count + 1));

                    var bytes = Encoding.UTF8.GetBytes(str);
                    // UTF-8 byte count: under 64 it takes one byte, otherwise the two-byte form
                    // with bit 6 set, e.g. 300 bytes gives 0x41 0x2C.
                    var length = (ushort)bytes.Length;

                    if (length < 0b01000000)
                    {
                        _binaryWriter.Write((byte)length);
                    }
                    else
                    {
                        _binaryWriter.Write((byte)((length >> 8) | 0b01000000));
                        _binaryWriter.Write((byte)length);
                    }

                    _binaryWriter.Write(bytes);
                }

                break;
            }
        }
    }

    private void WriteTags(IReadOnlyList<string> tags)
    {
        if (_binaryWriter == null)
        {
            return; // abort if not initialized
        }

        switch (tags)
        {
            case null:
                _binaryWriter.Write((byte)0b00000000);
                break;
            default:
                {
                    // At most 254 tags are written; a null list and an empty list both become a
                    // count of 0.
                    var length = (byte)Math.Min(254, tags.Count);
                    _binaryWriter.Write(length);
                    for (var i = 0; i < length; ++i)
                    {
                        this.WriteString(tags[i]);
                    }
                    break;
                }
        }
    }

    private void WriteData(byte[] data)
    {
        if (_binaryWriter == null)
        {
            return; // abort if not initialized
        }

        switch (data)
        {
            case null:
                _binaryWriter.Write((byte)0b10000000);
                break;
            // An empty array gets the empty marker and is never pooled.
            case []:
                _binaryWriter.Write((byte)0b00000000);
                break;
            default:
                {
                    // Lookups go through ByteArrayComparer; the prefix scheme matches WriteString,
                    // with separate pool numbering.
                    if (_segmentData.TryGetValue(data, out var index))
                    {
                        if (index < 0b01000000)
                        {
                            _binaryWriter.Write((byte)(0b10000000 | index));
                        }
                        else
                        {
                            _binaryWriter.Write((byte)((index >> 8) | 0b11000000));
                            _binaryWriter.Write((byte)index);
                        }
                    }
                    else
                    {
                        _segmentData.Add(data, (ushort)(_segmentData.Count + 1));
                        var length = (ushort)data.Length;
                        if (length < 0b01000000)
                        {
                            _binaryWriter.Write((byte)length);
                        }
                        else
                        {
                            _binaryWriter.Write((byte)((length >> 8) | 0b01000000));
                            _binaryWriter.Write((byte)length);
                        }

                        _binaryWriter.Write(data);
                    }

                    break;
                }
        }
    }
}
