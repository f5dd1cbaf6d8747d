/*
 * Ends every running MasterLauncher process, then every ClientLauncher process, with their child
 * processes, waiting for each to exit before the next.
 */
using System.Diagnostics;

namespace LauncherKiller
{
    class Program
    {
        static void Main(string[] args)
        {
            var masterLauncherProcesses = Process.GetProcessesByName("MasterLauncher");
            foreach (var proc in masterLauncherProcesses)
            {
                // Passing true also kills descendants; WaitForExit then blocks until this process
                // is gone.
                proc.Kill(true);
                proc.WaitForExit();
            }
            var clientLauncherProcesses = Process.GetProcessesByName("ClientLauncher");
            foreach (var proc in clientLauncherProcesses)
            {
                proc.Kill(true);
                proc.WaitForExit();
            }
        }
    }
}
