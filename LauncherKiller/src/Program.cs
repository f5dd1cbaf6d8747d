using System.Diagnostics;

namespace LauncherKiller
{
    class Program
    {
        static void Main(string[] args)
        {
            var procs = Process.GetProcessesByName("MasterLauncher");
            foreach (var proc in procs)
            {
                // Passing true also ends every child process, so no orphaned helpers survive to
                // hold files or ports.
                proc.Kill(true);
                proc.WaitForExit();
            }
            // An empty result, when nothing is running, skips the loop.
            var procs2 = Process.GetProcessesByName("ClientLauncher");
            foreach (var proc in procs2)
            {
                proc.Kill(true);
                proc.WaitForExit();
            }
        }
    }
}
