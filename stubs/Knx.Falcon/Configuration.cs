// Stand-in for the Knx.Falcon SDK (served by no registry): connector parameters parsed from a connection string.
using System.Data.Common;
using System.Net;
using System.Security;
using Knx.Falcon.Discovery;

namespace Knx.Falcon.Configuration;

public enum ConnectorType
{
    Usb,
    IpTunneling,
    IpRouting,
}

public class ConnectorParameters
{
    private readonly string _text;

    private protected ConnectorParameters(ConnectorType type, string text)
    {
        Type = type;
        _text = text;
    }

    public ConnectorType Type { get; }

    // Where the stand-in's UDP feed listens (IP connectors only).
    internal IPEndPoint? EndPoint { get; private init; }

    // Keys as in the UI: Type=USB|KnxIpTunneling|KnxIpRouting (also Usb|IpTunneling|IpRouting), HostAddress, IpPort,
    // DevicePath. The password is for KNX IP Secure, which the stand-in does not speak.
    public static ConnectorParameters FromConnectionString(string connectionString, SecureString? password)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        string? Get(string key) => builder.TryGetValue(key, out var v) ? v?.ToString() : null;

        var typeText = Get("Type") ?? throw new FormatException($"No Type in '{connectionString}'");
        if (!Enum.TryParse(typeText.StartsWith("Knx", StringComparison.OrdinalIgnoreCase) ? typeText[3..] : typeText, true, out ConnectorType type))
        {
            throw new FormatException($"Unknown connector type '{typeText}'");
        }

        if (type == ConnectorType.Usb)
        {
            return new UsbConnectorParameters { DevicePath = Get("DevicePath") };
        }

        var endPoint = new IPEndPoint(IPAddress.Parse(Get("HostAddress") ?? "127.0.0.1"), int.Parse(Get("IpPort") ?? "3671"));
        return type == ConnectorType.IpRouting
            ? new IpRoutingConnectorParameters(connectionString) { EndPoint = endPoint }
            : new ConnectorParameters(type, connectionString) { EndPoint = endPoint };
    }

    public override string ToString() => _text;
}

public sealed class UsbConnectorParameters() : ConnectorParameters(ConnectorType.Usb, "Type=USB")
{
    public string? DevicePath { get; init; }

    public static UsbConnectorParameters FromDiscovery(UsbDeviceInfo device) => new() { DevicePath = device.DevicePath };

    public override string ToString() => DevicePath is null ? base.ToString() : $"Type=USB;DevicePath={DevicePath}";
}

public sealed class IpRoutingConnectorParameters(string text) : ConnectorParameters(ConnectorType.IpRouting, text)
{
    public bool EnableIPSystemBroadcast { get; set; } = true;
}
