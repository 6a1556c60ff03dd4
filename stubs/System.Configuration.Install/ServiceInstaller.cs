// Stand-in for the .NET Framework service installer classes (System.ServiceProcess.ServiceInstaller and friends), which no registry serves.
using System.Configuration.Install;

namespace System.ServiceProcess;

public enum ServiceAccount
{
    LocalService,
    NetworkService,
    LocalSystem,
}

public class ServiceProcessInstaller : Installer
{
    public ServiceAccount Account { get; set; }
}

public class ServiceInstaller : Installer
{
    public ServiceStartMode StartType { get; set; }

    public string ServiceName { get; set; } = "";

    public string DisplayName { get; set; } = "";
}
