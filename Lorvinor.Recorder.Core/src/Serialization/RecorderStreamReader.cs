/*
 * Holds the shared base for readers that pull logger events from a stream they own and dispose.
 * GetFileFormat inspects the stream's first bytes and rewinds it, and Create maps the detected
 * format to a binary, text or XML reader. The path overload of Create also gives a text reader a
 * default date taken from the file name. ParseDateTime is the common timestamp parser, and every
 * value it returns is in UTC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Lorvinor.Recorder.Core.Events;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lorvinor.Recorder.Core.Serialization;

public abstract class RecorderStreamReader : IRecorderReader
{
    private readonly Stream _stream;

    protected RecorderStreamReader(Stream stream)
    {
        _stream = stream;
    }

    /// <summary>
    /// Returns -1 for streams that cannot seek instead of throwing.
    /// </summary>
    public long Position => _stream.CanSeek ? _stream.Position : -1;

    public abstract IEnumerable<LoggerEvent> Read();

    protected Stream Stream => _stream;

    public void Dispose()
    {
        _stream?.Dispose();
    }

    public static FileFormat GetFileFormat(string path)
    {
        using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            return GetFileFormat(fileStream);
        }
        catch (Exception)
        {
            fileStream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The stream must be seekable, because it is rewound to offset 0 so that the chosen reader
    /// starts at the beginning. The checks run in this order: the binary signature, an optional
    /// UTF-8 BOM, '&lt;' for XML, and then text. Text requires every inspected byte after the BOM
    /// to be a tab, CR, LF or at least 32, with at least one tab among them. Anything else,
    /// including an empty stream, yields Auto.
    /// </summary>
    public static FileFormat GetFileFormat(Stream stream)
    {
        var magics = new byte[40];

        var bytesRead = stream.Read(magics, 0, magics.Length);
        // Shrinks the buffer to the bytes actually read, so the LINQ checks below see no trailing
        // zeros from a short file.
        Array.Resize(ref magics, bytesRead);
        stream.Seek(0, SeekOrigin.Begin);

        if (bytesRead >= 4 && magics[0] == 0x52 && magics[1] == 0x45 && magics[2] == 0x43 && magics[3] == 0x1A)
        {
            // REC
            return FileFormat.Binary;
        }

        var position = 0;

        // utf-8 bom
        if (bytesRead >= 3 && magics[0] == 0xEF && magics[1] == 0xBB && magics[2] == 0xBF)
        {
            position += 3;
            bytesRead -= 3;
        }

        // <
        if (bytesRead >= 1 && magics[position] == '<')
        {
            return FileFormat.Xml;
        }

        if (bytesRead >= 1)
        {
            if (magics.Skip(position).All(a => a == '\t' || a == '\r' || a == '\n' || a >= 32))
            {
                // tab separated text
                if (magics.Skip(position).Any(a => a == '\t'))
                {
                    return FileFormat.Text;
                }
            }
        }

        return FileFormat.Auto;
    }

    /// <summary>
    /// Looks for a path that contains digits laid out as yyyy-MM-dd. If found, a text reader gets
    /// that day at local midnight as DefaultDate. An impossible value such as month 13 throws in
    /// the DateTime constructor; that exception is ignored, and the reader keeps its own default
    /// date.
    /// </summary>
    public static RecorderStreamReader Create(string path, IServiceProvider serviceProvider)
    {
        RecorderStreamWriter.FileFormatFromFileName(path);
        var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            var reader = Create(fileStream, serviceProvider);
            if (reader is RecorderTextReader textReader)
            {
                var match = Regex.Match(path, @"(?<y>\d{4})-(?<m>\d{2})-(?<d>\d{2})");
                if (match.Success)
                {
                    try
                    {
                        textReader.DefaultDate = new DateTime(
                            Convert.ToInt32(match.Groups["y"].Value),
                            Convert.ToInt32(match.Groups["m"].Value),
                            Convert.ToInt32(match.Groups["d"].Value),
                            0, 0, 0, DateTimeKind.Local);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return reader;
        }
        catch (Exception)
        {
            fileStream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Auto, which is the result for unrecognised content, ends in ArgumentOutOfRangeException.
    /// </summary>
    public static RecorderStreamReader Create(Stream stream, IServiceProvider serviceProvider)
    {
        var fileFormat = GetFileFormat(stream);
        switch (fileFormat)
        {
            case FileFormat.Binary:
                return new RecorderBinaryReader(stream);
            case FileFormat.Text:
                return new RecorderTextReader(stream, serviceProvider);
            case FileFormat.Xml:
                return new RecorderXmlReader(stream);
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Without a format, DateTime.Parse is used. NoCurrentDateDefault makes a time-only string
    /// parse to year 1, so any year below 2000 means "no date". For example, "12:34:56.789" becomes
    /// defaultDate plus that time of day. The defaultLocal flag decides whether text without a zone
    /// is read as local time or as UTC.
    /// </summary>
    protected static DateTime ParseDateTime(string data, int offset, int length, string format, DateTime defaultDate,
        bool defaultLocal)
    {
        if (format == null)
        {
            var time = DateTime.Parse(data.Substring(offset, length), CultureInfo.InvariantCulture,
                DateTimeStyles.NoCurrentDateDefault | (defaultLocal ? DateTimeStyles.AssumeLocal : DateTimeStyles.AssumeUniversal));
            var date = time.Date;
            if (date.Year < 2000)
            {
                time = defaultDate.Add(time.TimeOfDay);
            }
            return time.ToUniversalTime();
        }

        int y = 0;
        int M = 0;
        int d = 0;
        int H = 0;
        int m = 0;
        int s = 0;
        int f = 0;
        int ff = 0;
        var K = defaultLocal ? DateTimeKind.Local : DateTimeKind.Utc;
        TimeSpan? ts = null;

        // Format and data are walked in lockstep, one character each. Placeholder letters fold one
        // digit each into their component; any other character, including an escaped one, skips
        // one data character. For example, "HH\:mm\:ss\.fff" on "12:34:56.789" gives H=12, m=34,
        // s=56 and f=789 with ff=3.
        for (int fi = 0, di = 0; fi < format.Length; fi++, di++)
        {
            if (di >= length)
            {
                throw new Exception("Date too short " + data.Substring(offset, length) + " for " + format);
            }

            switch (format[fi])
            {
                case 'y':
                    y = y * 10 + (data[offset + di] - '0');
                    break;
                case 'M':
                    M = M * 10 + (data[offset + di] - '0');
                    break;
                case 'd':
                    d = d * 10 + (data[offset + di] - '0');
                    break;
                case 'H':
                case 'h':
                    H = H * 10 + (data[offset + di] - '0');
                    break;
                case 'm':
                    m = m * 10 + (data[offset + di] - '0');
                    break;
                case 's':
                    s = s * 10 + (data[offset + di] - '0');
                    break;
                case 'f':
                    f = f * 10 + (data[offset + di] - '0');
                    ff++;
                    break;
                // 'Z' marks UTC. A sign starts an offset that consumes the rest of the field
                // through TimeSpan.Parse: a '+' is skipped, while a '-' is kept so the span is
                // negative.
                case 'K':
                    var c = data[offset + di];
                    if (c == 'Z')
                    {
                        K = DateTimeKind.Utc;
                    }
                    else if (c == '+' || c == '-')
                    {
                        if (c == '+')
                            di++;
                        ts = TimeSpan.Parse(data.Substring(offset + di, length - di));
                        di = length;
                    }

                    break;
                case '\\':
                    fi++;
                    break;
                case '\'':
                    do
                    {
                        fi++;
                    } while (format[fi] != '\'');

                    break;
            }
        }

        // A format with no year takes year, month and day from defaultDate. A year below 100 has
        // 2000 added.
        if (y == 0)
        {
            y = defaultDate.Year;
            M = defaultDate.Month;
            d = defaultDate.Day;
        }
        else if (y < 100)
        {
            y += 2000;
        }

        // Scales the fraction to milliseconds by its digit count: "7" gives 700, "78" gives 780
        // and "789" gives 789.
        var F = (int)((1000L * f) / Math.Pow(10, ff));

        try
        {
            DateTime time = ts != null
                ? new DateTimeOffset(y, M, d, H, m, s, F, ts.Value).UtcDateTime
                : new DateTime(y, M, d, H, m, s, F, K);

            return K == DateTimeKind.Local ? time.ToUniversalTime() : time;
        }
        catch (Exception)
        {
            throw new FormatException($"Error in Date: {y}/{M}/{d} {H}:{m}:{s}.{F} - {format} {data.Substring(offset, format.Length)}");
        }
    }
}
