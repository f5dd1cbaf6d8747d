/*
 * Command-line entry point that reads a launcher directory and a role flag, then passes both to
 * FullFirewallChecker and runs its firewall setup.
 */
using System;
using ZalvaNor.Firewall.FirewallHelper;

namespace ZalvaNor.Firewall.FirewallInstallationCleaner
{
    public static class FirewallInstallationCleanerMain
    {
        static void Main(string[] args)
        {
            // Any argument count other than two prints usage and exits before the firewall is
            // touched.
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: <pathToLauncherDirectory> -m/-c");
                Console.WriteLine("-m when called for the master launcher, -c when called for the client launcher");
                return;
            }
            
            string launcherDirectory = args[0];
            Console.WriteLine("launcher dir: " + launcherDirectory);

            // Only an exact "-c" selects client; any other value, such as "-x", counts as master.
            bool isMaster = true;
            if (args[1] == "-c")
            {
                isMaster = false;
            }
            
            FullFirewallChecker firewallChecker = new FullFirewallChecker(launcherDirectory, isMaster);
            firewallChecker.SetUpFirewall();
        }
    }
}
