// Stand-in for the Knx.Falcon SDK (served by no registry): what a scan for interfaces finds (here never anything).
using System.Net;

namespace Knx.Falcon.Discovery;

public sealed class UsbDeviceInfo
{
    internal UsbDeviceInfo(string devicePath) => DevicePath = devicePath;

    public string DevicePath { get; }

    public string ToConnectionString() => $"Type=USB;DevicePath={DevicePath}";
}

public sealed class IpDeviceDiscoveryResult
{
    private readonly IPAddress _hostAddress;

    internal IpDeviceDiscoveryResult(IPAddress hostAddress) => _hostAddress = hostAddress;

    public string ToConnectionString() => $"Type=KnxIpTunneling;HostAddress={_hostAddress}";
}
