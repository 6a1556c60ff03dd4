/*
 * Writes sample events through every writer (binary, text, XML, SQLite, gzip streams) and reads
 * them back, comparing type, UTC timestamp, interface and event type name. It also pins down edge
 * cases: sub-millisecond timing in the binary format, an empty XML comment, seven-digit text
 * fractions, and that readers release their file or connection when reading stops.
 */
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Tests.Core;

public class SerializationTests
{
    /// <summary>
    /// An empty provider is enough for the writers and readers used here, since no test registers a
    /// service.
    /// </summary>
    private static readonly IServiceProvider Services = new ServiceCollection().BuildServiceProvider();
    /// <summary>
    /// A UTC start with 123 ms, so a format that drops milliseconds or shifts the time zone fails
    /// AssertSame.
    /// </summary>
    private static readonly DateTime Start = new(2024, 5, 3, 10, 20, 30, 123, DateTimeKind.Utc);

    /// <summary>
    /// One event of each of three kinds; the interface name holds quotes and a space, so each
    /// format must escape it and give it back unchanged.
    /// </summary>
    private static List<LoggerEvent> SampleEvents() =>
    [
        new MetaEvent(Start, "usb \"1\"", MetaEventType.RecordingStarted),
        new FrameEvent(Start.AddMilliseconds(5), "usb \"1\"", Convert.FromHexString("2900BCE011010A03010081"), ["tag"]),
        new BusloadEvent(Start.AddSeconds(1), "usb \"1\"", 12, 40),
    ];

    /// <summary>
    /// Payloads are left out here and checked separately; timestamps are compared in UTC because a
    /// reader may hand back local time.
    /// </summary>
    private static void AssertSame(IEnumerable<LoggerEvent> expected, IEnumerable<LoggerEvent> actual)
    {
        Assert.Equal(
            expected.Select(e => (e.GetType(), e.Timestamp.ToUniversalTime(), e.Interface, e.ShortEventTypeName)),
            actual.Select(e => (e.GetType(), e.Timestamp.ToUniversalTime(), e.Interface, e.ShortEventTypeName)));
    }

    [Theory]
    [InlineData(FileFormat.Binary)]
    [InlineData(FileFormat.Text)]
    [InlineData(FileFormat.Xml)]
    public void EachFileFormatReadsBackWhatWasWritten(FileFormat format)
    {
        var events = SampleEvents();
        var stream = new MemoryStream();
        // The using block disposes the writer before the bytes are taken, so everything it
        // buffered is in the stream.
        using (var writer = RecorderStreamWriter.Create(stream, Services, format))
        {
            if (writer is RecorderXmlWriter xmlWriter)
                xmlWriter.EnableRecorderSchemaExtensions = true;
            writer.OnOpen();
            writer.Write(events);
        }

        // No format is passed, so the reader must recognise binary, text and XML from the bytes
        // alone.
        using var reader = RecorderStreamReader.Create(new MemoryStream(stream.ToArray()), Services);
        var read = reader.Read().ToList();

        AssertSame(events, read);
        // AssertSame ignores payloads, so the frame's raw bytes are compared here.
        Assert.Equal(((FrameEvent)events[1]).RawData, ((FrameEvent)read[1]).RawData);
    }

    [Fact]
    public void BinaryTimesDoNotDriftForSubMillisecondSpacing()
    {
        // Events are 4000 ticks (0.4 ms) apart, so the last one lies 799.6 ms after Start. If each
        // step were rounded to whole milliseconds, the error would add up over 2000 events.
        var events = Enumerable.Range(0, 2000)
            .Select(i => (LoggerEvent)new FrameEvent(Start.AddTicks(i * 4000L), "i", Convert.FromHexString("2900BCE011010A03010081")))
            .ToList();
        var stream = new MemoryStream();
        using (var writer = RecorderStreamWriter.Create(stream, Services, FileFormat.Binary))
        {
            writer.OnOpen();
            writer.Write(events);
        }

        using var reader = RecorderStreamReader.Create(new MemoryStream(stream.ToArray()), Services);
        var last = reader.Read().Last();

        // The last read time may be rounded down by less than 1 ms, but it must never come out
        // later.
        Assert.InRange(last.Timestamp - events[^1].Timestamp, TimeSpan.FromMilliseconds(-1), TimeSpan.Zero);
    }

    [Fact]
    public void SqliteWriteAndReadBack()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        // Pooling is off so that no pooled connection keeps the file open and File.Delete at the
        // end can remove it.
        var connectionString = new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString();
        var events = SampleEvents();

        using (var writer = RecorderDatabaseWriter.Create(SqliteFactory.Instance, connectionString, "Events", Services))
        {
            writer.OnOpen();
            writer.Write(events);
        }

        using var reader = RecorderDatabaseReader.Create(SqliteFactory.Instance, connectionString, "Events");
        AssertSame(events, reader.Read().ToList());
        // The subclass exposes the reader's connection, to check its state after a read that stops
        // early.
        using var stoppedEarly = new StateReader(new SqliteConnection(connectionString));
        stoppedEarly.Read().First();
        // Taking only the first event ends the enumeration early, and the connection must already
        // be closed by then.
        Assert.Equal(ConnectionState.Closed, stoppedEarly.State);
        File.Delete(file);
    }

    private sealed class StateReader(DbConnection connection) : RecorderDatabaseReader(connection, "Events")
    {
        public ConnectionState State => Connection.State;
    }

    [Fact]
    public void UnknownDatabaseProviderIsReportedByName()
    {
        // The message names the missing factory and echoes the second argument, here the empty
        // string, between quotes.
        var e = Assert.Throws<InvalidOperationException>(() => RecorderDatabaseWriter.GetDbProviderFactory("No.Such.Factory", ""));
        Assert.Equal("Unable to retrieve the 'No.Such.Factory' from ''.", e.Message);
    }

    [Theory]
    [InlineData(FileFormat.Binary)]
    [InlineData(FileFormat.Xml)]
    public void WritersOpenOnStreamsThatCannotSeek(FileFormat format)
    {
        var compressed = new MemoryStream();
        // A GZipStream cannot seek, so the binary and XML writers must write their start of file
        // without seeking back.
        using (var writer = RecorderStreamWriter.Create(new GZipStream(compressed, CompressionLevel.Fastest), Services, format))
        {
            writer.OnOpen();
            writer.Write(SampleEvents()[1]);
        }

        var plain = new MemoryStream();
        // The output is decompressed first, because the reader detects the format from plain
        // bytes.
        new GZipStream(new MemoryStream(compressed.ToArray()), CompressionMode.Decompress).CopyTo(plain);
        using var reader = RecorderStreamReader.Create(new MemoryStream(plain.ToArray()), Services);
        AssertSame(SampleEvents().GetRange(1, 1), reader.Read().ToList());
    }

    [Fact]
    public void XmlEventsAfterAnEmptyCommentAreRead()
    {
        // The empty Comment element has no text, and the Telegram after it must still be read. Its
        // timestamp, .128, equals Start plus 5 ms. Its Comment attribute unescapes to the sample
        // interface name.
        var xml = """
            <CommunicationLog xmlns="http://knx.org/xml/telegrams/01">
              <Comment Timestamp="2024-05-03T10:20:30.123Z" />
              <Telegram Timestamp="2024-05-03T10:20:30.128Z" RawData="2900BCE011010A03010081" Comment="usb &quot;1&quot;" />
            </CommunicationLog>
            """;
        using var reader = new RecorderXmlReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)));

        AssertSame(SampleEvents().GetRange(1, 1), reader.Read().ToList());
    }

    [Fact]
    public void TextTimesWithSevenFractionDigits()
    {
        var reader = new RecorderTextReader(new MemoryStream(), Services);
        // The seven fraction digits .6250000 must parse to exactly 625 ms in UTC.
        var ev = reader.CreateEvent("T\t2024-05-03T10:20:30.6250000Z\t2900BCE011010A03010081\tusb", '\t',
            @"yyyy\-MM\-dd\THH\:mm\:ss\.fffffffK", Start.Date, false);

        Assert.Equal(new DateTime(2024, 5, 3, 10, 20, 30, 625, DateTimeKind.Utc), ev?.Timestamp);
    }

    [Fact]
    public void FileWriterTakesABareFileNameAndFileFormatLeavesTheFileClosed()
    {
        // A bare name, so the file lands in the working directory; Create without a format writes
        // binary.
        var name = Guid.NewGuid() + ".rec";
        using (var writer = RecorderStreamWriter.Create(name, Services))
        {
            writer.OnOpen();
            writer.Write(SampleEvents());
        }

        Assert.Equal(FileFormat.Binary, RecorderStreamReader.GetFileFormat(name));
        // Opening with FileShare.None succeeds only if neither the writer nor GetFileFormat still
        // holds a handle.
        File.Open(name, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        File.Delete(name);
    }
}
