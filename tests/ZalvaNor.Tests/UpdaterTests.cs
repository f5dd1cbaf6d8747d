/*
 * Runs Updater as a separate process from its own folder holding a zip of new launcher software
 * and checks three runs. With OK it stops a running ClientLauncher, installs the software while
 * keeping the existing settings file, writes firewall rules and starts the new launcher; with
 * Cancel it leaves the firewall alone but still starts the launcher; with one quoted argument
 * instead of two it prints usage and installs nothing. The constructor builds the updater folder,
 * the software zip and an install folder holding a settings file, and Dispose removes all of it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace ZalvaNor.Tests
{
    /// <summary>
    /// Updater as a process from a folder of its own holding LauncherSoftware.zip, with the netsh stand-in on
    /// PATH and the user32 stand-in (libuser32.dll.so, built with ZalvaNor.Firewall.FirewallHelper) beside it reading the button from stdin.
    /// Shares a collection with ProgramsTests: both start and stop processes named ClientLauncher.
    /// </summary>
    [Collection("Launcher processes")]
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Every path the tests use lies under this temp folder, so Dispose deletes everything in
        /// one call.
        /// </summary>
        private readonly string _directory = Directory.CreateTempSubdirectory("ZalvaNorUpdater_").FullName;
        private string UpdaterDirectory => Path.Combine(_directory, "updater");
        private string InstallDirectory => Path.Combine(_directory, "install");
        private string RulesFile => Path.Combine(_directory, "rules.txt");
        private string SettingsFile => Path.Combine(InstallDirectory, "Settings", "GameSettings.ini");
        private string LauncherExe => Path.Combine(InstallDirectory, "ClientLauncher.exe");

        public UpdaterTests()
        {
            FirewallPrograms.CopyProgram("Updater", UpdaterDirectory);
            // The .dll and .so files beside the tests are copied into the updater folder so that
            // Updater.exe finds its libraries there.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                if (file.EndsWith(".dll") || file.EndsWith(".so"))
                    File.Copy(file, Path.Combine(UpdaterDirectory, Path.GetFileName(file)), true);

            // the new launcher software: a launcher that marks its start, shipped settings, the netsh runner
            string software = Path.Combine(_directory, "software");
            Directory.CreateDirectory(Path.Combine(software, "Settings"));
            File.WriteAllText(Path.Combine(software, "Settings", "GameSettings.ini"), "shipped");
            // The new ClientLauncher.exe is a shell script that creates a file named after itself
            // plus .started, which AssertLauncherStarted waits for.
            File.WriteAllText(Path.Combine(software, "ClientLauncher.exe"), "#!/bin/sh\ntouch \"$0.started\"\n");
            File.SetUnixFileMode(Path.Combine(software, "ClientLauncher.exe"),
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            FirewallPrograms.CopyNetshRunner(software);
            // The zip is made only after the software folder is complete; files added to the
            // folder later would not be in it.
            ZipFile.CreateFromDirectory(software, Path.Combine(UpdaterDirectory, "LauncherSoftware.zip"));

            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // The user's own settings hold "mine", which the tests expect to survive the install
            // instead of the shipped "shipped".
            File.WriteAllText(SettingsFile, "mine");
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        /// <summary>
        /// Each argument is wrapped in single quotes, as the usage text shows; answer is the button
        /// text, such as OK or Cancel, ending in a newline.
        /// </summary>
        private string RunUpdater(string answer, params string[] args) =>
            FirewallPrograms.Run(Path.Combine(UpdaterDirectory, "Updater.exe"), RulesFile, answer, args);

        private void AssertLauncherStarted()
        {
            // Polls every 100 ms up to 50 times, about 5 s, since the launcher may create its
            // marker after the updater process has exited.
            for (int i = 0; i < 50 && !File.Exists(LauncherExe + ".started"); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(LauncherExe + ".started"), "launcher not started");
        }

        [Fact]
        public void UpdaterStopsLauncherInstallsKeepingSettingsSetsUpFirewallOnOkAndStartsLauncher()
        {
            // A copy of sleep named ClientLauncher plays a launcher already running from the
            // install folder; the test expects the updater to end it.
            string running = Path.Combine(InstallDirectory, "ClientLauncher");
            File.Copy("/bin/sleep", running);
            File.SetUnixFileMode(running, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using (Process launcher = Process.Start(new ProcessStartInfo(running, "60") { UseShellExecute = false }))
            {
                try
                {
                    string output = RunUpdater("OK\n", $"'{InstallDirectory}'", $"'{LauncherExe}'");

                    Assert.True(launcher.WaitForExit(5000), "running launcher not stopped:\n" + output);
                    Assert.Contains("[FIREWALL SETUP]", output);
                }
                finally
                {
                    if (!launcher.HasExited)
                        launcher.Kill();
                }
            }
            Assert.Equal("mine", File.ReadAllText(SettingsFile));
            // No GameSettings.bak.ini is left in the settings folder after the user's settings are
            // kept.
            Assert.False(File.Exists(Path.Combine(InstallDirectory, "Settings", "GameSettings.bak.ini")));
            Assert.True(File.Exists(Path.Combine(InstallDirectory, "ZALVANOR_FirewallCleaner.exe")));
            Assert.Contains("ZALVANOR_ClientLauncher\tin", File.ReadAllText(RulesFile));
            // A setup leaves 8 lines in the rules file, one of them the inbound
            // ZALVANOR_ClientLauncher rule.
            Assert.Equal(8, File.ReadAllLines(RulesFile).Length);
            AssertLauncherStarted();
        }

        [Fact]
        public void UpdaterLeavesFirewallOnCancelAndStillStartsLauncher()
        {
            string output = RunUpdater("Cancel\n", $"'{InstallDirectory}'", $"'{LauncherExe}'");

            Assert.Contains("The user refused to update the firewall!", output);
            // With Cancel the rules file is never created.
            Assert.False(File.Exists(RulesFile));
            Assert.Equal("mine", File.ReadAllText(SettingsFile));
            AssertLauncherStarted();
        }

        [Fact]
        public void UpdaterWithWrongQuotedArgumentCountPrintsUsageAndInstallsNothing()
        {
            string output = RunUpdater("\n", $"'{InstallDirectory}'");

            Assert.Contains("Usage: Updater.exe 'directoryToInstallTo' 'pathToExe'", output);
            // No ClientLauncher.exe in the install folder shows the software was not unpacked.
            Assert.False(File.Exists(LauncherExe));
        }
    }
}
