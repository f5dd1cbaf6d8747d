/*
 * Runs the LauncherKiller and ZALVANOR_FirewallCleaner executables beside the test assembly as
 * child processes and checks their effects: which named processes the killer ends, and what the
 * cleaner prints and returns when given no arguments. Run starts a program with standard output
 * redirected so a test can read it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZalvaNor.Tests
{
    /// <summary>
    /// LauncherKiller and ZALVANOR_FirewallCleaner: the test project references both, so their
    /// apphosts sit beside the test assembly.
    /// </summary>
    [Collection("Launcher processes")]
    public class ProgramsTests
    {
        /// <summary>
        /// On Windows the apphost carries an .exe extension; elsewhere it has none.
        /// </summary>
        private static string ProgramPath(string name) =>
            Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);

        private static Process Run(string name, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(ProgramPath(name), arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            return process;
        }

        [Fact]
        public void LauncherKillerEndsMasterAndClientLauncherAndLeavesOthers()
        {
            // The test copies /bin/sleep and sets Unix file modes, so on Windows it returns
            // without checking anything.
            if (OperatingSystem.IsWindows())
                return;
            string directory = Directory.CreateTempSubdirectory("ZalvaNorKiller_").FullName;
            var started = new Dictionary<string, Process>();
            try
            {
                foreach (string name in new[] { "MasterLauncher", "ClientLauncher", "OtherLauncher" })
                {
                    string copy = Path.Combine(directory, name);
                    // Each copy of sleep runs under the file name it is copied to; OtherLauncher
                    // shows that a process with a similar name is left running.
                    File.Copy("/bin/sleep", copy);
                    File.SetUnixFileMode(copy, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                    started[name] = Process.Start(new ProcessStartInfo(copy, "60") { UseShellExecute = false });
                }

                using (Process killer = Run("LauncherKiller", ""))
                {
                    Assert.True(killer.WaitForExit(30000));
                    Assert.Equal(0, killer.ExitCode);
                }

                Assert.True(started["MasterLauncher"].WaitForExit(5000));
                Assert.True(started["ClientLauncher"].WaitForExit(5000));
                Assert.False(started["OtherLauncher"].HasExited);
            }
            finally
            {
                // Kills any sleep still running, which would otherwise last 60 s, and disposes
                // each Process before the temp folder is deleted.
                foreach (Process process in started.Values)
                {
                    if (!process.HasExited)
                        process.Kill();
                    process.WaitForExit(5000);
                    process.Dispose();
                }
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void NetshRunnerWithoutArgumentsPrintsItsMessageAndExitsMinusOne()
        {
            using (Process runner = Run("ZALVANOR_FirewallCleaner", ""))
            {
                // Output is read to the end before WaitForExit, so the child cannot block on a
                // full output pipe while the test waits for it.
                string output = runner.StandardOutput.ReadToEnd();
                Assert.True(runner.WaitForExit(30000));
                Assert.Contains("I found no arguments!", output);
                // Environment.Exit(-1): Linux reports the low byte, 255.
                Assert.Equal(-1, (sbyte)runner.ExitCode);
            }
        }
    }
}
