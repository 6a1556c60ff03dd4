/*
 * Turns separated-text recordings into frame, meta and busload events, one line at a time. The
 * type letter sits at the start of each line; the fields after it hold the timestamp, data,
 * interface and space-separated tags. The first line settles the separator and is skipped as a
 * header if it contains no digits. The first data line that yields an event fixes the time format
 * by matching its timestamp against candidate layouts. The nested Tail reuses the same line logic
 * to follow a growing file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using Lorvinor.Recorder.Core.Events;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lorvinor.Recorder.Core.Serialization;

public class RecorderTextReader : RecorderStreamReader
{
    private readonly ILogger<RecorderTextReader> _logger;
    private bool _anyLineRead;
    private bool _anyDataLineRead;
    /// <summary>
    /// Maps each interface name or tag to its first instance, so repeated values share one string.
    /// It is non-null only during Read or while a Tail is open.
    /// </summary>
    private Dictionary<string, string> _stringPool;

    public RecorderTextReader(Stream stream, IServiceProvider serviceProvider) : base(stream)
    {
        _logger = serviceProvider.GetService<ILogger<RecorderTextReader>>() ?? new NullLogger<RecorderTextReader>();
        DefaultDate = DateTime.Today;
        DefaultLocal = true;
    }

    public char Separator { get; set; }
    public string TimeFormat { get; set; }

    public DateTime DefaultDate { get; set; }
    public bool DefaultLocal { get; set; }

    /// <summary>
    /// The StreamReader disposes the stream when enumeration ends, so a second Read finds it
    /// closed.
    /// </summary>
    public override IEnumerable<LoggerEvent> Read()
    {
        using var streamReader = new StreamReader(Stream);

        _stringPool = new Dictionary<string, string>();

        _anyLineRead = false;
        _anyDataLineRead = false;

        try
        {
            string line;
            while ((line = streamReader.ReadLine()) != null)
            {
                var ev = ProcessLine(line);
                if (ev != null)
                    yield return ev;
            }
        }
        finally
        {
            _stringPool = null;
        }
    }

    /// <summary>
    /// The header check applies only to the first line. Every later line, and a first line that is
    /// not a header, is parsed with the current Separator and TimeFormat.
    /// </summary>
    private LoggerEvent ProcessLine(string line)
    {
        if (!_anyLineRead)
        {
            _anyLineRead = true;
            if (TryReadHeaderLine(line))
            {
                // header uses comma as separators - but valid files always contain hex numbers
                return null;
            }
        }

        var ev = CreateEvent(line, Separator, TimeFormat, DefaultDate, DefaultLocal, _stringPool);

        // The guess runs at most once per pass. _anyDataLineRead is set even when the line yielded
        // no event, and after a failed guess TimeFormat stays null, so timestamps go through
        // DateTime.Parse.
        if (ev != null && TimeFormat == null && !_anyDataLineRead)
        {
            TimeFormat = GuessTimeFormat(line, ev);
        }

        _anyDataLineRead = true;
        return ev;
    }

    /// <summary>
    /// Sets Separator even when the line is not a header. A tab wins if one is present; otherwise
    /// the more frequent of semicolon and comma wins, with comma on a tie. If none of the three
    /// appears, Separator is left unchanged. A line counts as a header only if it has separators
    /// and no digit.
    /// </summary>
    private bool TryReadHeaderLine(string line)
    {
        var separators = GetSeparatorPositions(line, '\t').ToArray();
        if (separators.Length == 0)
        {
            var commas = GetSeparatorPositions(line, ',').ToArray();
            var semicolons = GetSeparatorPositions(line, ';').ToArray();
            if (semicolons.Length > commas.Length)
            {
                Separator = ';';
                separators = semicolons;
            }
            else if (commas.Length != 0)
            {
                Separator = ',';
                separators = commas;
            }
        }
        else
        {
            Separator = '\t';
        }

        // ReSharper disable once ConvertIfToOrExpression
        if (separators.Length != 0 && !line.Any(char.IsDigit))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Renders the parsed timestamp with each candidate, in both UTC and local time, and returns
    /// the first candidate whose text exactly equals the raw field between the first two
    /// separators.
    /// </summary>
    private string GuessTimeFormat(string line, LoggerEvent loggerEvent)
    {
        var separators = GetSeparatorPositions(line, Separator).ToArray();
        if (separators.Length >= 2)
        {
            var timestamp = line.Substring(separators[0] + 1, separators[1] - separators[0] - 1);
            foreach (var testFormat in new[]
                     {
                         @"yyyy\-MM\-dd\THH\:mm\:ss\.fffK",
                         @"yyyy\-MM\-dd\THH\:mm\:ss\.fff",
                         @"yyyy\-MM\-dd\ HH\:mm\:ss\.fffK",
                         @"yyyy\-MM\-dd\ HH\:mm\:ss\.fff",
                         @"HH\:mm\:ss\.fff"
                     })
            {
                if (loggerEvent.Timestamp.ToString(testFormat) == timestamp ||
                    loggerEvent.LocalTimestamp.ToString(testFormat) == timestamp)
                {
                    _logger.LogInformation("Guessed time format as {0}", testFormat);
                    return testFormat;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null for lines with fewer than two separators, an unknown type letter or a parse
    /// error; errors are logged rather than thrown. For example, with tabs, "T", timestamp, "0A1B",
    /// "if0", "x y" yields a FrameEvent with bytes 0x0A and 0x1B on if0, tagged x and y.
    /// </summary>
    public LoggerEvent CreateEvent(string line, char separator, string timeFormat, System.DateTime defaultDate,
        bool defaultLocal, Dictionary<string, string> stringPool = null)
    {
        try
        {
            var separators = GetSeparatorPositions(line, separator).ToArray();
            if (separators.Length >= 2)
            {
                // Has at least four slots, so that missing interface and tag fields read as null
                // instead of running out of range.
                var positions = new (int offset, int length)?[Math.Max(4, separators.Length)];
                for (var i = 0; i < separators.Length - 1; i++)
                {
                    positions[i] = (separators[i] + 1, separators[i + 1] - separators[i] - 1);
                }

                positions[separators.Length - 1] =
                    (separators[separators.Length - 1] + 1, line.Length - separators[separators.Length - 1] - 1);

                var timestamp = RecorderStreamReader.ParseDateTime(line, positions[0].Value.offset,
                    positions[0].Value.length, timeFormat, defaultDate, defaultLocal);

                string interfaceName = positions[2] != null && positions[2].Value.length > 0
                    ? line.Substring(positions[2].Value.offset, positions[2].Value.length)
                    : null;

                if (interfaceName != null && stringPool != null)
                {
                    interfaceName = Unquote(interfaceName);
                    if (stringPool.TryGetValue(interfaceName, out var pooledInterfaceName))
                    {
                        interfaceName = pooledInterfaceName;
                    }
                    else
                    {
                        stringPool.Add(interfaceName, interfaceName);
                    }
                }

                List<string> tagList = null;
                if (positions[3] != null && positions[3].Value.length > 0)
                {
                    // Tags are split on single spaces, so two spaces in a row give an empty tag.
                    tagList = line.Substring(positions[3].Value.offset, positions[3].Value.length).Split(' ')
                        .Select(s =>
                        {
                            s = Unquote(s);
                            if (stringPool != null)
                            {
                                if (stringPool.TryGetValue(s, out var pooledTag))
                                {
                                    return pooledTag;
                                }

                                stringPool.Add(s, s);
                            }

                            return s;
                        })
                        .ToList();
                }

                // T carries hex frame bytes, M a MetaEventType name, and L busload text. For C and
                // S, a data field starting with 'T' means the connection was established or the
                // recording started.
                switch (line[0])
                {
                    case 'T':
                        return new FrameEvent(
                            timestamp,
                            interfaceName ?? "",
                            Convert.FromHexString(line.AsSpan(positions[1].Value.offset, positions[1].Value.length)),
                            tagList);
                    case 'M':
                        return new MetaEvent(
                            timestamp,
                            interfaceName ?? "",
                            (MetaEventType)Enum.Parse(typeof(MetaEventType),
                                line.Substring(positions[1].Value.offset, positions[1].Value.length)),
                            tagList);
                    case 'L':
                        return new BusloadEvent(
                            timestamp,
                            interfaceName ?? "",
                            line.Substring(positions[1].Value.offset, positions[1].Value.length),
                            tagList);
                    case 'C':
                        return new MetaEvent(
                            timestamp,
                            interfaceName ?? "",
                            line[separators[1] + 1].Equals('T')
                                ? MetaEventType.ConnectionEstablished
                                : MetaEventType.ConnectionLost,
                            tagList);
                    case 'S':
                        return new MetaEvent(
                            timestamp,
                            interfaceName ?? "",
                            line[separators[1] + 1].Equals('T')
                                ? MetaEventType.RecordingStarted
                                : MetaEventType.RecordingStopped,
                            tagList);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to create event");
        }
        return null;
    }

    private static IEnumerable<int> GetSeparatorPositions(string data, char separator)
    {
        for (var i = 0; i < data.Length; i++)
        {
            if (data[i] == separator)
                yield return i;
        }
    }

    /// <summary>
    /// Removes the outer quotes and collapses doubled quotes, so "a""b" including its outer quotes
    /// becomes a"b.
    /// </summary>
    private static string Unquote(string s)
    {
        if (s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\""))
        {
            return s.Substring(1, s.Length - 2).Replace("\"\"", "\"");
        }

        return s;
    }

    /// <summary>
    /// Follows a file that is still being written. Each Read call returns events for the complete
    /// lines available so far. It shares and resets the owning reader's pool and header and format
    /// state, and Dispose closes the stream through its StreamReader.
    /// </summary>
    [SuppressMessage("ReSharper", "CognitiveComplexity")]
    public class Tail : IDisposable
    {
        private readonly RecorderTextReader _reader;
        private readonly StreamReader _streamReader;
        private readonly StringBuilder _partialLine;

        public Tail(RecorderTextReader reader)
        {
            _reader = reader;
            _streamReader = new StreamReader(_reader.Stream);
            _reader._stringPool = new Dictionary<string, string>();
            _reader._anyLineRead = false;
            _reader._anyDataLineRead = false;
            _partialLine = new StringBuilder();
        }

        public IEnumerable<LoggerEvent> Read()
        {
            string line;
            while ((line = ReadLine()) != null)
            {
                _reader._logger.LogDebug(line);
                var ev = _reader.ProcessLine(line);
                if (ev != null)
                    yield return ev;
            }
        }

        public void Dispose()
        {
            _streamReader.Dispose();
            _reader._stringPool = null;
        }

        /// <summary>
        /// Returns null when no more data is available right now; a cut-off line stays in
        /// _partialLine and is finished on a later call. A CR read last, whose LF only arrives
        /// later, yields an extra empty line, and that line produces no event.
        /// </summary>
        private string ReadLine()
        {
            while (true)
            {
                var c = _streamReader.Read();
                if (c == -1)
                {
                    return null;
                }

                if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && _streamReader.Peek() == '\n')
                    {
                        _streamReader.Read();
                    }

                    var line = _partialLine.ToString();
                    _partialLine.Clear();
                    return line;
                }

                _partialLine.Append((char)c);
            }
        }
    }
}
