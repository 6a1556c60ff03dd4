/*
 * Starts the built console recorder as a child process under script so it gets a terminal, then
 * checks its exit code and console output. One test records from a generated configuration until
 * enough frames reach a rolling file and then sends 'q'. The other runs it without arguments.
 */
using System.Diagnostics;

namespace Lorvinor.Recorder.Tests.Recorder;

/// <summary>
/// Runs the console recorder as its users do: in a terminal (script gives it one), stopped by a key press.
/// </summary>
public class ConsoleRecorderTests
{
    /// <summary>
    /// Swapping tests/bin for the app's bin folder keeps the configuration and framework folders,
    /// so the same build of Recorder.dll is used.
    /// </summary>
    private static readonly string RecorderDll = Path.Combine(
        AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("Lorvinor.Recorder.RecorderConsoleApp", "bin")), "Recorder.dll");

    private static Process Start(string workDir, string arguments)
    {
        // -c runs the command in a pseudo-terminal, -e returns its exit code, -f flushes output,
        // -q suppresses messages, and the typescript goes to /dev/null.
        var startInfo = new ProcessStartInfo("script", ["-qfec", $"dotnet {RecorderDll} {arguments}", "/dev/null"])
        {
            WorkingDirectory = workDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        return Process.Start(startInfo)!;
    }

    [Fact]
    public async Task RecordsFromAConfigurationUntilAKeyIsPressed()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The database sink points at an unreachable read-only file so that opening it fails. A
        // zero flush period makes the rolling file show frames while the recorder is still
        // running.
        File.WriteAllText(Path.Combine(dir, "config.json"), """
            {
              "sources": [ { "$type": "RandomSource", "id": "random", "minDistance": 20, "maxDistance": 50 } ],
              "sinks": [
                { "$type": "DatabaseSink", "connectionString": "Data Source=/nonexistent/dir/x.db;Mode=ReadOnly" },
                { "$type": "ConsoleSink" },
                { "$type": "RollingFileSink", "baseDir": "out", "flushPeriod": "00:00:00",
                  "rollingStrategy": { "$type": "RollByEventData", "filePattern": "rec.txt" } }
              ]
            }
            """);
        using var process = Start(dir, "config.json");
        var file = Path.Combine(dir, "out", "rec.txt");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Polls every 200 ms for five frame lines, giving up after 30 seconds; the asserts below
        // then report the failure.
        while (!(File.Exists(file) && File.ReadLines(file).Count(l => l.StartsWith('T')) >= 5) && DateTime.UtcNow < deadline)
            await Task.Delay(200);

        // Any key stops the recorder; Flush is needed for it to reach the terminal.
        process.StandardInput.Write('q');
        process.StandardInput.Flush();
        // Output is read to its end before waiting, so a full pipe cannot block the exit.
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();

        Assert.Equal(0, process.ExitCode);
        Assert.Contains("Running in Demo Mode", output);
        Assert.Contains("Failed to open sink DatabaseSink", output);
        Assert.Matches(@"T \d\d:\d\d:\d\d\.\d{3} 2900BCE0[0-9A-F]{8}050080[0-9A-F]{8} random", output);
        Assert.True(File.ReadLines(file).Count(l => l.StartsWith('T')) >= 5);
    }

    /// <summary>
    /// Without a config file the recorder prints usage and exits with 1.
    /// </summary>
    [Fact]
    public async Task WithoutAConfigurationPrintsUsage()
    {
        using var process = Start(Directory.CreateTempSubdirectory().FullName, "");
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();

        Assert.Equal(1, process.ExitCode);
        Assert.Contains("Usage: Recorder <config file>", output);
    }
}
