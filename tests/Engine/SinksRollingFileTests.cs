using System.Diagnostics;
using System.Text.RegularExpressions;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using Lorvinor.Recorder.Engine.Sinks;
using static Lorvinor.Recorder.Tests.Engine.SinksTests;

namespace Lorvinor.Recorder.Tests.Engine;

public class SinksRollingFileTests
{
    private static readonly LoggerEvent[] TwoDays = [.. Events(T), .. Events(T.AddDays(1))];

    private static string[] Read(string path)
    {
        using var reader = RecorderStreamReader.Create(path, Services);
        return Describe(reader.Read());
    }

    private static void Record(RollingFileSinkConfiguration configuration, IEnumerable<LoggerEvent> events) =>
        Feed(configuration, Services, events).OnCompleted();

    private static void WaitForCopies(string dir, string target)
    {
        var names = Directory.GetFiles(dir).Select(Path.GetFileName).ToArray();
        Assert.Equal(2, names.Length);
        foreach (var name in names)
            WaitFor(() => File.ReadAllBytes(Path.Combine(target, name!)).SequenceEqual(File.ReadAllBytes(Path.Combine(dir, name!))));
    }

    [Theory]
    [InlineData(FileFormat.Binary, "bin")]
    [InlineData(FileFormat.Text, "txt")]
    [InlineData(FileFormat.Xml, "xml")]
    [InlineData(FileFormat.Auto, "csv")]
    public void RollingFileSinkNamesFilesByEventDataInEachFormat(FileFormat format, string extension)
    {
        var dir = TempDir();
        Record(new RollingFileSinkConfiguration
        {
            BaseDir = dir, FileFormat = format, FlushPeriod = TimeSpan.Zero,
            RollingStrategy = new RollByEventDataConfiguration { FilePattern = "{I}/Trace-{T:yyyy-MM-dd}." + extension },
        }, TwoDays);

        Assert.Equal(Describe(TwoDays[..3]), Read(Path.Combine(dir, "sinks", "Trace-2024-05-03." + extension)));
        Assert.Equal(Describe(TwoDays[3..]), Read(Path.Combine(dir, "sinks", "Trace-2024-05-04." + extension)));
    }

    [Fact]
    public void RollingFileSinkWritesBufferedEventsEachFlushPeriod()
    {
        var dir = TempDir();
        var sink = Feed(new RollingFileSinkConfiguration { BaseDir = dir, FlushPeriod = TimeSpan.FromMilliseconds(500) }, Services, Events(T));
        var path = Path.Combine(dir, $"Trace-{T.ToLocalTime():yyyy-MM-dd}.txt");
        Assert.False(File.Exists(path));
        WaitFor(() => Read(path).Length == 3);
        sink.OnCompleted();
    }

    [Fact]
    public void RollingFileSinkDeletesMatchingFilesOlderThanTheLimit()
    {
        var dir = TempDir();
        var old = Path.Combine(dir, "Trace-2020-01-01.txt");
        var other = Path.Combine(dir, "notes-2020-01-01.txt");
        var backup = Path.Combine(dir, "Trace-2020-01-01.txt.bak"); // holds the pattern's text, but is no recording
        foreach (var file in new[] { old, other, backup })
        {
            File.WriteAllText(file, "");
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-10));
        }

        Record(new RollingFileSinkConfiguration { BaseDir = dir, FlushPeriod = TimeSpan.Zero, DeleteAfterDays = 2 }, Events(T));

        WaitFor(() => !File.Exists(old));
        Assert.True(File.Exists(other));
        Assert.True(File.Exists(backup));
        Assert.Equal(3, Read(Path.Combine(dir, $"Trace-{T.ToLocalTime():yyyy-MM-dd}.txt")).Length);
    }

    [Fact]
    public void RollingFileSinkCopiesClosedFilesToAFileTarget()
    {
        var (dir, target) = (TempDir(), TempDir());
        Record(new RollingFileSinkConfiguration { BaseDir = dir, FlushPeriod = TimeSpan.Zero, SynchronizeTo = new Uri(target).AbsoluteUri }, TwoDays);
        WaitForCopies(dir, target);
    }

    [Fact]
    public void RollingFileSinkCopiesClosedFilesToAnFtpTarget()
    {
        var (dir, root) = (TempDir(), TempDir());
        // Debian's python3-pyftpdlib (installed by .ci/run) lives beside the system interpreter.
        using var server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -p 0 -i 127.0.0.1 -w -d {root} -u user -P pass")
        {
            RedirectStandardError = true,
        })!;
        try
        {
            // It logs the port it was given: ">>> starting FTP server on 127.0.0.1:PORT".
            var port = "";
            while (port == "")
                port = Regex.Match(server.StandardError.ReadLine()!, @"127\.0\.0\.1:(\d+)").Groups[1].Value;
            _ = server.StandardError.ReadToEndAsync();
            Record(new RollingFileSinkConfiguration
            {
                BaseDir = dir, FileFormat = FileFormat.Binary, FlushPeriod = TimeSpan.Zero,
                SynchronizeTo = $"ftp://user:pass@127.0.0.1:{port}/",
                RollingStrategy = new RollByEventDataConfiguration { FilePattern = "Trace-{T:yyyy-MM-dd}.bin" },
            }, TwoDays);
            WaitForCopies(dir, root);
        }
        finally
        {
            server.Kill();
            server.WaitForExit();
        }
    }
}
