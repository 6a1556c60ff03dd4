using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Lorvinor.Recorder.Core.Utilities;

/// <summary>
/// Holds the licensed components of this installation. A licence is accepted only with a valid signature;
/// this build holds no licence key, so every licence file is refused and every program runs in its demo mode.
/// </summary>
public static class Licensing
{
    private static readonly HashSet<string> LicensedComponents = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raised when the set of licensed components changes.
    /// </summary>
    public static event EventHandler? LicenseChanged;

    /// <summary>
    /// The ids of this machine that a licence can be bound to (one per physical network adapter, else the host name).
    /// </summary>
    public static IEnumerable<string> MachineIds
    {
        get
        {
            var sources = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Trim('0').Length > 0)
                .DefaultIfEmpty(Environment.MachineName);
            return sources.Select(s => string.Join("-", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)), 0, 8).Chunk(4).Select(c => new string(c)))).ToList();
        }
    }

    /// <summary>
    /// Whether a component (e.g. "RECORDER", "RECORDER-RUN") is licensed.
    /// </summary>
    public static bool IsComponentLicenced(string component)
    {
        lock (LicensedComponents)
            return LicensedComponents.Contains(component);
    }

    /// <summary>
    /// Loads a licence file. Its signature cannot be verified without the licence key, which this build does not hold,
    /// so the file is refused.
    /// </summary>
    /// <returns>Whether the licence was accepted.</returns>
    public static bool InitFromFile(string path)
    {
        return false;
    }

    /// <summary>
    /// Loads the first licence file (*.lic) of a folder that is accepted.
    /// </summary>
    public static bool InitFromDirectory(string directory)
    {
        return Directory.Exists(directory) && Directory.EnumerateFiles(directory, "*.lic").Any(InitFromFile);
    }

    /// <summary>
    /// Reads the licence from a WibuKey dongle. The dongle binding is not part of this build, so no dongle is found.
    /// </summary>
    public static bool InitFromWibuKey()
    {
        return false;
    }
}
