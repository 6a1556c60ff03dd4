/*
 * Checks that the metadata string of RecorderConfiguration loads group names, datapoint types,
 * device names and keys from project, keyring and export files that each test writes at run time.
 * xUnit makes a new instance for each test, so every test gets its own temporary directory, which
 * is also the DefaultDirectory and is deleted with all its files in Dispose. A metadata string
 * names a file, optionally followed by a colon and a password, and several files are joined with
 * semicolons; the cases show that the password may itself hold a colon.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Ionic.Zip;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Engine;
using Lorvinor.Recorder.Engine.MetaData;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Tests.Engine;

public sealed class MetaDataProjectTests : IDisposable
{
    private const string Project = """
        <KNX xmlns="http://knx.org/xml/project/20"><Project><Installations><Installation>
          <GroupAddresses><GroupRanges><GroupRange Name="Lights">
            <GroupAddress Id="GA-1" Address="2563" Name="Kitchen light" DatapointType="DPST-1-1" />
          </GroupRange></GroupRanges></GroupAddresses>
          <Topology><Area Address="1"><Line Address="1">
            <DeviceInstance Address="1" Name="Switch actuator" />
          </Line></Area></Topology>
        </Installation></Installations></Project></KNX>
        """;

    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Relative file names in the metadata string are found because DefaultDirectory is the test's
    /// directory.
    /// </summary>
    private IProjectInformation Load(string metaData) => new RecorderConfiguration { MetaData = metaData, DefaultDirectory = _dir }.GetMetaData();

    /// <summary>
    /// Without encryption the project XML goes straight into the outer zip under a folder named
    /// like the project; with encryption the same XML sits in an inner zip stored as one entry of
    /// the outer one.
    /// </summary>
    private void WriteKnxproj(string file, EncryptionAlgorithm encryption, string password = "s3cr:t")
    {
        using var zip = new ZipFile();
        if (encryption == EncryptionAlgorithm.None)
        {
            zip.AddEntry("P-0A1B/0.xml", Project);
        }
        else
        {
            // A protected project is a zip inside the project file; with AES its password is derived from the user's.
            using var inner = new ZipFile { Encryption = encryption, Password = encryption == EncryptionAlgorithm.PkzipWeak ? password
                : Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.Unicode.GetBytes(password), Encoding.UTF8.GetBytes("21.project.ets.knx.org"), 0x10000, HashAlgorithmName.SHA256, 32)) };
            inner.AddEntry("0.xml", Project);
            // The inner zip is saved to memory so that its bytes can be added to the outer zip as
            // an entry.
            var stream = new MemoryStream();
            inner.Save(stream);
            zip.AddEntry("P-0A1B.zip", stream.ToArray());
        }

        zip.Save(Path.Combine(_dir, file));
    }

    [Theory]
    [InlineData("p.knxproj", EncryptionAlgorithm.None, "p.knxproj")]
    [InlineData("p.knxproj", EncryptionAlgorithm.WinZipAes256, "p.knxproj:s3cr:t")]
    [InlineData("p.knxproj", EncryptionAlgorithm.PkzipWeak, "p.knxproj:s3cr:t")]
    [InlineData(@"C:\p.knxproj", EncryptionAlgorithm.WinZipAes256, @"C:\p.knxproj:s3cr:t")] // here C:\p.knxproj is a file name in the default directory; its colon splits nothing
    public void KnxprojGivesGroupAndDeviceNames(string file, EncryptionAlgorithm encryption, string metaData)
    {
        WriteKnxproj(file, encryption);

        var project = Load(metaData);

        Assert.Equal("Kitchen light", project.GetGroupName(0x0A03));
        Assert.Equal(new DatapointTypeId(1, 1), project.GetDatapointTypeId(0x0A03));
        Assert.Equal("Switch actuator", project.GetDeviceName(0x1101));
    }

    [Fact]
    public void KnxkeysGivesDecryptedKeys()
    {
        const string created = "2024-05-03T10:20:30";
        // Random keys make the comparison below depend on real decryption of the keyring, not on
        // fixed values.
        byte[] groupKey = RandomNumberGenerator.GetBytes(16), toolKey = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        // The key is PBKDF2 with SHA-256 over the password "pw", 65536 iterations and 16 bytes, so
        // AES-128; the same "pw" must be given in the metadata string below.
        aes.Key = Rfc2898DeriveBytes.Pbkdf2("pw"u8, "1.keyring.ets.knx.org"u8, 0x10000, HashAlgorithmName.SHA256, 16);
        // The IV is the first 16 bytes of the SHA-256 hash of the Created text, so the attribute
        // written below must keep exactly this value.
        var iv = SHA256.HashData(Encoding.ASCII.GetBytes(created))[..16];
        // A 16-byte key is exactly one AES block, so CBC without padding gives 16 bytes, which are
        // 24 characters in Base64.
        string Encrypt(byte[] key) => Convert.ToBase64String(aes.EncryptCbc(key, iv, PaddingMode.None));
        File.WriteAllText(Path.Combine(_dir, "k.knxkeys"), $"""
            <Keyring xmlns="http://knx.org/xml/keyring/1" Created="{created}">
              <GroupAddresses><Group Address="2563" Key="{Encrypt(groupKey)}" /></GroupAddresses>
              <Devices><Device IndividualAddress="1.1.1" ToolKey="{Encrypt(toolKey)}" /></Devices>
            </Keyring>
            """);

        var project = Load("k.knxkeys:pw");

        Assert.Equal(groupKey, (byte[])Assert.Single(project.GetGroupKeys(0x0A03)));
        // Device 1.1.1 is 0x1101; its tool key is expected as the single key of this call.
        Assert.Equal(toolKey, (byte[])Assert.Single(project.GetPointToPointKeys(0x1101, 0x1102, true)));
    }

    /// <summary>
    /// The XML case lists two datapoint types, and the test expects the first of them, 1.1; the CSV
    /// case uses semicolons and quoted fields.
    /// </summary>
    [Theory]
    [InlineData("ga.xml", """
        <GroupAddress-Export xmlns="http://knx.org/xml/ga-export/01"><GroupRange Name="Lights">
          <GroupAddress Name="Kitchen light" Address="1/2/3" DPTs="DPST-1-1 DPST-1-2" />
        </GroupRange></GroupAddress-Export>
        """)]
    [InlineData("ga.csv", "\"Address\";\"Name\";\"DatapointType\"\n\"1/2/3\";\"Kitchen light\";\"DPST-1-1\"\n")]
    public void ExportFileGivesGroupNamesAndTypes(string file, string content)
    {
        File.WriteAllText(Path.Combine(_dir, file), content);

        var project = Load(file);

        Assert.Equal("Kitchen light", project.GetGroupName(0x0A03));
        Assert.Equal(new DatapointTypeId(1, 1), project.GetDatapointTypeId(0x0A03));
    }

    [Fact]
    public void SeveralFilesMergeFirstOneFirst()
    {
        File.WriteAllText(Path.Combine(_dir, "a.csv"), "Address,Name,DPT\n1/2/3,Kitchen light,9.001\n");
        // b.csv gives 1/2/3 another name and type, adds 1/2/4 (0x0A04) and names device 1.1.1 with
        // an empty DPT column.
        File.WriteAllText(Path.Combine(_dir, "b.csv"), "Address,Name,DPT\n1/2/3,Other,1.001\n1/2/4,Hall light,1.001\n1.1.1,Switch actuator,\n");

        var project = Load("a.csv;b.csv");

        Assert.IsType<MultiProjectInformation>(project);
        // 1/2/3 keeps the name and the type 9.001 from a.csv, which is listed first, while names
        // that only b.csv holds are still found.
        Assert.Equal(["Kitchen light", "Hall light"], [project.GetGroupName(0x0A03), project.GetGroupName(0x0A04)]);
        Assert.Equal(new DatapointTypeId(9, 1), project.GetDatapointTypeId(0x0A03));
        Assert.Equal("Switch actuator", project.GetDeviceName(0x1101));
    }

    [Fact]
    public async Task NamesAndValueReachFormattedOutput()
    {
        File.WriteAllText(Path.Combine(_dir, "ga.csv"), "Address,Name,DPT\n1/2/3,Kitchen light,1.001\n1.1.1,Switch actuator,\n");
        var services = new ServiceCollection()
            .AddSingleton(Load("ga.csv"))
            .AddSingleton<IGroupValueFormatter>(await GroupValueFormatter.GetAsync(CultureInfo.InvariantCulture))
            .BuildServiceProvider();
        // These are the frame bytes of GroupWriteFromLinkLayer: from 0x1101 to 0x0A03 with value
        // 1, so the names from ga.csv and the DPT 1.001 text "On" are expected in the output.
        var frame = new FrameEvent(DateTime.UtcNow, "knx", Convert.FromHexString("2900BCE011010A03010081")) { ServiceProvider = services };

        Assert.Equal("Switch actuator > Kitchen light (1.1) On", frame.Format("{SourceName} > {DestinationName} ({DPT}) {FormattedValue}", null, null));
    }
}
