/*
 * Parses an XML communication log into a lazy sequence of recorder events, one per recognized
 * element. Read wraps the stream in NullIgnoringStream, which drops control bytes before the
 * XmlReader sees them, and creates the reader over a static name table so names can be matched by
 * reference. For each element, RawElement captures the name, the known attributes and, for Comment
 * elements, the text; Read then turns Telegram, Connection, RecordStart, RecordStop, Meta and
 * busload Comment elements into events and skips anything else or anything incomplete. Comment and
 * tag strings are deduplicated through a pool that lives for one enumeration.
 */
using System.Text.RegularExpressions;
using System.Xml;
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Core.Serialization;

public class RecorderXmlReader : RecorderStreamReader
{
    /// <summary>
    /// Snapshot of one element; the constructor moves the reader onto the element's attributes and,
    /// for non-empty Comment elements, on to the end tag.
    /// </summary>
    private class RawElement
    {
        public RawElement(XmlReader reader)
        {
            LocalName = reader.LocalName;
            // Taken before MoveToFirstAttribute, because once the reader sits on an attribute
            // IsEmptyElement no longer describes the element.
            var isEmptyElement = reader.IsEmptyElement;
            Timestamp = reader.GetAttribute("Timestamp");
            Comment = reader.GetAttribute("Comment");
            // Attribute names are compared by reference to the atomized strings from NameTable,
            // which works because the XmlReader shares that table and returns those same
            // instances; unknown attributes are ignored, and the values from GetAttribute above
            // are overwritten with the same ones.
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    if (ReferenceEquals(reader.LocalName, TimestampName))
                        Timestamp = reader.Value;
                    else if (ReferenceEquals(reader.LocalName, CommentName))
                        Comment = reader.Value;
                    else if (ReferenceEquals(reader.LocalName, TagsName))
                        Tags = reader.Value;
                    else if (ReferenceEquals(reader.LocalName, RawDataName))
                        RawData = reader.Value;
                    else if (ReferenceEquals(reader.LocalName, DecryptionStatusName))
                        DecryptionStatus = reader.Value;
                    else if (ReferenceEquals(reader.LocalName, DecryptedDataName))
                        DecryptedData = reader.Value;
                    else if (ReferenceEquals(reader.LocalName, StateName))
                        State = reader.Value;
                    else if (ReferenceEquals(reader.LocalName, TypeName))
                        Type = reader.Value;
                } while (reader.MoveToNextAttribute());
            }
            // Keeps the value of the last text node before the first end tag; for
            // <Comment>Busload: 12/40</Comment>, Text becomes "Busload: 12/40".
            if (LocalName == CommentName && !isEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.EndElement)
                        break;
                    if (reader.NodeType == XmlNodeType.Text)
                        Text = reader.Value;
                }
            }
        }

        /// <summary>
        /// Typed as object, so the == comparisons in Read compare references and rely on
        /// atomization.
        /// </summary>
        public object LocalName { get; }
        public string? Timestamp { get; }
        public string? Comment { get; }
        public string? Tags { get; }
        public string? RawData { get; }
        public string? DecryptionStatus { get; }
        public string? DecryptedData { get; }
        public string State { get; }
        public string? Type { get; }
        public string? Text { get; }
    }

    /// <summary>
    /// Read-only, forward-only wrapper; Flush, Seek, SetLength, Write, Length and Position throw
    /// NotSupportedException. It does not override Dispose, so disposing it leaves the wrapped
    /// stream open.
    /// </summary>
    private class NullIgnoringStream : Stream
    {
        private readonly Stream _stream;

        public NullIgnoringStream(Stream stream)
        {
            _stream = stream;
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Removes each byte below 0x20 (tab, CR and LF included) from the chunk, walking backwards
        /// and shifting the tail left by one per removed byte. Example: 41 0A 42 → at i=1 the 42 is
        /// copied over 0A and read drops to 2, giving 41 42. Bytes of multi-byte UTF-8 sequences
        /// are all at or above 0x80 and pass unchanged.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = _stream.Read(buffer, offset, count);
            for (var i = read - 1; i >= 0; i--)
            {
                if (buffer[offset + i] >= 0x20)
                    continue;
                if (i + 1 < read)
                    Buffer.BlockCopy(buffer, offset + i + 1, buffer, offset + i, read - i - 1);
                read--;
            }
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Filled by the static constructor; these are the exact instances the XmlReader returns for
    /// these names.
    /// </summary>
    private static readonly XmlNameTable NameTable;
    private static readonly string TimestampName;
    private static readonly string RawDataName;
    private static readonly string DecryptionStatusName;
    private static readonly string DecryptedDataName;
    private static readonly string StateName;
    private static readonly string TelegramName;
    private static readonly string ConnectionName;
    private static readonly string RecordStartName;
    private static readonly string RecordStopName;
    private static readonly string MetaName;
    private static readonly string TypeName;
    private static readonly string CommentName;
    private static readonly string TagsName;

    public RecorderXmlReader(Stream stream) : base(stream)
    {
        
    }
    /// <summary>
    /// Not anchored, so the pattern can sit anywhere in the comment text; each group is one or more
    /// digits.
    /// </summary>
    private static readonly Regex CommentBusloadRegex = new("Busload: (?<mean>\\d+)/(?<max>\\d+)");
    static RecorderXmlReader()
    {
        NameTable = new NameTable();
        TimestampName = NameTable.Add("Timestamp");
        StateName = NameTable.Add("State");
        RawDataName = NameTable.Add("RawData");
        DecryptionStatusName = NameTable.Add("DecryptionStatus");
        DecryptedDataName = NameTable.Add("DecryptedData");
        TelegramName = NameTable.Add("Telegram");
        ConnectionName = NameTable.Add("Connection");
        RecordStartName = NameTable.Add("RecordStart");
        RecordStopName = NameTable.Add("RecordStop");
        MetaName = NameTable.Add("Meta");
        TypeName = NameTable.Add("Type");
        CommentName = NameTable.Add("Comment");
        TagsName = NameTable.Add("Tags");
    }

    /// <summary>
    /// Iterator method: nothing is read until enumeration starts, and the wrapper and reader are
    /// disposed when enumeration finishes or is abandoned.
    /// </summary>
    public override IEnumerable<LoggerEvent> Read()
    {
        // CheckCharacters = false lets characters outside the XML character range through instead
        // of raising an error.
        var settings = new XmlReaderSettings { CheckCharacters = false };
        var parserContext = new XmlParserContext(NameTable, null, null, XmlSpace.Default);
        using var stream = new NullIgnoringStream(Stream);
        using var reader = XmlReader.Create(stream, settings, parserContext);
        // Maps each comment and tag string to the first instance seen, so repeated values across
        // many elements share one string object.
        var stringPool = new Dictionary<string, string>();
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element)
                continue;

            // The reader is on a start tag here; RawElement may move it to the attributes or, for
            // Comment, to the end tag, and the next Read continues from there.
            var raw = new RawElement(reader);
            // Elements without a Timestamp attribute keep DateTime.MinValue.
            var timestamp = DateTime.MinValue;
            if (raw.Timestamp != null)
            {
                timestamp = ParseDateTime(raw.Timestamp, 0, raw.Timestamp.Length, null, DateTime.MinValue, false);
            }

            var comment = raw.Comment;
            if (comment != null)
            {
                if (stringPool.TryGetValue(comment, out var pool))
                    comment = pool;
                else
                    stringPool.Add(comment, comment);
            }

            List<string>? tags = null;
            if (raw.Tags != null)
            {
                // Split on single spaces, so consecutive spaces yield empty tag strings.
                tags = raw.Tags.Split(' ').Select(s =>
                {
                    if (stringPool.TryGetValue(s, out var v))
                        return v;
                    stringPool.Add(s, s);
                    return s;
                }).ToList();
            }

            if (raw.LocalName == TelegramName)
            {
                // Telegrams without RawData are dropped; Convert.FromHexString throws
                // FormatException on odd length or non-hex characters.
                if (raw.RawData is null) continue;
                // DecryptionStatus is null when the attribute is missing or not a name or number
                // of the enum; DecryptedData is decoded only when present.
                yield return new FrameEvent(
                    timestamp,
                    comment ?? "",
                    Convert.FromHexString(raw.RawData),
                    raw.DecryptionStatus is not null && Enum.TryParse<DecryptionStatus>(raw.DecryptionStatus, out var decryptionStatus)
                        ? decryptionStatus
                        : null,
                    raw.DecryptedData is not null
                        ? Convert.FromHexString(raw.DecryptedData)
                        : null,
                    tags);
            }
            else if (raw.LocalName == ConnectionName)
            {
                // Only State="Established" (case-sensitive) maps to established; any other value,
                // or no State at all, gives ConnectionLost.
                yield return new MetaEvent(
                    timestamp,
                    comment ?? "",
                    raw.State is "Established"
                        ? MetaEventType.ConnectionEstablished
                        : MetaEventType.ConnectionLost,
                    tags);
            }
            else if (raw.LocalName is var localName && (localName == RecordStartName || localName == RecordStopName))
            {
                yield return new MetaEvent(
                    timestamp,
                    comment ?? "",
                    raw.LocalName == RecordStartName
                        ? MetaEventType.RecordingStarted
                        : MetaEventType.RecordingStopped,
                    tags);
            }
            else if (raw.LocalName == MetaName)
            {
                // Enum.TryParse is case-sensitive here and also accepts numeric strings; a missing
                // or unparsable Type drops the element.
                if (raw.Type is null || !Enum.TryParse<MetaEventType>(raw.Type, out var metaEventType)) continue;
                yield return new MetaEvent(
                    timestamp,
                    comment ?? "",
                    metaEventType,
                    tags);
            }
            else if (raw.LocalName == CommentName)
            {
                var text = raw.Text;
                if (text is null) continue;

                // Only busload comments become events; e.g. "Busload: 12/40" gives mean 12 and max
                // 40.
                var match = CommentBusloadRegex.Match(text);
                if (!match.Success) continue;

                // Digit runs above 255 make Convert.ToByte throw OverflowException, which ends the
                // enumeration.
                var mean = Convert.ToByte(match.Groups["mean"].Value);
                var max = Convert.ToByte(match.Groups["max"].Value);

                yield return new BusloadEvent(
                    timestamp,
                    comment ?? "",
                    mean, max,
                    tags);
            }
        }
    }
}
