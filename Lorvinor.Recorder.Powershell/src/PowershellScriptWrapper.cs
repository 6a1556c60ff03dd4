/*
 * Runs a script file as a single command in a runspace supplied by the caller. Each Run creates a
 * new PowerShell instance bound to that runspace, invokes the script synchronously and discards
 * its output.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Lorvinor.Recorder.Powershell
{
    public class PowershellScriptWrapper
    {
        private readonly Runspace _runspace;
        private readonly string _scriptFile;

        public PowershellScriptWrapper(Runspace runspace, string scriptFile)
        {
            _runspace = runspace;
            _scriptFile = scriptFile;
        }
        public void Run()
        {
            using var ps = PowerShell.Create();
            ps.Runspace = _runspace;
            _ = ps.AddCommand(_scriptFile);
            _ = ps.Invoke();
        }
    }
}
