/*
 * Tests the firewall cleaner, the firewall checker and helper, and the netsh runner against a
 * netsh program in netsh/ beside the tests, which keeps its rules as tab-separated lines in a file
 * named by WINDOWS_FIREWALL_RULES. Each test instance gets its own temporary directory with a
 * launcher/ folder holding a copy of the runner, and Dispose deletes it. Process tests pass PATH
 * and the rules variable to the child through FirewallPrograms.Start. In-process tests set both on
 * the current process through WithNetshOnPath and restore them afterwards. Rules() then reduces
 * the rules file to "name dir" pairs for comparison.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Firewall.FirewallHelper;

namespace ZalvaNor.Tests
{
    /// <summary>
    /// FirewallInstallationCleaner, FullFirewallChecker (ZalvaNor.Firewall.FirewallHelper) and NetshRunner against the stand-ins:
    /// the netsh stand-in (copied to netsh/ beside the tests) on PATH, the rules in a file of the test's own,
    /// ZALVANOR_FirewallCleaner.exe beside the launcher in a temporary launcher folder.
    /// </summary>
    public class FirewallTests : IDisposable
    {
        /// <summary>
        /// The eight rules expected for a client setup: an in and an out rule each for the launcher
        /// and the three games, in the order the rules file lists them.
        /// </summary>
        private static readonly string[] ClientRules =
        {
            "ZALVANOR_ClientLauncher in", "ZALVANOR_ClientLauncher out", "ZALVANOR_HUXLEY1 in", "ZALVANOR_HUXLEY1 out",
            "ZALVANOR_HUXLEY2 in", "ZALVANOR_HUXLEY2 out", "ZALVANOR_HUXMANJI in", "ZALVANOR_HUXMANJI out"
        };

        /// <summary>
        /// Set in a field initializer, so each test instance gets a fresh directory and tests never
        /// share a rules file.
        /// </summary>
        private readonly string _directory = Directory.CreateTempSubdirectory("ZalvaNorFirewall_").FullName;
        private string LauncherDirectory => Path.Combine(_directory, "launcher");
        private string RulesFile => Path.Combine(_directory, "rules.txt");

        public FirewallTests()
        {
            // Creates launcher/ and places the runner there as ZALVANOR_FirewallCleaner.exe, which
            // is the path the helper test hands to FirewallHelper.
            FirewallPrograms.CopyNetshRunner(LauncherDirectory);
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        /// <summary>"name dir" of each rule, as the netsh stand-in keeps them.</summary>
        private string[] Rules() => File.Exists(RulesFile)
            ? File.ReadAllLines(RulesFile).Select(line => string.Join(" ", line.Split('\t').Take(2))).ToArray()
            : new string[0];

        /// <summary>
        /// Runs the built cleaner as a child process with empty standard input and returns
        /// everything it printed.
        /// </summary>
        private string RunCleaner(params string[] args) =>
            FirewallPrograms.Run(FirewallPrograms.InOutput("FirewallInstallationCleaner"), RulesFile, "", args);

        [Fact]
        public void CleanerAddsClientLauncherAndGameRulesThroughNetshRunnerAndSecondRunChangesNothing()
        {
            string first = RunCleaner(LauncherDirectory, "-c");
            // The runner echoes each netsh argument it runs, so the output shows the game rule
            // being added.
            Assert.Contains("next argument advfirewall firewall add rule name=\"ZALVANOR_HUXMANJI\" dir=in", first);
            Assert.Equal(ClientRules, Rules());
            string rulesAfterFirstRun = File.ReadAllText(RulesFile);

            string second = RunCleaner(LauncherDirectory, "-c");
            Assert.Contains("The firewall looks fine, nothing to change!", second);
            // Comparing the whole file, not just the pairs, shows the second run left every field
            // unchanged.
            Assert.Equal(rulesAfterFirstRun, File.ReadAllText(RulesFile));
        }

        [Fact]
        public void CleanerWithMasterFlagAddsMasterLauncherRules()
        {
            RunCleaner(LauncherDirectory, "-m");
            string[] rules = Rules();
            Assert.Contains("ZALVANOR_MasterLauncher in", rules);
            Assert.Contains("ZALVANOR_MasterLauncher out", rules);
            Assert.DoesNotContain("ZALVANOR_ClientLauncher in", rules);
            // The two master launcher rules replace the client launcher's pair, and the six game
            // rules stay, making 2 + 6 = 8.
            Assert.Equal(8, rules.Length);
        }

        [Fact]
        public void CleanerWithWrongArgumentCountPrintsUsageAndChangesNothing()
        {
            string output = RunCleaner(LauncherDirectory);
            Assert.Contains("Usage: <pathToLauncherDirectory> -m/-c", output);
            // Without "-m" or "-c" the cleaner never calls netsh, so the rules file is never
            // created.
            Assert.False(File.Exists(RulesFile));
        }

        [Fact]
        public void FullFirewallCheckerIsOutOfDateBeforeSetUpAndUpToDateAfter()
        {
            // In-process: the checker reads the rules file named here and starts the runner, which finds netsh on PATH.
            // The rules start empty: a non-empty list would be cached for five seconds.
            WithNetshOnPath(() =>
            {
                // The second constructor argument is false here, and with it the checker expects
                // the client rule set.
                var checker = new FullFirewallChecker(LauncherDirectory, false);
                Assert.False(IsUpToDate(checker));

                checker.SetUpFirewall();

                // A fresh checker is used so no result from the first check is reused.
                Assert.True(IsUpToDate(new FullFirewallChecker(LauncherDirectory, false)));
                Assert.Equal(ClientRules, Rules());
            });
        }

        [Fact]
        public void FixFirewallReportsTheRunnersSuccessWithoutWaitingForTheTimeout()
        {
            WithNetshOnPath(() =>
            {
                var helper = new FirewallHelper(GameType.ClientLauncher, Path.Combine(LauncherDirectory, "ClientLauncher.exe"),
                    Path.Combine(LauncherDirectory, "ZALVANOR_FirewallCleaner.exe"));
                var finished = new TaskCompletionSource<bool>();
                // TrySetResult lets the first report win, so a later report from the timeout
                // thread cannot throw or change the outcome.
                helper.FirewallCheckFinishedAction.Listener.RegisterMasterListener((bool success) => finished.TrySetResult(success));

                helper.FixFirewall();

                // the timeout thread would report false only after a minute
                Assert.True(finished.Task.Wait(30000));
                Assert.True(finished.Task.Result);
                // FixFirewall for the client launcher adds only the launcher's own in and out
                // rules, not the game rules.
                Assert.Equal(ClientRules.Take(2), Rules());
            });
        }

        /// <summary>Runs <paramref name="test"/> in-process with the netsh stand-in on PATH and this test's rules file.</summary>
        private void WithNetshOnPath(Action test)
        {
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            // Putting the netsh directory first makes it win over any netsh already on PATH.
            Environment.SetEnvironmentVariable("PATH", FirewallPrograms.NetshDirectory + Path.PathSeparator + oldPath);
            Environment.SetEnvironmentVariable(FirewallPrograms.RulesVariable, RulesFile);
            try
            {
                test();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", oldPath);
                // Setting the variable to null removes it from the process environment.
                Environment.SetEnvironmentVariable(FirewallPrograms.RulesVariable, null);
            }
        }

        private static bool IsUpToDate(FullFirewallChecker checker)
        {
            // IsFirewallUpToDate waits without a timeout
            var check = Task.Run(checker.IsFirewallUpToDate);
            Assert.True(check.Wait(30000));
            return check.Result;
        }

        [Fact]
        public void EnabledWindowsCreatedLauncherRuleCountsOutOfDateAndIsDeleted()
        {
            RunCleaner(LauncherDirectory, "-c");
            // Appended rows use the field order name, direction, action, enabled, program: an
            // enabled rule named like the launcher, then a disabled rule named like a game.
            File.AppendAllText(RulesFile, "ClientLauncher\tin\tallow\tyes\tC:\\ClientLauncher.exe\n" +
                                          "huxley1\tin\tallow\tno\tC:\\huxley1.exe\n");

            string output = RunCleaner(LauncherDirectory, "-c");

            // The enabled "ClientLauncher" rule makes the firewall out of date, so the second run
            // deletes it.
            Assert.Contains("next argument advfirewall firewall delete rule name=\"ClientLauncher\"", output);
            // the disabled Windows-created rule does not count and stays
            Assert.Equal(ClientRules.Append("huxley1 in"), Rules());
        }

        [Fact]
        public void NetshRunnerRunsEachArgumentThroughNetshAndExits42()
        {
            // The apphost is run straight from the test output, with no copy into the launcher
            // folder.
            string runner = FirewallPrograms.InOutput("ZALVANOR_FirewallCleaner");
            using (Process process = FirewallPrograms.Start(runner, RulesFile, "",
                       "advfirewall firewall add rule name=°Test rule° dir=out action=allow program=°/opt/a b/x.exe°",
                       "advfirewall firewall add rule name=°Other° dir=in action=allow program=°/x.exe°",
                       "advfirewall firewall delete rule name=°Other°"))
            {
                FirewallPrograms.ReadToEnd(process);
                Assert.Equal(42, process.ExitCode);
            }
            // Values inside ° marks come through as single netsh values with their spaces. The
            // rule "Other" is added and then deleted, so only "Test rule" remains, and Rules()
            // would reduce it to "Test rule out".
            Assert.Equal(new[] { "Test rule\tout\tallow\tyes\t/opt/a b/x.exe" }, File.ReadAllLines(RulesFile));
        }
    }

    /// <summary>
    /// The built programs beside the tests, started as processes with the netsh stand-in on PATH.
    /// </summary>
    internal static class FirewallPrograms
    {
        /// <summary>
        /// Environment variable the netsh program reads to find its rules file.
        /// </summary>
        public const string RulesVariable = "WINDOWS_FIREWALL_RULES";
        public static string NetshDirectory => Path.Combine(AppContext.BaseDirectory, "netsh");

        /// <summary>
        /// Apphosts have no extension outside Windows.
        /// </summary>
        public static string InOutput(string name) =>
            Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);

        /// <summary>
        /// Copies a program (apphost, dll, deps and runtimeconfig) from beside the tests, the apphost under its
        /// Windows name.
        /// </summary>
        public static void CopyProgram(string name, string directory)
        {
            Directory.CreateDirectory(directory);
            // The apphost cannot start without its dll, deps and runtimeconfig files next to it.
            foreach (string extension in new[] { ".dll", ".deps.json", ".runtimeconfig.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, name + extension), Path.Combine(directory, name + extension), true);
            // The apphost is copied under the .exe name on every platform, so callers can use one
            // path everywhere.
            File.Copy(InOutput(name), Path.Combine(directory, name + ".exe"), true);
        }

        public static void CopyNetshRunner(string launcherDirectory) => CopyProgram("ZALVANOR_FirewallCleaner", launcherDirectory);

        public static Process Start(string program, string rulesFile, string input, params string[] args)
        {
            var startInfo = new ProcessStartInfo(program)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            foreach (string arg in args)
                startInfo.ArgumentList.Add(arg);
            // startInfo.Environment starts as a copy of the current environment, so only PATH and
            // the rules variable are changed for the child.
            startInfo.Environment["PATH"] = NetshDirectory + Path.PathSeparator + startInfo.Environment["PATH"];
            startInfo.Environment[RulesVariable] = rulesFile;
            Process process = Process.Start(startInfo);
            process.StandardInput.Write(input);
            // Closing standard input gives the child end of stream after the given input, so a
            // read never waits forever.
            process.StandardInput.Close();
            return process;
        }

        public static string ReadToEnd(Process process)
        {
            // Reading begins before the wait, so a child filling the output pipe cannot block on
            // it.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            // After 60 seconds the child and its own child processes are killed.
            if (!process.WaitForExit(60000))
                process.Kill(true);
            Assert.True(output.Wait(10000), "output not closed");
            // Together with the output wait, this fails the test rather than returning partial
            // output.
            Assert.True(process.HasExited, "no exit in a minute");
            return output.Result;
        }

        public static string Run(string program, string rulesFile, string input, params string[] args)
        {
            // Disposing the process releases its handles once its output has been read.
            using (Process process = Start(program, rulesFile, input, args))
                return ReadToEnd(process);
        }
    }
}
