/*
 * Checks whether the Windows Firewall holds the expected allow rules for one launcher or game
 * executable and, when it does not, builds netsh "advfirewall" argument strings and runs an
 * elevated helper executable that deletes the Windows-generated rule and adds custom inbound and
 * outbound rules. CheckFirewall and FixFirewall each start one worker thread under _threadLock.
 * That worker either runs a separate repair process, or computes arguments and launches the netsh
 * runner while a one-minute timeout thread runs alongside. Results reach callers through
 * FirewallCheckFinishedAction, which HandleCheckFinished and FinishAfterTimeout raise at most once
 * per run under _finishedActionLock. CheckIfFirewallIsReady only inspects the rules and reports
 * through FirewallUsableAction, and the rule list is cached for five seconds in static fields
 * shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Util;
using WindowsFirewallHelper;

namespace ZalvaNor.Firewall.FirewallHelper
{
    /// The FirewallHelper can provide you a launcher&game specific wrapper for the Windows Firewall.
    /// It contains a method for checking the firewall in a separate thread, as well as a method for checking
    /// and modifying(if necessary) the firewall rules.
    ///
    /// For the launcher:
    ///  * <b>Master Launcher</b>
    ///  FirewallHelper firewallHelper = new FirewallHelper(GameType.MasterLauncher, pathToMasterLauncher);
    ///  * <b>Client Launcher</b>
    ///  FirewallHelper firewallHelper = new FirewallHelper(GameType.ClientLauncher, pathToClientLauncher);
    ///
    ///  For the games:
    ///  * <b>Huxley1</b>
    ///  FirewallHelper firewallHelper = new FirewallHelper(GameType.Huxley1, pathToHuxley1);
    ///  * <b>Huxley2</b>
    ///  FirewallHelper firewallHelper = new FirewallHelper(GameType.Huxley2, pathToHuxley2);
    ///  * <b>Huxmanji</b>
    ///  FirewallHelper firewallHelper = new FirewallHelper(GameType.Huxmanji, pathToHuxmanji);
    ///
    public class FirewallHelper
    {
        /// <summary>
        /// Exit code that both the separate repair process and the netsh runner must return for a
        /// run to count as successful; any other code, including a normal 0, is reported as
        /// failure.
        /// </summary>
        public const int PROCESS_SUCCESS_EXIT_CODE = 42;
        /// <summary>
        /// File name of the netsh runner, looked up in the directory of _pathToExe unless the
        /// constructor accepted an explicit runner path.
        /// </summary>
        public const string NETSH_FIXER_NAME = "ZALVANOR_FirewallCleaner.exe";
        /// <summary>
        /// Each rule name is appended enclosed in ° characters, and every finished argument is
        /// later wrapped in double quotes before it is joined to the others.
        /// </summary>
        private const string DELETE_RULE_ARGUMENT_PREFIX = "advfirewall firewall delete rule name=";
        private const string ADD_RULE_ARGUMENT_PREFIX = "advfirewall firewall add rule name=";
        /// <summary>
        /// Relative to the directory of _pathToExe; FixFirewallViaProcess joins the two with a
        /// backslash.
        /// </summary>
        private const string PROCESS_SUB_PATH = "FirewallFixer\\FirewallFixer.exe";


        /// <summary>
        /// Static, so every instance reuses the same rule list; DetermineNetshRunnerArguments and
        /// DetermineNetshRunnerArgumentsForRemoveAndAddRules both read and replace it.
        /// </summary>
        private static IList<IRule> _cachedFirewallRules = null;
        private static DateTime _rulesCachedAt = DateTime.MinValue;
        /// <summary>
        /// Five seconds: a rule list read at 12:00:00.0 is reused for calls up to 12:00:04.9 and
        /// read again afterwards.
        /// </summary>
        private static TimeSpan _cacheLifetime = new TimeSpan(0, 0, 5);

        /// <summary>
        /// Raised by CheckFirewallReadinessThread with true when no netsh arguments were needed.
        /// </summary>
        public RegistrableAction<bool> FirewallUsableAction { get; } = new RegistrableAction<bool>();

        /// <summary>
        /// Raised at most once per run, with true on success and false on failure or timeout.
        /// </summary>
        public RegistrableAction<bool> FirewallCheckFinishedAction { get; } = new RegistrableAction<bool>();

        /// <summary>
        /// Once assigned it is never set back to null, so each instance starts at most one
        /// CheckFirewall or FixFirewall run; later calls only log a warning.
        /// </summary>
        private Thread _firewallFixerThread = null;
        private SmartReadWriteLock _threadLock = new SmartReadWriteLock();

        /// <summary>
        /// Keeps this default when the constructor returns early on a path that does not end in
        /// .exe.
        /// </summary>
        private GameType _software = GameType.Huxley1;

        private string _pathToExe = "";
        /// <summary>
        /// When true, CheckFirewall runs FixFirewallViaProcess instead of FixFirewallThread.
        /// </summary>
        private bool _runAsSeparateProcess = false;

        private SmartReadWriteLock _finishedActionLock = new SmartReadWriteLock();
        /// <summary>
        /// Reset at the start of each run and set by whichever of HandleCheckFinished or
        /// FinishAfterTimeout reports first.
        /// </summary>
        private bool _finishedActionCalled = false;

        private Thread _timeoutThread = null;


        /// <summary>
        /// Empty means StartNetshRunner uses NETSH_FIXER_NAME next to _pathToExe.
        /// </summary>
        private string _pathToNetshRunner = "";


        /// <summary>
        /// pathToExe must end in ".exe"; otherwise a warning is logged and every field keeps its
        /// initial value, including the empty exe path.
        /// </summary>
        public FirewallHelper(GameType software, string pathToExe, string pathToNetshRunner = "", bool runAsSeparateProcess = false)
        {
            if (!pathToExe.EndsWith(".exe"))
            {
                Log.LogWarning(
                    $"[FirewallHelper] The supplied pathToExe ({pathToExe}) does not lead to a .exe file!");
                return;
            }

            // For Huxley2 the path is rewritten, e.g. "C:\Games\Huxley2.exe" becomes
            // "C:\Games\Huxley2\Binaries\Win64\Huxley2-Win64-Shipping.exe", and this rewritten
            // path is what goes into program= and the process lookups.
            _software = software;
            // if we are setting up firewall for huxley 2, we need to provide the custom path to blueprint executable
            // We need to do this because the other executable which is not providing any rules
            _pathToExe = software == GameType.Huxley2 ? pathToExe.Replace("Huxley2.exe", "Huxley2\\Binaries\\Win64\\Huxley2-Win64-Shipping.exe") : pathToExe;
            _runAsSeparateProcess = runAsSeparateProcess;

            // The runner path is kept only when it is non-blank and the file exists at
            // construction time.
            if (!string.IsNullOrWhiteSpace(pathToNetshRunner) && File.Exists(pathToNetshRunner))
            {
                _pathToNetshRunner = pathToNetshRunner;
            }
        }

        /// <summary>
        /// Doing the null check and the thread start under one write lock keeps two concurrent
        /// calls from both starting a worker.
        /// </summary>
        public void CheckFirewall()
        {
            _threadLock.ExecuteWithWriteLock(() =>
            {
                if(_firewallFixerThread != null)
                {
                    Log.LogWarning(
                    $"[FirewallHelper] Starting the _firewallFixerThread has been requested via CheckFirewall even though the thread has already been started");
                    return;
                }

                // Cleared before the thread starts so the new run can raise
                // FirewallCheckFinishedAction again.
                _finishedActionCalled = false;
                if (_runAsSeparateProcess)
                {
                    _firewallFixerThread = new Thread(FixFirewallViaProcess);
                }
                else
                {
                    _firewallFixerThread = new Thread(FixFirewallThread);
                }

                _firewallFixerThread.Start();
            });
        }

        /// <summary>
        /// Unlike CheckFirewall this ignores _runAsSeparateProcess and always deletes any found
        /// rules and re-adds both custom rules, even when they already look correct.
        /// </summary>
        public void FixFirewall()
        {
            _threadLock.ExecuteWithWriteLock(() =>
            {
                if (_firewallFixerThread != null)
                {
                    Log.LogWarning(
                    $"[FirewallHelper] Starting the _firewallFixerThread has been requested via FixFirewall even though the thread has already been started");
                    return;
                }

                _finishedActionCalled = false;

                _firewallFixerThread = new Thread(RemoveAndAddRulesThread);

                _firewallFixerThread.Start();
            });
        }

        /// <summary>
        /// Runs FirewallFixer.exe with the numeric GameType value and the quoted exe path as
        /// arguments, waits up to 60 seconds and reports true only on exit code 42.
        /// </summary>
        private void FixFirewallViaProcess()
        {
            try
            {
                Log.LogInfo("[FirewallHelper] Checking firewall using a separate process!");

                var pathToProcess = Path.GetDirectoryName(_pathToExe) + "\\" + FirewallHelper.PROCESS_SUB_PATH;

                var arguments = $"{(byte)_software} \"{_pathToExe}\"";

                var wrapperProcess = Process.Start(pathToProcess, arguments);
                // WaitForExit(60000) returns after at most 60 seconds; a process still running
                // then is left running and the run is reported as failed.
                wrapperProcess.WaitForExit(60000);

                if (!wrapperProcess.HasExited)
                {
                    Log.LogInfo(
                        "[FirewallHelper] The process did not finish after 60 seconds. We need to assume that something went terribly wrong!");
                    HandleCheckFinished(false);
                    return;
                }

                if(wrapperProcess.ExitCode == PROCESS_SUCCESS_EXIT_CODE)
                {
                    HandleCheckFinished(true);
                }
                else // the process ended with error
                {
                    HandleCheckFinished(false);
                }

            }
            catch (Exception e)
            {
                Log.LogWarning(
                    $"[FirewallHelper] Encountered an exception when trying to check the firewall for " +
                    $"problems and fix them via a separate process: {e}");
                
                HandleCheckFinished(false);
            }
        }

        /// <summary>
        /// Runs in-process: determines the needed netsh commands and, if there are any, starts the
        /// elevated runner whose exit code decides the result.
        /// </summary>
        private void FixFirewallThread()
        {
            try
            {
                Log.LogInfo("[FirewallHelper] Checking the firewall on separate thread!");

                var netshArguments = DetermineNetshRunnerArguments();

                // Empty means either the rules were already fine (true was raised inside
                // DetermineNetshRunnerArguments, so this false is dropped) or an error occurred,
                // in which case false is the first and only report.
                if (string.IsNullOrWhiteSpace(netshArguments))
                {
                    // ignored if the rules were fine and true has already been raised
                    HandleCheckFinished(false);
                    return;
                }

                // Started before the blocking runner call so FirewallCheckFinishedAction still
                // receives false after about a minute if StartNetshRunner has not reported by
                // then.
                _timeoutThread = new Thread(FinishAfterTimeout);
                _timeoutThread.Start();
                StartNetshRunner(netshArguments);
            }
            catch (Exception e)
            {
                Log.LogWarning(
                    $"[FirewallHelper] Encountered an exception when trying to check the firewall for " +
                    $"problems and fix them: {e}");

                HandleCheckFinished(false);
            }
        }

        /// <summary>
        /// Same flow as FixFirewallThread, but with the unconditional delete-and-add argument list.
        /// </summary>
        private void RemoveAndAddRulesThread()
        {
            try
            {
                Log.LogInfo("[FirewallHelper] Removes and add firewall rules on separate thread!");

                var netshArguments = DetermineNetshRunnerArgumentsForRemoveAndAddRules();

                // DetermineNetshRunnerArgumentsForRemoveAndAddRules always appends both add
                // commands, so only an exception inside it yields an empty string here.
                if (string.IsNullOrWhiteSpace(netshArguments))
                {
                    // nothing to do, just return
                    return;
                }

                _timeoutThread = new Thread(FinishAfterTimeout);
                _timeoutThread.Start();
                StartNetshRunner(netshArguments);
            }
            catch (Exception e)
            {
                Log.LogWarning(
                    $"[FirewallHelper] Encountered an exception when trying to remove and add firewall rules: {e}");
            }
        }


        /// <summary>
        /// Returns "" when nothing needs changing (raising the finished action with true) or when
        /// an exception occurs; otherwise returns the joined netsh arguments from
        /// ConstructNetshRunnerArguments.
        /// </summary>
        public string DetermineNetshRunnerArguments()
        {
            try
            {
                Log.LogInfo("[FirewallHelper] Determining Netsh Arguments");
                var windowsRuleName = GetWindowsRuleName(_software);
                var customRuleName = GetCustomRuleName(_software);


                IList<IRule> rules;
                // An empty cached list is never reused, so a firewall with no rules is reread on
                // every call.
                if (_cachedFirewallRules != null && _cachedFirewallRules.Count > 0 && (DateTime.UtcNow - _rulesCachedAt) < _cacheLifetime)
                {
                    Log.LogInfo("[FirewallHelper] Found cached firewall rules of sufficient recency!");
                    rules = _cachedFirewallRules;
                }
                else
                {
                    // Reads every rule through the WindowsFirewallHelper library and stores it as
                    // the new shared cache.
                    rules = FirewallManager.Instance.Rules;

                    _cachedFirewallRules = rules;
                    _rulesCachedAt = DateTime.UtcNow;
                }

                Log.LogInfo("[FirewallHelper] Read all rules Netsh Arguments");

                var hasWindowsGeneratedRules = false;
                var hasCustomInboundRule = false;
                var hasCustomOutboundRule = false;

                foreach (var rule in rules)
                {
                    // Disabled rules are ignored, so a disabled custom rule counts as missing and
                    // another one with the same name is added.
                    if (rule.IsEnable)
                    {
                        // A rule named like the Windows-generated one counts whatever its
                        // direction.
                        if (rule.Name == windowsRuleName)
                        {
                            hasWindowsGeneratedRules = true;
                        }
                        else if (rule.Name == customRuleName && rule.Direction == FirewallDirection.Inbound)
                        {
                            hasCustomInboundRule = true;
                        }
                        else if (rule.Name == customRuleName && rule.Direction == FirewallDirection.Outbound)
                        {
                            hasCustomOutboundRule = true;
                        }
                    }
                }


                // Example for Huxley1: enabled "ZALVANOR_HUXLEY1" rules for both directions and no
                // enabled "huxley1" rule mean no change is needed.
                if (!hasWindowsGeneratedRules && hasCustomOutboundRule && hasCustomInboundRule)
                {
                    Log.LogInfo("[FirewallHelper] The firewall seems to be up to date!");
                    // The NetshRunner is not required but it is safest to at least invoke the
                    // HandleCheckFinished method once, so that other code can rely on the method
                    // always being called once
                    HandleCheckFinished(true);

                    return "";
                }

                // else: something is off with the firewall, we need to fix it
                return ConstructNetshRunnerArguments(windowsRuleName, customRuleName,
                    hasWindowsGeneratedRules, hasCustomInboundRule, hasCustomOutboundRule);
            }
            catch (Exception e)
            {
                Log.LogWarning(
                    $"[FirewallHelper] There was an error when determining the netsh arguments: {e}");
                return "";
            }
        }

        /// <summary>
        /// Builds delete commands for the enabled Windows rule and the enabled custom inbound rule
        /// if found, then always adds inbound and outbound custom rules; the result is empty only
        /// on an exception.
        /// </summary>
        public string DetermineNetshRunnerArgumentsForRemoveAndAddRules()
        {
            try
            {
                Log.LogInfo("[FirewallHelper] Determining Netsh Arguments for removing and adding rules");
                var windowsRuleName = GetWindowsRuleName(_software);
                var customRuleName = GetCustomRuleName(_software);


                IList<IRule> rules;
                if (_cachedFirewallRules != null && _cachedFirewallRules.Count > 0 && (DateTime.UtcNow - _rulesCachedAt) < _cacheLifetime)
                {
                    Log.LogInfo("[FirewallHelper] Found cached firewall rules of sufficient recency!");
                    rules = _cachedFirewallRules;
                }
                else
                {
                    rules = FirewallManager.Instance.Rules;

                    _cachedFirewallRules = rules;
                    _rulesCachedAt = DateTime.UtcNow;
                }

                var netshArgs = "";

                Log.LogInfo("[FirewallHelper] Read all rules Netsh Arguments");

                var deleteWindowsRule = false;
                var deleteCustomRule = false;

                foreach (var rule in rules)
                {
                    if (rule.IsEnable )
                    {
                        // The flags make each delete command appear once even when several enabled
                        // rules share a name; the order of the delete commands follows the order
                        // the rules are enumerated in.
                        if (rule.Name == windowsRuleName && !deleteWindowsRule)
                        {
                            Log.LogInfo("[FirewallHelper] Found windows rule, add deletion command ...");
                            deleteWindowsRule = true;

                            var argument = GetDeleteRuleArgument(windowsRuleName);
                            netshArgs += $"\"{argument}\" ";
                        }
                        else if (rule.Name == customRuleName && rule.Direction == FirewallDirection.Inbound && !deleteCustomRule)
                        {
                            Log.LogInfo("[FirewallHelper] Found custom rule, add deletion command ...");
                            deleteCustomRule = true;

                            var argument = GetDeleteRuleArgument(customRuleName);
                            netshArgs += $"\"{argument}\" ";
                        }
                    }
                }

                // Both add commands are appended whatever was found, e.g. for Huxley1 with nothing
                // present the result holds just the dir=in and dir=out arguments.
                Log.LogInfo("[FirewallHelper] Add create custom inbound rule command ...");
                var addInboundArgument = GetAddCustomRuleArgument(customRuleName, _pathToExe, true);
                netshArgs += $"\"{addInboundArgument}\" ";

                Log.LogInfo("[FirewallHelper] Add create custom outbound rule command ...");
                var addOutboundArgument = GetAddCustomRuleArgument(customRuleName, _pathToExe, false);
                netshArgs += $"\"{addOutboundArgument}\" ";


                return netshArgs;
            }
            catch (Exception e)
            {
                Log.LogWarning(
                    $"[FirewallHelper] There was an error when determining the netsh arguments: {e}");
                return "";
            }
        }

        /// <summary>
        /// Verb "runas" with UseShellExecute requests elevation through UAC; "runas" has no effect
        /// unless UseShellExecute is true. Off Windows .NET knows no verb but "open" and throws for "runas".
        /// </summary>
        private void StartNetshRunner(string netshRunnerArguments, bool invokeHandleCheck = true)
        {
            // Defaults to the runner next to _pathToExe, replaced by the constructor-supplied path
            // when one was accepted.
            var fixerProcessPath = Path.GetDirectoryName(_pathToExe) + "\\" + NETSH_FIXER_NAME;
            if (!string.IsNullOrWhiteSpace(_pathToNetshRunner))
            {
                fixerProcessPath = _pathToNetshRunner;
            }

            var process = Process.Start(new ProcessStartInfo(fixerProcessPath, netshRunnerArguments)
            {
                Verb = OperatingSystem.IsWindows() ? "runas" : "",
                UseShellExecute = true,
                CreateNoWindow = true
            });
            // Blocks up to 60 seconds; a UAC prompt left unanswered counts toward this wait.
            process.WaitForExit(60000);

            // With false the call only launches and waits, reporting nothing.
            if (!invokeHandleCheck)
            {
                return;
            }
            if (!process.HasExited)
            {
                Log.LogInfo(
                    "[FirewallHelper] The process did not finish after 60 seconds. We need to assume that something went terribly wrong!");

                HandleCheckFinished(false);
                return;
            }

            // Exit code 42 is the only success signal; HandleCheckFinished ignores this result if
            // the timeout thread already reported false.
            if (process.ExitCode == PROCESS_SUCCESS_EXIT_CODE)
            {
                HandleCheckFinished(true);
            }
            else // the process ended with error
            {
                HandleCheckFinished(false);
            }
        }

        /// <summary>
        /// Example for Huxmanji with a Windows rule and no custom inbound rule: "\"advfirewall
        /// firewall delete rule name=°huxmanji°\" \"advfirewall firewall add rule
        /// name=°ZALVANOR_HUXMANJI° dir=in action=allow program=°&lt;exe&gt;°\" ". The trailing
        /// spaces keep strings from several helpers apart when they are joined.
        /// </summary>
        private string ConstructNetshRunnerArguments(string windowsRuleName, string customRuleName,
            bool hasWindowsGeneratedRules, bool hasCustomInboundRule, bool hasCustomOutboundRule)
        {
            var netshArgs = "";
            // A Windows-generated rule is deleted first, then the custom rules missing in each
            // direction are added, each as its own quoted argument.
            if (hasWindowsGeneratedRules)
            {
                var argument = GetDeleteRuleArgument(windowsRuleName);
                netshArgs += $"\"{argument}\" ";
            }

            if (!hasCustomInboundRule)
            {
                Log.LogInfo("[FirewallHelper] Missing custom inbound rule detected!");

                var argument = GetAddCustomRuleArgument(customRuleName, _pathToExe, true);
                netshArgs += $"\"{argument}\" ";
            }
            if (!hasCustomOutboundRule)
            {
                Log.LogInfo("[FirewallHelper] Missing custom outbound rule detected!");

                var argument = GetAddCustomRuleArgument(customRuleName, _pathToExe, false);
                netshArgs += $"\"{argument}\" ";
            }

            Log.LogInfo("[FirewallHelper] Constructed complete arguments: " + netshArgs);

            return netshArgs;
        }

        /// <summary>
        /// The flag check and set happen under the same lock as in FinishAfterTimeout, so only the
        /// first report of a run reaches FirewallCheckFinishedAction and later ones are dropped.
        /// </summary>
        private void HandleCheckFinished(bool success)
        {
            _finishedActionLock.ExecuteWithWriteLock(() =>
            {
                if (_finishedActionCalled)
                {
                    return;
                }
                _finishedActionCalled = true;
                FirewallCheckFinishedAction.BeginInvoke(success);
            });
        }

        /// <summary>
        /// Polls once per second for one minute and returns early once a result was reported;
        /// otherwise it raises false so listeners waiting on the finished action are not left
        /// waiting.
        /// </summary>
        private void FinishAfterTimeout()
        {
            var maxTimeToWait = new TimeSpan(0, 0, 1, 0);
            var waitStart = DateTime.UtcNow;
            while (DateTime.UtcNow - waitStart < maxTimeToWait)
            {
                Thread.Sleep(1000);
                // try to exit the timeout thread as soon and frequently as possible
                if(_finishedActionCalled)
                {
                    return;
                }
            }

            // The flag is checked again under the lock because HandleCheckFinished may report
            // between the last poll and this point.
            _finishedActionLock.ExecuteWithWriteLock(() =>
            {
                if (_finishedActionCalled)
                {
                    return;
                }

                Log.LogWarning(
                    "[FirewallHelper] Timeout reached, invoking the finished action with false to avoid deadlocks!");
                _finishedActionCalled = true;
                FirewallCheckFinishedAction.BeginInvoke(false);
            });
        }

        /// <summary>
        /// Names of the rules Windows creates for each executable; these are deleted whenever
        /// found. An unknown GameType throws, which the callers' try blocks turn into an empty
        /// argument string.
        /// </summary>
        private string GetWindowsRuleName(GameType software)
        {
            switch (software)
            {
                case GameType.Huxley1:
                    return "huxley1";
                case GameType.Huxley2:
                    return "Huxley 2";
                case GameType.Huxmanji:
                    return "huxmanji";
                case GameType.MasterLauncher:
                    return "MasterLauncher";
                case GameType.ClientLauncher:
                    return "ClientLauncher";
                case GameType.FirewallTest:
                    return "FirewallTest";
                default:
                    throw new ArgumentOutOfRangeException(nameof(software), software, null);
            }
        }

        /// <summary>
        /// Example: GameType.Huxley2 gives "ZALVANOR_HUXLEY2", and GameType.MasterLauncher gives
        /// "ZALVANOR_MasterLauncher".
        /// </summary>
        private string GetCustomRuleName(GameType software)
        {
            string customSoftwareName;
            switch (software)
            {
                case GameType.Huxley1:
                    customSoftwareName = "HUXLEY1";
                    break;
                case GameType.Huxley2:
                    customSoftwareName = "HUXLEY2";
                    break;
                case GameType.Huxmanji:
                    customSoftwareName = "HUXMANJI";
                    break;
                // Covers MasterLauncher, ClientLauncher and FirewallTest, e.g. FirewallTest gives
                // "ZALVANOR_FirewallTest".
                default:
                    // for the launchers and patcher, we can safely just use the name of the enum
                    customSoftwareName = software.ToString();
                    break;
            }
            return "ZALVANOR_" + customSoftwareName;
        }

        /// <summary>
        /// Example: "huxley1" gives "advfirewall firewall delete rule name=°huxley1°".
        /// </summary>
        private string GetDeleteRuleArgument(string ruleName)
        {
            return DELETE_RULE_ARGUMENT_PREFIX + $"°{ruleName}°";
        }

        private string GetAddCustomRuleArgument(string customRuleName, string exePath, bool isRuleInbound)
        {
            // Example: "advfirewall firewall add rule name=°ZALVANOR_HUXLEY1° dir=out action=allow
            // program=°C:\Games\Huxley1.exe°".
            var netshArgument = ADD_RULE_ARGUMENT_PREFIX + $"°{customRuleName}°";
            var directionArg = "dir=";
            if (isRuleInbound)
            {
                directionArg += "in";
            }
            else
            {
                directionArg += "out";
            }
            // The program path is inserted unchanged between ° characters, so it must already be
            // the exact executable path the rule should allow.
            netshArgument += " " + directionArg + " action=allow program=°" + exePath + "°";

            return netshArgument;
        }

        /// <summary>
        /// Separate from _threadLock, so a readiness check can run while a repair run is active.
        /// </summary>
        private SmartReadWriteLock _readinessThreadLock = new SmartReadWriteLock();
        /// <summary>
        /// Set back to null when its check ends, so unlike _firewallFixerThread the readiness check
        /// can be repeated.
        /// </summary>
        private Thread _checkReadinessThread = null;

        /// <summary>
        /// If a check is already running this call does nothing, and the running check's result is
        /// what FirewallUsableAction delivers.
        /// </summary>
        public void CheckIfFirewallIsReady()
        {
            _readinessThreadLock.ExecuteWithWriteLock(() =>
            {
                if (_checkReadinessThread == null)
                {
                    Log.LogInfo(
                            $"[FirewallHelper] Starting new thread to find out if the firewall can be used as is");
                    _checkReadinessThread = new Thread(CheckFirewallReadinessThread);
                    _checkReadinessThread.Start();
                }
            });
        }

        /// <summary>
        /// When the rules are fine, DetermineNetshRunnerArguments also raises
        /// FirewallCheckFinishedAction with true if it has not been raised since the last reset.
        /// </summary>
        private void CheckFirewallReadinessThread()
        {
            var netshArguments = DetermineNetshRunnerArguments();

            _readinessThreadLock.ExecuteWithWriteLock(() =>
            {
                // Cleared before raising the result so a listener's next CheckIfFirewallIsReady
                // call starts a fresh thread.
                _checkReadinessThread = null;
                var isFirewallUsable = string.IsNullOrWhiteSpace(netshArguments);
                Log.LogInfo(
                        $"[FirewallHelper] The firewall {(isFirewallUsable ? "can" : "cannot")} be used as-is for {_software}");

                FirewallUsableAction.BeginInvoke(isFirewallUsable);
            });
        }
    }
}
