/*
 * Creates one FirewallHelper for the master or client launcher and one for each of three games,
 * taking game paths and the netsh runner path from PathFinder. SetUpFirewall joins every helper's
 * netsh arguments and hands them to the runner in a single elevated process, so all rule changes
 * for launcher and games go through one process start. IsFirewallUpToDate asks the helpers one
 * after another, blocks on each answer and stops at the first that is not usable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using ZalvaNor.Belvora.Session;
using ZalvaNor.YggBifrost.Networking;
using ZalvaNor.Util;

namespace ZalvaNor.Firewall.FirewallHelper
{
    public class FullFirewallChecker
    {
        /// <summary>
        /// Games that always get a helper, filled once by the static constructor.
        /// </summary>
        private static List<GameType> _gamesToAddToFirewall;
        private PathFinder _pathFinder;
        private FirewallHelper _launcherHelper;
        private List<FirewallHelper> _gameFirewallHelpers = new List<FirewallHelper>();

        static FullFirewallChecker()
        {
            _gamesToAddToFirewall = new List<GameType>() {GameType.Huxley1, GameType.Huxley2, GameType.Huxmanji};
        }

        public FullFirewallChecker(string launcherDirectory, bool isSettingUpForMasterLauncher)
        {
            _pathFinder = new PathFinder(33533, launcherDirectory);

            SetUpFirewallHelpers(launcherDirectory, isSettingUpForMasterLauncher);
        }

        private void SetUpFirewallHelpers(string launcherDirectory, bool isSettingUpForMasterLauncher)
        {
            if (isSettingUpForMasterLauncher)
            {
                var gameType = GameType.MasterLauncher;
                var launcherExeName = "MasterLauncher.exe";
                // Forward slashes are turned into backslashes so the path written into program=
                // and split by FirewallHelper uses backslashes throughout.
                _launcherHelper = new FirewallHelper(gameType,
                    Path.Combine(launcherDirectory, launcherExeName).Replace("/", "\\"), _pathFinder.PathToLauncherNetshRunner);
            }
            else
            {
                var gameType = GameType.ClientLauncher;
                var launcherExeName = "ClientLauncher.exe";
                _launcherHelper = new FirewallHelper(gameType,
                    Path.Combine(launcherDirectory, launcherExeName).Replace("/", "\\"), _pathFinder.PathToLauncherNetshRunner);
            }

            foreach (var gameType in _gamesToAddToFirewall)
            {
                // Every game helper also gets the launcher's runner path; FirewallHelper keeps it
                // only if that file exists.
                var gameFirewallHelper = new FirewallHelper(gameType, _pathFinder.GetPathToGameExe(gameType), _pathFinder.PathToLauncherNetshRunner);
                _gameFirewallHelpers.Add(gameFirewallHelper);
            }
        }

        public void SetUpFirewall()
        {
            try
            {
                // Empty when every helper found its rules fine or hit an error; each helper that
                // found its rules fine also raised its own finished action with true.
                var netshArguments = DetermineArguments();
                if (string.IsNullOrWhiteSpace(netshArguments))
                {
                    // nothing to do, just return
                    Log.LogInfo($"[FirewallInitializer] The firewall looks fine, nothing to change!");
                    return;
                }
                
                Log.LogInfo($"[FirewallInitializer] Adding the new rules to the firewall with:\n{netshArguments}");
                // Exit code is not read here; only a process still running after 60 seconds is
                // logged.
                var process = Process.Start(new ProcessStartInfo(_pathFinder.PathToLauncherNetshRunner, netshArguments)
                {
                    Verb = OperatingSystem.IsWindows() ? "runas" : "",
                    UseShellExecute = true,
                    CreateNoWindow = true
                });
                process.WaitForExit(60000);

                if (!process.HasExited)
                {
                    Log.LogInfo(
                            "[FirewallInitializer] The process did not finish after 60 seconds. We need to assume that something went terribly wrong!");
                }
            }
            catch (Exception e)
            {
                // Errors here go to the console rather than to Log.
                Console.WriteLine($"[FirewallInitializer] Unable to set up the firewall for the launcher: {e}");
            }
        }

        private string DetermineArguments()
        {
            var arguments = "";
            // Each helper's string already ends with a space, so plain concatenation keeps the
            // quoted arguments apart, e.g. "" from the launcher plus one dir=out argument from
            // Huxley1.
            arguments += _launcherHelper.DetermineNetshRunnerArguments();
            foreach (var gameFirewallHelper in _gameFirewallHelpers)
            {
                arguments += gameFirewallHelper.DetermineNetshRunnerArguments();
            }

            return arguments;
        }


        public bool IsFirewallUpToDate()
        {
            // The launcher is checked first; any helper reporting unusable ends the check without
            // asking the rest.
            if (!IsFirewallUsableForHelper(_launcherHelper))
            {
                return false;
            }
            foreach (var gameFirewallHelper in _gameFirewallHelpers)
            {
                if (!IsFirewallUsableForHelper(gameFirewallHelper))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The single-use listener is registered before the check starts so an answer that arrives
        /// quickly is not missed; WaitOne has no timeout and blocks until FirewallUsableAction
        /// fires.
        /// </summary>
        private bool IsFirewallUsableForHelper(FirewallHelper firewallHelper)
        {
            var waitForResult = new ManualResetEvent(false);
            var isFirewallUsable = true;
            firewallHelper.FirewallUsableAction.Listener.RegisterSingleUseMasterListener(isUsable =>
            {
                if(!isUsable)
                {
                    isFirewallUsable = false;
                }
                waitForResult.Set();
            });
            firewallHelper.CheckIfFirewallIsReady();
            waitForResult.WaitOne();
            return isFirewallUsable;
        }
    }
}
