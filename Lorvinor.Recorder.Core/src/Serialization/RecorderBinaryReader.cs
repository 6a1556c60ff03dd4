/*
 * Decodes the segmented binary event log written by RecorderBinaryWriter into FrameEvent,
 * MetaEvent and BusloadEvent objects, lazily as the caller enumerates. After a four-byte signature
 * check, the stream is a run of records, each led by a type byte. A segment record resets the time
 * base, the format version and both pools. Each event record carries a millisecond offset from the
 * previous event plus prefixed data, strings and, from version 2, tags. Repeats within a segment
 * are 1-based pool references, so records must be read strictly in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Core.Serialization;

/// <summary>
/// Reader for the custom Recorder file format.
/// </summary>
public class RecorderBinaryReader : RecorderStreamReader
{
    /// <summary>
    /// Version from the latest segment record; it decides whether event records carry tags, and
    /// stays 0 (no tags) before any segment record.
    /// </summary>
    private byte _version;

    /// <summary>
    /// Creates a new instance of a RecorderBinaryReader from a Stream.
    /// </summary>
    /// <param name="stream"></param>
    public RecorderBinaryReader(Stream stream) : base(stream)
    {
    }

    /// <inheritdoc />
    public override IEnumerable<LoggerEvent> Read()
    {
        using var reader = new BinaryReader(Stream);

        var magicBytes = reader.ReadBytes(4);

        if (!new byte[] { 0x52, 0x45, 0x43, 0x1A }.SequenceEqual(magicBytes))
        {
            throw new InvalidDataException();
        }

        // Advanced by every event record, because each offset is relative to the previous event,
        // not to the segment start.
        var lastSegmentTime = DateTime.MinValue;

        // NOTE: Can't use string pool, because we won't know if events' data share the same strings.
        var segmentStrings = new List<string>();

        // NOTE: Can use data pool as we can compare byte arrays instead of references.
        var segmentData = new List<byte[]>();

        while (Stream.Position != Stream.Length)
        {
            var eventTypeByte = reader.ReadByte();

            switch (eventTypeByte)
            {
                // START SEGMENT
                case 0x52:
                    _version = reader.ReadByte();
                    if (_version < 1 || _version > 2)
                    {
                        throw new InvalidDataException();
                    }

                    var longBaseTime = reader.ReadInt64();
                    lastSegmentTime = new DateTime(longBaseTime * TimeSpan.TicksPerMillisecond);

                    // Pool indices are only valid within one segment, so both pools restart empty
                    // here, mirroring the writer.
                    segmentStrings.Clear();
                    segmentData.Clear();

                    break;

                // FRAME
                case 0x54:
                {
                    // The stored value is milliseconds plus 10, so 0 to 9 encode events slightly
                    // earlier than the previous one; e.g. 35 means 25 ms later and 4 means 6 ms
                    // earlier.
                    var subTicks = TimeSpan.TicksPerMillisecond * (reader.ReadUInt16() - 10L);
                    var absoluteTime = lastSegmentTime.AddTicks(subTicks);
                    lastSegmentTime = absoluteTime;

                    // Data, string and tags are read in this fixed order even when the frame is
                    // dropped, so stream position and pools stay aligned with the writer.
                    var bytes = ReadBinaryData(reader, segmentData);
                    var str = ReadBinaryString(reader, segmentStrings);

                    var tagList = _version >= 2 ? ReadBinaryTags(reader, segmentStrings) : null;

                    if (bytes != null)
                    {
                        yield return new FrameEvent(absoluteTime, str ?? "", bytes, tagList);
                    }

                    break;
                }

                // Meta (BUSOFF, identifies initial state)
                case 0x43:
                // Meta (RECORDING, identifies recording state)
                case 0x53:
                // Meta (GENERIC, any further type values are bus-specific, and supported in future software versions)
                case 0x4D:
                {
                    var subTicks = TimeSpan.TicksPerMillisecond * (reader.ReadUInt16() - 10L);
                    var absoluteTime = lastSegmentTime.AddTicks(subTicks);
                    lastSegmentTime = absoluteTime;

                    var type = eventTypeByte switch
                    {
                        0x53 => reader.ReadBoolean() ? MetaEventType.RecordingStarted : MetaEventType.RecordingStopped,
                        0x43 => reader.ReadBoolean() ? MetaEventType.ConnectionEstablished : MetaEventType.ConnectionLost,
                        _ => (MetaEventType)reader.ReadByte(),
                    };
                    var str = ReadBinaryString(reader, segmentStrings);

                    var tagList = _version >= 2 ? ReadBinaryTags(reader, segmentStrings) : null;

                    yield return new MetaEvent(absoluteTime, str ?? "", type, tagList);

                    break;
                }

                // BUSLOAD
                case 0x4C:
                {
                    var subTicks = TimeSpan.TicksPerMillisecond * (reader.ReadUInt16() - 10L);
                    var absoluteTime = lastSegmentTime.AddTicks(subTicks);
                    lastSegmentTime = absoluteTime;

                    var mean = reader.ReadByte();
                    var max = reader.ReadByte();
                    var str = ReadBinaryString(reader, segmentStrings);

                    var tagList = _version >= 2 ? ReadBinaryTags(reader, segmentStrings) : null;

                    yield return new BusloadEvent(absoluteTime, str ?? "", mean, max, tagList);

                    break;
                }

                default:
                    // An unknown record type stops reading, since the start of the next record
                    // cannot be found.
                    throw new InvalidDataException();
            }
        }
    }

    /// <summary>
    /// Prefix scheme: byte 0x80 means null and 0 means empty; bit 6 set means a two-byte form whose
    /// 14 low bits are a length or, with bit 7 also set, a pool index; otherwise bit 7 set means a
    /// 6-bit pool index and clear means a length under 64.
    /// </summary>
    private string ReadBinaryString(BinaryReader reader, List<string> segmentStrings)
    {
        var length = (ushort)reader.ReadByte();

        if (length == 0b10000000)
        {
            // null string
            return null;
        }

        if (length == 0b00000000)
        {
            // empty string
            return "";
        }

        if ((length & 0b01000000) != 0)
        {
            // length of new string
            length = (ushort)((length & ~0b01000000) << 8 | reader.ReadByte());

            // Example: bytes 0xC0 0x64 combine to 0x8064; bit 15 is set, so this is pool entry
            // 100, held at list position 99.
            if ((length & 0b10000000_00000000) != 0)
            {
                return segmentStrings[(length & 0b01111111_11111111) - 1];
            }
        }
        else if ((length & 0b10000000) != 0)
        {
            // string from pool
            return segmentStrings[(length & 0b01111111) - 1];
        }

        // The length counts UTF-8 bytes. Appending gives the new string the index list position
        // plus one, matching the writer's numbering.
        var str = Encoding.UTF8.GetString(reader.ReadBytes(length));
        segmentStrings.Add(str);

        return str;
    }

    private List<string> ReadBinaryTags(BinaryReader reader, List<string> segmentStrings)
    {
        // A count of 0 yields null, so an empty tag list from the writer reads back as null, not
        // as an empty list.
        var length = reader.ReadByte();
        if (length == 00)
        {
            return null;
        }

        var tagList = new List<string>(length);
        for (var i = 0; i < length; i++)
        {
            var str = this.ReadBinaryString(reader, segmentStrings);
            // Null entries are dropped, so the list can be shorter than the count, yet each one is
            // still read to keep the stream aligned.
            if (str != null)
            {
                tagList.Add(str);
            }
        }

        return tagList;
    }

    /// <summary>
    /// Same prefix scheme as ReadBinaryString with its own pool; a pooled entry returns the same
    /// array instance on every reference.
    /// </summary>
    private byte[] ReadBinaryData(BinaryReader reader, List<byte[]> segmentData)
    {
        var length = (ushort)reader.ReadByte();

        if (length == 0b10000000)
        {
            // null data
            return null;
        }

        if (length == 0b00000000)
        {
            // empty data
            return [];
        }

        if ((length & 0b01000000) != 0)
        {
            // length of new data
            length = (ushort)((length & ~0b01000000) << 8 | reader.ReadByte());

            if ((length & 0b10000000_00000000) != 0)
            {
                return segmentData[(length & 0b01111111_11111111) - 1];
            }
        }
        else if ((length & 0b10000000) != 0)
        {
            // data from pool
            return segmentData[(length & 0b01111111) - 1];
        }

        var data = reader.ReadBytes(length);
        segmentData.Add(data);

        return data;
    }
}
