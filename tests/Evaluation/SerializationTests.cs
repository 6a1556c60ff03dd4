/*
 * Exercises the output side of evaluation: reading single values with ExtractExpression, the
 * delimited text writer, the database writer over a temporary SQLite file, and merging several
 * readers. Names and formats are resolved through a service provider that holds a stub project.
 * The frames reuse one byte string, varying only the destination or control byte, at millisecond
 * offsets from a fixed time.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Serialization;
using Lorvinor.Recorder.Core.Utilities;
using Lorvinor.Recorder.Evaluation.Expressions;
using Lorvinor.Recorder.Evaluation.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Tests.Evaluation;

public class SerializationTests
{
    private static readonly DateTime T = new(2024, 5, 3, 10, 20, 30, DateTimeKind.Utc);

    /// <summary>
    /// The offset in ms is added to T, so merged results can be shown as interface plus offset; the
    /// default bytes give destination 01/2/003 in the cases below.
    /// </summary>
    private static FrameEvent Frame(int ms, string iface, string hex = "2900BCE011010A03010081") => new(T.AddMilliseconds(ms), iface, Convert.FromHexString(hex));

    /// <summary>
    /// A stub project that names only group 0x0A03 and device 0x1101 and answers "?" for any other
    /// address, so the name cases prove the lookup went through it.
    /// </summary>
    private class Project : IProjectInformation
    {
        public DatapointTypeId GetDatapointTypeId(ushort groupAddress) => null!;
        public string GetGroupName(ushort groupAddress) => groupAddress == 0x0A03 ? "Light" : "?";
        public string GetDeviceName(ushort individualAddress) => individualAddress == 0x1101 ? "Switch" : "?";
        public IEnumerable<SecureKey> GetGroupKeys(ushort groupAddress) => [];
        public IEnumerable<SecureKey> GetPointToPointKeys(ushort sourceAddress, ushort destAddress, bool tool) => [];
    }

    private static readonly IServiceProvider Services = new ServiceCollection().AddSingleton<IProjectInformation, Project>().BuildServiceProvider();

    /// <summary>
    /// Each path becomes a function of the event and the service provider. The destination prints
    /// zero-padded as 01/2/003, and both names come from the stub project.
    /// </summary>
    [Theory]
    [InlineData("Interface", "a")]
    [InlineData("Frame.HopCount", "6")]
    [InlineData("Frame.DestinationAddress", "01/2/003")]
    [InlineData("Frame.Message.SourceName", "Switch")]
    [InlineData("Frame.Message.DestinationName", "Light")]
    [InlineData("Timestamp.Minute", "20")]
    public void ExtractExpressionReadsColumnValues(string path, string expected) =>
        Assert.Equal(expected, ExtractExpression.Parse(path)(Frame(0, "a"), Services).ToString());

    [Fact]
    public void TextWriterWritesHeaderAndQuotedLines()
    {
        var stream = new MemoryStream();
        // The invariant culture fixes the time text; ';' is both the separator and the character
        // that forces quoting.
        using (var writer = new ConfigurableColumnsTextWriter(stream, Services) { Separator = ';', FormatProvider = CultureInfo.InvariantCulture })
        {
            // The third argument is the header title, and HH:mm turns T into 10:20; the title If;x
            // contains the separator, so the header quotes it.
            writer.Columns =
            [
                new ColumnSpecification("Timestamp", "HH:mm", "Time", DbType.DateTime),
                new ColumnSpecification("Frame.DestinationAddress", null, "Dest", DbType.String),
                new ColumnSpecification("Interface", null, "If;x", DbType.String),
            ];
            writer.OnOpen();
            // The interface a"b is quoted with its quote doubled. The meta event has no
            // destination, so its Dest field is empty while its time is still written.
            writer.Write([Frame(0, "a\"b"), new MetaEvent(T, "m", MetaEventType.RecordingStarted)]);
        }

        Assert.Equal(["Time;Dest;\"If;x\"", "10:20;01/2/003;\"a\"\"b\"", "10:20;;m", ""], Encoding.UTF8.GetString(stream.ToArray()).Split(Environment.NewLine));
    }

    private static (ConfigurableColumnsDatabaseWriter Writer, string ConnectionString) OpenDatabase()
    {
        // A new file per call keeps tests apart. Pooling is off so that closing a connection
        // releases the file and Query can delete it.
        var connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"), Pooling = false }.ToString();
        ColumnSpecification[] columns = [new("Timestamp", null, "Time", DbType.DateTime), new("Frame.DestinationAddress", null, "Frame.Dest", DbType.String) { MaxLength = 20 }];
        // The "Frame" filter admits only frame events; the column name Frame.Dest contains a dot,
        // so the SQL below quotes it.
        var writer = new ConfigurableColumnsDatabaseWriter(DbProvider.FromProviderType(DatabaseProvider.SQLite), connectionString, "Events", columns, FilterExpression.Parse("Frame"), Services);
        writer.Open(null);
        return (writer, connectionString);
    }

    private static List<string> Query(string connectionString, string sql)
    {
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = new SqliteCommand(sql, connection);
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(reader.GetString(0));
        File.Delete(connection.DataSource);
        return rows;
    }

    [Fact]
    public void DatabaseWriterCreatesTableAndInsertsFilteredEvents()
    {
        var (writer, connectionString) = OpenDatabase();
        using (writer)
        using (var context = writer.BeginWrite())
            foreach (var e in new LoggerEvent[] { Frame(0, "a"), new MetaEvent(T, "a", MetaEventType.RecordingStarted), Frame(5, "a", "2900BCE011010A04010081") })
                writer.Write(context, e);

        // The meta event is filtered out, leaving the two frames in time order.
        Assert.Equal(["01/2/003", "01/2/004"], Query(connectionString, "SELECT \"Frame.Dest\" FROM Events ORDER BY Time"));
    }

    [Fact]
    public void DatabaseWriterStopsAtTheDemoLimitWithoutLicence()
    {
        var (writer, connectionString) = OpenDatabase();
        using (writer)
        using (var context = writer.BeginWrite())
            Assert.Throws<NotLicensedException>(() => { for (var i = 0; i < 10_100; i++) writer.Write(context, Frame(i, "a")); });

        // The loop ends in NotLicensedException, and the expected count shows 10,001 rows were
        // stored. COUNT is cast to text because Query reads strings.
        Assert.Equal(["10001"], Query(connectionString, "SELECT CAST(COUNT(*) AS TEXT) FROM Events"));
    }

    /// <summary>
    /// With distance 100, b5 and a25 are dropped as duplicates; with 1 both stay. The meta event
    /// b10 passes either way, and the events of both readers interleave by timestamp.
    /// </summary>
    [Theory]
    [InlineData(100, "a0 b10 a20")]
    [InlineData(1, "a0 b5 b10 a20 a25")]
    public void MergeReaderMergesInTimeOrderAndDropsDuplicates(int distance, string expected)
    {
        // b5 is a0 seen on another interface, a25 is a20 repeated (repeat flag in the control field).
        var a = new RecorderObjectReader([Frame(0, "a"), Frame(20, "a", "2900BCE011010A04010081"), Frame(25, "a", "29009CE011010A04010081")], false);
        var b = new RecorderObjectReader([Frame(5, "b"), new MetaEvent(T.AddMilliseconds(10), "b", MetaEventType.ConnectionLost)], false);
        using var merge = new MergeReader([a, b], maxDuplicateDistance: distance);

        Assert.Equal(expected, string.Join(" ", merge.Read().Select(e => e.Interface + (e.Timestamp - T).TotalMilliseconds)));
    }
}
