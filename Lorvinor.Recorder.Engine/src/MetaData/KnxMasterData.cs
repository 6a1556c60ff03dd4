/*
 * Locates and loads the KNX master XML once per process, caching both the found path and the
 * parsed XDocument in static fields for GroupValueFormatter. A copy in the application base
 * directory wins. Otherwise, folders matching project-?? under the common application data KNX/XML
 * folder are tried in descending name order, so project-21 comes before project-20. When nothing
 * is found both values stay null, so each later access searches again.
 */
#nullable enable

using System.IO.Pipes;
using System.Xml.Linq;

namespace Lorvinor.Recorder.Engine.MetaData;

internal static class KnxMasterData
{
    /// <summary>
    /// The path where KnxMaster is searched first
    /// </summary>
    private static string BaseDir => AppContext.BaseDirectory;

    private static string? _knxMasterFile;
    private static XDocument? _knxMasterData;

    /// <summary>
    /// Gets the filename for the KNX master XML data
    /// </summary>
    public static string? KnxMasterFile
    {
        get
        {
            if (_knxMasterFile == null)
            {
                string checkFile = Path.Combine(BaseDir, "knx_master.xml");
                if (File.Exists(checkFile))
                    _knxMasterFile = checkFile;
                else
                {
                    string knxMasterDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KNX", "XML");
                    if (Directory.Exists(knxMasterDir))
                    {
                        string[] projectDirs = Directory.GetDirectories(knxMasterDir, "project-??");
                        foreach (string projectDir in projectDirs.OrderByDescending(n => n, StringComparer.OrdinalIgnoreCase))
                        {
                            checkFile = Path.Combine(projectDir, "knx_master.xml");
                            if (File.Exists(checkFile))
                            {
                                _knxMasterFile = checkFile;
                                break;
                            }
                        }
                    }
                }
            }

            return _knxMasterFile;
        }
    }

    public static async Task<XDocument?> GetKnxMasterData()
    {
        if (_knxMasterData == null)
        {
            if (KnxMasterFile == null)
                return null;

            // The stream allows other readers, uses a 64 KB buffer with asynchronous sequential
            // reads, and is disposed once the document has loaded.
            await using var stream = new FileStream(KnxMasterFile, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            _knxMasterData = await XDocument.LoadAsync(stream, LoadOptions.None, CancellationToken.None);
        }

        return _knxMasterData;
    }
}
