/*
 * Serializes recorder events as one text line per event, choosing a format string per event type
 * from Config and skipping any type whose format is null. OnOpen must run before Write: it picks
 * the cell separator from the configured strings, moves a seekable non-empty stream to its end so
 * output is appended, and writes Prolog only into a fresh or non-seekable stream. Write emits
 * frames through hand-written fast paths for four exact formats or through the event's own Format
 * call, with CellFormatter escaping text cells against the chosen separator. Output is flushed
 * after a batch only when AutoFlush is set, and on OnClose or Flush.
 */
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Core.Serialization;

/// <summary>
/// In the default Config the frame format is a verbatim string, so its \t stays a backslash
/// followed by t, while the meta and busload formats are regular strings in which \t is a real tab;
/// the default frame format equals the third fast-path string in Write.
/// </summary>
public class RecorderTextWriter : RecorderStreamWriter
{
    /// <summary>
    /// Contains the configuration of the serializer.
    /// Especially the output formatting can be customized here.
    /// </summary>
    public RecorderTextWriterConfig Config { get; set; } = new()
    {
        FrameEventFormat = @"T\t{L:yyyy\-MM\-dd\THH\:mm\:ss\.fffK}\t{D}\t{I}\t{G}",
        MetaEventFormat = "M\t{L:yyyy\\-MM\\-dd\\THH\\:mm\\:ss\\.fffK}\t{D}\t{I}\t{G}",
        BusloadEventFormat = "L\t{L:yyyy\\-MM\\-dd\\THH\\:mm\\:ss\\.fffK}\t{D}\t{I}\t{G}"
    };

    public RecorderTextWriter(Stream stream, IServiceProvider serviceProvider)
        : base(stream, serviceProvider)
    {
    }

    /// <summary>
    /// Automatic Flush on/off. Default == 'off' .
    /// </summary>
    public bool AutoFlush { get; set; }

    /// <summary>
    /// Created in OnOpen; while it is null, Write returns at once and Flush and OnClose do nothing.
    /// </summary>
    private StreamWriter? _textWriter;
    /// <summary>
    /// Set in OnOpen; before that it is '\0', and CellFormatter then quotes only on double quotes.
    /// </summary>
    private char _separator;

    public override void OnOpen()
    {
        // Picks whichever of tab, comma and semicolon occurs most often across Prolog and the
        // three formats; OrderByDescending is stable, so ties (including all zero) keep the listed
        // order and tab wins. With the defaults, meta and busload hold four real tabs each, giving
        // tab 8, comma 0, semicolon 0.
        _separator = new[] { '\t', ',', ';' }
            .Select(c => (Sep: c, Count: CountUsedSeparatorChars(c)))
            .OrderByDescending(t => t.Count)
            .Select(t => t.Sep)
            .FirstOrDefault();

        // Existing content is kept and new lines follow it.
        if (Stream.CanSeek && Stream.Length > 0)
        { 
            Stream.Seek(0, SeekOrigin.End);
        }
        _textWriter = new StreamWriter(Stream);
        // Prolog goes only into an empty or non-seekable stream, so reopening an existing file for
        // appending does not repeat it.
        if (!Stream.CanSeek || Stream.Length <= 0)
        {
            if (Config.Prolog != null)
            {
                _textWriter.WriteLine(Config.Prolog);
                if (AutoFlush) _textWriter.Flush();
            }
        }
    }

    public override void OnClose()
    {
        // Only flushes; the StreamWriter is not disposed here, so the underlying Stream stays
        // open.
        _textWriter?.Flush();
    }

    public override void Flush()
    {
        _textWriter?.Flush();
    }

    /// <summary>
    /// Events of other types, and types with a null format, produce no output; flush records
    /// whether any line was written, so AutoFlush flushes once per batch rather than once per
    /// event.
    /// </summary>
    public override void Write(IEnumerable<LoggerEvent> loggerEvents)
    {
        if (_textWriter == null)
            return;
        var flush = false;

        foreach (var loggerEvent in loggerEvents)
        {
            if (loggerEvent is FrameEvent frame)
            {
                if (Config.FrameEventFormat != null)
                {
                    // Only these four exact strings take the fast path: literal T, WriteTime of
                    // LocalTimestamp (L) or Timestamp (T), hex RawData, the interface cell and, in
                    // the {G} variants, the tags cell, each joined by a real tab. Any other
                    // string, even one differing only in spacing, goes through frame.Format.
                    if (Config.FrameEventFormat == @"T\t{L:yyyy\-MM\-dd\THH\:mm\:ss\.fffK}\t{D}\t{I}")
                    {
                        // Write some fields to bypass string.Format() for faster speed 
                        _textWriter.Write("T\t");
                        WriteTime(frame.LocalTimestamp);
                        _textWriter.Write('\t');
                        // Convert.ToHexString writes uppercase hex with no separators, e.g. bytes
                        // 0x29 0x00 become "2900".
                        _textWriter.Write(Convert.ToHexString(frame.RawData));
                        _textWriter.Write('\t');
                        _textWriter.WriteLine(CellFormatter(frame.Interface));
                    }
                    else if (Config.FrameEventFormat == @"T\t{T:yyyy\-MM\-dd\THH\:mm\:ss\.fffK}\t{D}\t{I}")
                    {
                        // Write some fields to bypass string.Format() for faster speed 
                        _textWriter.Write("T\t");
                        WriteTime(frame.Timestamp);
                        _textWriter.Write('\t');
                        _textWriter.Write(Convert.ToHexString(frame.RawData));
                        _textWriter.Write('\t');
                        _textWriter.WriteLine(CellFormatter(frame.Interface));
                    }
                    else if (Config.FrameEventFormat == @"T\t{L:yyyy\-MM\-dd\THH\:mm\:ss\.fffK}\t{D}\t{I}\t{G}")
                    {
                        // Write some fields to bypass string.Format() for faster speed 
                        _textWriter.Write("T\t");
                        WriteTime(frame.LocalTimestamp);
                        _textWriter.Write('\t');
                        _textWriter.Write(Convert.ToHexString(frame.RawData));
                        _textWriter.Write('\t');
                        _textWriter.Write(CellFormatter(frame.Interface));
                        _textWriter.Write('\t');
                        _textWriter.WriteLine(CellFormatter(frame.Tags));
                    }
                    else if (Config.FrameEventFormat == @"T\t{T:yyyy\-MM\-dd\THH\:mm\:ss\.fffK}\t{D}\t{I}\t{G}")
                    {
                        // Write some fields to bypass string.Format() for faster speed 
                        _textWriter.Write("T\t");
                        WriteTime(frame.Timestamp);
                        _textWriter.Write('\t');
                        _textWriter.Write(Convert.ToHexString(frame.RawData));
                        _textWriter.Write('\t');
                        _textWriter.Write(CellFormatter(frame.Interface));
                        _textWriter.Write('\t');
                        _textWriter.WriteLine(CellFormatter(frame.Tags));
                    }
                    else
                    {
                        // The event formats itself, receiving CellFormatter to escape text cells
                        // and ServiceProvider.
                        _textWriter.WriteLine(frame.Format(Config.FrameEventFormat, CellFormatter, ServiceProvider));
                    }
                    flush = true;
                }
            }
            else if (loggerEvent is MetaEvent meta)
            {
                if (Config.MetaEventFormat != null)
                {
                    _textWriter.WriteLine(meta.Format(Config.MetaEventFormat, CellFormatter, ServiceProvider));
                    flush = true;    
                }
            }
            else if (loggerEvent is BusloadEvent load)
            {
                if (Config.BusloadEventFormat != null)
                {
                    _textWriter.WriteLine(load.Format(Config.BusloadEventFormat, CellFormatter, ServiceProvider));
                    flush = true;
                }
            }
        }

        if (AutoFlush & flush)
            _textWriter.Flush();
    }

    /// <summary>
    /// Writes the same text as yyyy-MM-ddTHH:mm:ss.fffK field by field: Utc kind ends in Z, Local
    /// in a signed hh:mm offset, Unspecified in nothing.
    /// </summary>
    private void WriteTime(DateTime time)
    {
        if (_textWriter == null)
            return;
        _textWriter.Write(time.Year.ToString("D4"));
        _textWriter.Write('-');
        _textWriter.Write(time.Month.ToString("D2"));
        _textWriter.Write('-');
        _textWriter.Write(time.Day.ToString("D2"));
        _textWriter.Write('T');
        _textWriter.Write(time.Hour.ToString("D2"));
        _textWriter.Write(':');
        _textWriter.Write(time.Minute.ToString("D2"));
        _textWriter.Write(':');
        _textWriter.Write(time.Second.ToString("D2"));
        _textWriter.Write('.');
        _textWriter.Write(time.Millisecond.ToString("D3"));
        if (time.Kind == DateTimeKind.Utc)
        {
            _textWriter.Write('Z');
        }
        else if (time.Kind == DateTimeKind.Local)
        {
            // The offset is taken for this particular instant, so daylight saving is applied.
            // Example: -5:30 is negated to 5:30 and written as -05:30.
            var offset = TimeZoneInfo.Local.GetUtcOffset(time);
            if (offset >= TimeSpan.Zero)
                _textWriter.Write('+');
            else
            {
                _textWriter.Write('-');
                offset = offset.Negate();
            }
            _textWriter.Write(offset.Hours.ToString("D2"));
            _textWriter.Write(':');
            _textWriter.Write(offset.Minutes.ToString("D2"));
        }
    }

    /// <summary>
    /// Prepares one text cell: line breaks and tabs become spaces, then the cell is wrapped in
    /// double quotes with inner quotes doubled if it contains a quote or the separator. Example
    /// with ',': a,b becomes "a,b" and say "hi" becomes "say ""hi""". With tab as separator only
    /// quotes trigger quoting, since tabs were already replaced.
    /// </summary>
    private string CellFormatter(string content)
    {
        var needQuotes = false;
        // Environment.NewLine is replaced before a single '\n', so on Windows a CRLF becomes one
        // space rather than two; a lone '\r' stays.
        content = content.Replace(Environment.NewLine, " ").Replace('\n', ' ').Replace('\t', ' ');
        // ReSharper disable once SimplifyLinqExpressionUseAll
        if (content.Contains('"'))
            needQuotes = true;

        if (!needQuotes && _separator != 0)
        {
            if (content.Contains(_separator))
                needQuotes = true;
        }

        if (needQuotes)
        {
            content = '"' + content.Replace("\"", "\"\"") +
                      '"';
        }

        return content;
    }

    /// <summary>
    /// Sums the occurrences of separator in Prolog and the three formats, counting null strings as
    /// zero.
    /// </summary>
    private int CountUsedSeparatorChars(char separator)
    {
        var result = 0;
        if (Config.Prolog != null)
            result += Config.Prolog.Count(a => a == separator);
        if (Config.FrameEventFormat != null)
            result += Config.FrameEventFormat.Count(a => a == separator);
        if (Config.MetaEventFormat != null)
            result += Config.MetaEventFormat.Count(a => a == separator);
        if (Config.BusloadEventFormat != null)
            result += Config.BusloadEventFormat.Count(a => a == separator);

        return result;
    }
}

/// <summary>
/// Prolog is one line written at the start of a new stream; each format applies to its event type,
/// and a null format suppresses that type.
/// </summary>
public class RecorderTextWriterConfig
{
    public string? Prolog { get; set; }
    public string? FrameEventFormat { get; set; }
    public string? MetaEventFormat { get; set; }
    public string? BusloadEventFormat { get; set; }

    /// <summary>
    /// Returns a new config with the same four strings; since strings are immutable, changing the
    /// clone leaves the original untouched.
    /// </summary>
    public RecorderTextWriterConfig Clone()
    {
        return new RecorderTextWriterConfig
        {
            Prolog = Prolog,
            FrameEventFormat = FrameEventFormat,
            MetaEventFormat = MetaEventFormat,
            BusloadEventFormat = BusloadEventFormat
        };
    }
}
