using System;
using System.Diagnostics;
using System.Threading;

namespace NetshRunner {
    class NetshRunnerMain {
        static void Main(string[] args) {
            
            Console.WriteLine("Fixing the firewall");
            if(args.Length == 0) {
                Console.WriteLine("I found no arguments!");
                Environment.Exit(-1);
                return;
            }
            try {
                for(int i = 0; i < args.Length; i++) {
                    string arg = args[i];
                    // Each argument's degree sign becomes a double quote, so callers can embed
                    // quoted netsh values without the outer command line splitting them.
                    arg = arg.Replace("\u00B0", "\"");
                    Console.WriteLine("next argument " + arg);
                    // The runas verb only works with UseShellExecute true, and each argument
                    // starts its own elevated netsh run; off Windows .NET throws for "runas".
                    var process = Process.Start(new ProcessStartInfo("netsh.exe",arg) {
                        Verb = OperatingSystem.IsWindows() ? "runas" : "",
                        UseShellExecute = true,
                        CreateNoWindow = true
                    });
                    // Polling keeps runs sequential; exit codes of netsh are never checked.
                    while(!process.HasExited) {
                        Thread.Sleep(100);
                    }
                }
                // 42 is the success code; -1 signals missing arguments or an exception.
                Environment.Exit(42);
            }
            // if unsuccessful print to console
            catch (Exception e) {
                Console.WriteLine($"Encountered exception when running netsh: {e}");
                Environment.Exit(-1);
            }

        }
    }
}
