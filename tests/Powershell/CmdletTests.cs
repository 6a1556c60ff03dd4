/*
 * Drives the module's cmdlets end to end through an external pwsh process. Each test writes
 * recorder files, and sometimes a group-address CSV, into its own temporary folder. It then runs a
 * script with the module imported and that folder as the location, and compares the output lines.
 * The cases cover reading files and folders with merging, filtering and the demo cap, exporting
 * relative to the PowerShell location, closing the export file on failure, project names,
 * culture-specific formatting and running a script in a runspace.
 */
using System.Diagnostics;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Tests.Powershell;

// Runs the module of Lorvinor.Recorder.Powershell in the real pwsh 7.6.10 (the repo's local dotnet tool), one process per test.
public sealed class CmdletTests : IDisposable
{
    /// <summary>
    /// An empty provider is enough here, since the stream writer and reader need no project
    /// information.
    /// </summary>
    private static readonly IServiceProvider Services = new ServiceCollection().BuildServiceProvider();
    private static readonly DateTime T = new(2024, 5, 3, 10, 0, 0, DateTimeKind.Utc);

    // Beside the tests' output: <repo>/tests/bin/<Configuration>/net10.0 -> <repo>/Lorvinor.Recorder.Powershell/bin/<Configuration>/net10.0
    private static readonly string Module = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../Lorvinor.Recorder.Powershell/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/Lorvinor.Recorder.Powershell.dll"));

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it with all its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("recorder-ps-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // A group write from 1.1.1 to 1/2/<dest> of one byte.
    private static FrameEvent Frame(int ms, string iface, int dest = 3, byte value = 0x15) =>
        new(T.AddMilliseconds(ms), iface, Convert.FromHexString($"2900BCE011010A{dest:X2}020080{value:X2}"));

    private void Write(string name, IEnumerable<LoggerEvent> events)
    {
        using var writer = RecorderStreamWriter.Create(Path.Combine(_dir, name), Services);
        // OnOpen comes before Write, as with the other writers.
        writer.OnOpen();
        writer.Write(events);
    }

    /// <summary>
    /// Semicolon-separated: group 1/2/3 has a datapoint type and device 1.1.1 has none;
    /// Get-RecorderProjectInfo reads this file.
    /// </summary>
    private void WriteProject() => File.WriteAllText(Path.Combine(_dir, "ga.csv"), "Address;Name;DatapointType\n1/2/3;Light;DPST-5-1\n1.1.1;Switch;\n");

    // Runs the script with the module imported and the temporary folder as current location; returns its output lines.
    private string[] Pwsh(string script)
    {
        // Starting from the test output folder lets dotnet find the local tool manifest by
        // searching the parent folders.
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes the script as one argument without shell quoting. The Stop
        // preference turns any non-terminating error into a failure, so it shows in the exit code.
        foreach (var arg in new[] { "tool", "run", "pwsh", "-NoProfile", "-NonInteractive", "-Command",
            $"$ErrorActionPreference = 'Stop'; Import-Module '{Module}'; Set-Location '{_dir}'\n{script}" })
            psi.ArgumentList.Add(arg);
        psi.Environment["POWERSHELL_TELEMETRY_OPTOUT"] = "1";
        using var process = Process.Start(psi)!;
        // Stderr is read asynchronously while stdout is read to its end, so a full stderr pipe
        // cannot stall the child.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The message carries both streams, so a failing script shows its own error.
        Assert.True(process.ExitCode == 0 && stderr.Result == "", stderr.Result + stdout);
        // Trimming and dropping empty entries absorbs \r\n line ends and blank lines.
        return stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Folders are read recursively via -LiteralPath, and several inputs merge by time
    /// (a0,b10,a20,c30). The filter keeps the two frames to 1/2/3, one from a.txt and one from
    /// d/b.xml.
    /// </summary>
    [Fact]
    public void GetRecorderFrameReadsFilesAndFoldersMergedAndFiltered()
    {
        Write("a.txt", [Frame(0, "a"), Frame(20, "a", dest: 4)]);
        Directory.CreateDirectory(Path.Combine(_dir, "d"));
        Write("d/b.xml", [Frame(10, "b")]);
        Write("c.bin", [Frame(30, "c")]);

        Assert.Equal(["a,a", "b", "a0,b10,a20,c30", "a,b"], Pwsh("""
            (Get-RecorderFrame a.txt).Interface -join ','
            (Get-RecorderFrame -LiteralPath d).Interface -join ','
            (Get-RecorderFrame *.txt, d, c.bin | ForEach-Object { $_.Interface + $_.Timestamp.Millisecond }) -join ','
            (Get-RecorderFrame a.txt, d -Filter 'Frame.DestinationAddress = 1/2/3').Interface -join ','
            """));
    }

    /// <summary>
    /// Of 10,005 frames only 10,000 are emitted, with exactly one warning captured in $w.
    /// </summary>
    [Fact]
    public void GetRecorderFrameStopsAtTheDemoLimitWithoutLicence()
    {
        Write("big.bin", Enumerable.Range(0, 10_005).Select(i => Frame(i, "a")));

        Assert.Equal(["10000 1"], Pwsh("""
            $n = (Get-RecorderFrame big.bin -WarningVariable w -WarningAction SilentlyContinue).Count
            "$n $($w.Count)"
            """));
    }

    /// <summary>
    /// out.xml must land in sub, so relative paths follow the PowerShell location rather than the
    /// process directory.
    /// </summary>
    [Fact]
    public void ExportRecorderFileWritesPipedEventsRelativeToTheCurrentLocation()
    {
        Write("a.txt", [Frame(0, "a"), Frame(20, "a", dest: 4)]);

        Pwsh("""
            Set-Location (New-Item -ItemType Directory sub)
            Get-RecorderFrame ../a.txt | Export-RecorderFile -Path out.xml
            """);

        using var reader = RecorderStreamReader.Create(Path.Combine(_dir, "sub/out.xml"), Services);
        Assert.Equal(["01/2/003", "01/2/004"], reader.Read().Cast<FrameEvent>().Select(e => e.DestinationAddress.ToString()));
    }

    /// <summary>
    /// The throw comes after both frames have been piped; reading out.txt back with two frames
    /// shows the export file was closed and flushed anyway.
    /// </summary>
    [Fact]
    public void ExportRecorderFileClosesItsFileWhenThePipelineFails()
    {
        Write("a.txt", [Frame(0, "a"), Frame(20, "a", dest: 4)]);

        Assert.Equal(["2"], Pwsh("""
            try { & { Get-RecorderFrame a.txt; throw 'stop' } | Export-RecorderFile -Path out.txt } catch { }
            (Get-RecorderFrame out.txt).Count
            """));
    }

    /// <summary>
    /// The names are keyed by 16-bit address, so 1/2/3 from the CSV is read as 0x0A03.
    /// AddGroupNames names 1/2/4, which then appears in frame output.
    /// </summary>
    [Fact]
    public void GetRecorderProjectInfoNamesAreUsedByGetRecorderFrame()
    {
        WriteProject();
        Write("a.txt", [Frame(0, "a"), Frame(20, "a", dest: 4)]);

        Assert.Equal(["Light", "Switch", "Switch>Light,Switch>Blind"], Pwsh("""
            $p = Get-RecorderProjectInfo ga.csv
            $p.GroupNames[[uint16]0x0A03]
            $p.DeviceNames[[uint16]0x1101]
            $p.AddGroupNames(@{ '1/2/4' = 'Blind' })
            (Get-RecorderFrame a.txt -ProjectInformation $p | ForEach-Object { $_.SourceName + '>' + $_.DestinationName }) -join ','
            """));
    }

    /// <summary>
    /// SetData points the base directory at the temporary folder so the master file written there
    /// is found. de-DE then gives a decimal comma and en-US a decimal point.
    /// </summary>
    [Fact]
    public void GetRecorderFrameFormatsValuesInTheGivenCulture()
    {
        WriteProject();
        Write("a.txt", [Frame(0, "a")]);
        // DPT 5.001 here halves the byte: 0x15 -> 10.5.
        File.WriteAllText(Path.Combine(_dir, "knx_master.xml"), """
            <KNX xmlns="http://knx.org/xml/project/20"><MasterData><DatapointTypes>
              <DatapointType Id="DPT-5" Number="5" Name="8-bit" SizeInBit="8"><DatapointSubtypes>
                <DatapointSubtype Id="DPST-5-1" Number="1" Name="half"><Format><UnsignedInteger Width="8" Coefficient="0.5" /></Format></DatapointSubtype>
              </DatapointSubtypes></DatapointType>
            </DatapointTypes></MasterData></KNX>
            """);

        // knx_master.xml is looked up beside the program (AppContext.BaseDirectory), which is pwsh's folder here.
        Assert.Equal(["10,5", "10.5"], Pwsh($"""
            [AppContext]::SetData('APP_CONTEXT_BASE_DIRECTORY', '{_dir}{Path.DirectorySeparatorChar}')
            $p = Get-RecorderProjectInfo ga.csv
            (Get-RecorderFrame a.txt -ProjectInformation $p -Culture de-DE).FormattedValue
            (Get-RecorderFrame a.txt -ProjectInformation $p -Culture en-US).FormattedValue
            """));
    }

    /// <summary>
    /// The wrapper runs the script inside the given runspace, so the global it sets is read back
    /// through that runspace's session state; the version line confirms the real pwsh ran.
    /// </summary>
    [Fact]
    public void PowershellScriptWrapperRunsItsScriptInTheRunspace()
    {
        File.WriteAllText(Path.Combine(_dir, "plugin.ps1"), "$global:ran = 'yes'");

        Assert.Equal(["7.6.10", "yes"], Pwsh("""
            $PSVersionTable.PSVersion.ToString()
            $rs = [runspacefactory]::CreateRunspace()
            $rs.Open()
            [Lorvinor.Recorder.Powershell.PowershellScriptWrapper]::new($rs, (Join-Path $PWD plugin.ps1)).Run()
            $rs.SessionStateProxy.GetVariable('ran')
            """));
    }
}
