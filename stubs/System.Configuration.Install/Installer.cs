// Stand-in for the .NET Framework installer classes (System.Configuration.Install), which no registry serves; the Windows service manager is absent here.
using System.Collections;
using System.Collections.Specialized;

namespace System.Configuration.Install;

public class Installer
{
    public List<Installer> Installers { get; } = [];

    public InstallContext? Context { get; set; }

    public virtual void Install(IDictionary stateSaver) =>
        throw new PlatformNotSupportedException("Installing a Windows service needs the Windows service manager.");

    public virtual void Uninstall(IDictionary? savedState) =>
        throw new PlatformNotSupportedException("Uninstalling a Windows service needs the Windows service manager.");
}

public class InstallContext
{
    public StringDictionary Parameters { get; } = [];
}
