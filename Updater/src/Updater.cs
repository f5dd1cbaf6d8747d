/*
 * Installs launcher software from a zip file stored beside the updater, then restarts the
 * launcher. Main parses quoted arguments, waits for or kills the running launcher, backs up the
 * settings file, extracts the zip over the install directory, restores the settings, offers
 * firewall setup and finally starts the given exe. Main returns early only on a null argument
 * result or on a false result from stopping, extraction or launching; the backup, restore and
 * firewall results never stop it. Paths are built by plain string concatenation, so the parser
 * makes sure both directories end in a separator.
 */
using ZalvaNor.Firewall.FirewallHelper;
using ZalvaNor.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace Updater {
    public class Updater {

        /// <summary>
        /// Resolved against the updater's own base directory in ExtractFiles.
        /// </summary>
        public const string NAME_OF_ZIPPED_LAUNCHER_FILE = "LauncherSoftware.zip";
        /// <summary>
        /// Total milliseconds spent polling for the launcher to exit, in 1000 ms steps, so at most
        /// 8 polls.
        /// </summary>
        public const int SLEEP_TIME_LIMIT = 8000;

        private static void Main(string[] args)
        {
            Log.LogInfo("[Updater] Hello World! I will install launcher software!");
            UpdaterCommandLineArguments cmdArgs = GetCommandLineArguments(args);
            if (cmdArgs == null)
            {
                return;
            }
            bool stoppedSuccessfully  = StopAllLauncherProcesses(cmdArgs.ProcessName);
            if(!stoppedSuccessfully)
            {
                return;
            }

            Log.LogInfo("[Updater] Extracting the launcher!");
            // A fixed 4 s pause after the launcher is stopped, before any file in the install
            // directory is touched.
            Thread.Sleep(4000);

            //Backup gamesettings.ini
            BackupSettingsFile(cmdArgs.DirectoryToInstallTo);

            //Install new launcher software
            bool extractionSuccessful = ExtractFiles(cmdArgs.CurrentDirectory, cmdArgs.DirectoryToInstallTo);
            if(!extractionSuccessful)
            {
                return;
            }
            
            //Restore the settings-file
            RestoreSettingsFile(cmdArgs.DirectoryToInstallTo);
            // Runs after the settings are restored; its errors are caught inside, so a firewall
            // problem never prevents the launcher from starting.
            TryToSetUpFirewall(cmdArgs);

            Log.LogInfo("[Updater] Finished installing! Starting the supplied exe");

            //Start launcher
            bool launcherStarted = StartLauncher(cmdArgs.PathToExe);
            if(!launcherStarted)
            {
                return;
            }

            Log.LogInfo("[Updater] ALL DONE");
        }

        private static void TryToSetUpFirewall(UpdaterCommandLineArguments cmdArgs)
        {
            try
            {
                Log.LogInfo("[Updater] Setting up the firewall");
                // True only when the trimmed path ends with "ClientLauncher.exe" (case-sensitive);
                // the checker receives the negated value.
                bool firewallAuthorizedForLauncher = cmdArgs.PathToExe.Trim().EndsWith("ClientLauncher.exe");
                FullFirewallChecker firewallChecker = new FullFirewallChecker(cmdArgs.DirectoryToInstallTo, !firewallAuthorizedForLauncher);
                if(!firewallChecker.IsFirewallUpToDate())
                {
                    // Rules are added only if the checker reports them out of date and the user
                    // presses OK; Cancel just logs a warning.
                    if(MessageBoxWrapper.ShowOkCancel("In order to use the software, it needs to be allowed access through the firewall. Admin rights are requested once to add those rules for the Windows firewall. Press OK to continue or Cancel to abort.", "FIREWALL SETUP") == MessageBoxWrapperResult.Ok)
                    {
                        firewallChecker.SetUpFirewall();
                    }
                    else
                    {
                        Log.LogWarning("[Updater] The user refused to update the firewall!");
                    }
                }
            }
            catch(Exception e)
            {
                // Any exception, including one from the dialog, is logged and swallowed.
                Log.LogError($"[Updater] There was a problem setting up the firewall: {e}");
            }
        }

        /// <summary>
        /// Parsed arguments; the parser leaves a trailing separator on DirectoryToInstallTo and
        /// CurrentDirectory.
        /// </summary>
        private class UpdaterCommandLineArguments
        {
            public string DirectoryToInstallTo;
            public string PathToExe;
            public string CurrentDirectory;
            public string ProcessName;
        }

        /// <summary>
        /// Rejoins the arguments with single spaces and splits on single quotes, so a quoted path
        /// containing spaces survives shell splitting. Example: 'C:/My App' 'C:/My
        /// App/ClientLauncher.exe' gives five pieces: "", "C:/My App", " ", "C:/My
        /// App/ClientLauncher.exe", "". Runs of spaces inside a path collapse to one space.
        /// </summary>
        private static UpdaterCommandLineArguments GetCommandLineArguments(string[] args)
        {
            string fullCommandLine = "";
            foreach (string arg in args)
            {
                fullCommandLine += arg + " ";
            }
            fullCommandLine = fullCommandLine.Trim();
            string[] cmdSubStrings = fullCommandLine.Split('\'');
            Log.LogInfo("[Updater] I got: Updater.exe " + fullCommandLine);

            // Any other count, such as a missing argument or an extra quote inside a path, is
            // rejected; ReadLine keeps the console open until Enter, then null makes Main exit.
            if (cmdSubStrings.Length != 5)
            {
                Log.LogInfo("[Updater] Usage: Updater.exe 'directoryToInstallTo' 'pathToExe'");
                Console.ReadLine();
                return null;
            }

            UpdaterCommandLineArguments cmdArgs = new UpdaterCommandLineArguments();

            cmdArgs.DirectoryToInstallTo = cmdSubStrings[1];
            cmdArgs.PathToExe = cmdSubStrings[3];
            Log.LogInfo(cmdArgs.PathToExe);
            // The process name is the last segment after splitting on '/' and then on '\' with
            // every ".exe" removed, e.g. "C:/Games\Bin/ClientLauncher.exe" gives "ClientLauncher",
            // the extension-free form GetProcessesByName expects.
            string lastPathPart = cmdArgs.PathToExe.Split('/')[cmdArgs.PathToExe.Split('/').Length - 1];
            cmdArgs.ProcessName = lastPathPart.Split('\\')[lastPathPart.Split('\\').Length - 1].Replace(".exe", "");

            
            // The zip is looked up here, in the updater's own directory, not in the install
            // directory.
            cmdArgs.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (!cmdArgs.CurrentDirectory.EndsWith("/") && !cmdArgs.CurrentDirectory.EndsWith("\\"))
            {
                cmdArgs.CurrentDirectory += "/";
            }
            if (!cmdArgs.DirectoryToInstallTo.EndsWith("/") && !cmdArgs.DirectoryToInstallTo.EndsWith("\\"))
            {
                cmdArgs.DirectoryToInstallTo += "/";
            }
            return cmdArgs;
        }

        /// <summary>
        /// Copies Settings/GameSettings.ini to GameSettings.bak.ini, replacing any older backup. A
        /// missing settings file counts as success; false comes only from an exception.
        /// </summary>
        private static bool BackupSettingsFile(string directoryToInstallTo)
        {
            string settingsFile = directoryToInstallTo + "Settings/GameSettings.ini";
            try
            {
                if (!File.Exists(settingsFile))
                {
                    return true;
                }
                File.Copy(settingsFile, directoryToInstallTo + "Settings/GameSettings.bak.ini", true);
            }
            catch(Exception e)
            {
                Log.LogError($"[Updater] Could not backup the settings file.\n{e}");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Copies the backup over the freshly extracted GameSettings.ini and then deletes it.
        /// Without a backup the extracted file stays; if the copy throws, the backup is kept.
        /// </summary>
        private static bool RestoreSettingsFile(string directoryToInstallTo)
        {
            string backupSettingsFile = directoryToInstallTo + "Settings/GameSettings.bak.ini";
            try
            {
                if (!File.Exists(backupSettingsFile))
                {
                    return true;
                }
                File.Copy(backupSettingsFile, directoryToInstallTo + "Settings/GameSettings.ini", true);
                File.Delete(backupSettingsFile);
            }
            catch (Exception e)
            {
                Log.LogError($"[Updater] Could not restore the settings file.\n{e}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only the first process with the matching name is watched and killed; any other process
        /// of that name is left running.
        /// </summary>
        private static bool StopAllLauncherProcesses(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            if(processes.Length == 0)
            {
                Log.LogInfo("[Updater] Could not find process with name " + processName + ". It seems to be closed already!");
                return true;
            }
            
            try
            {
                if(processes.Length > 0)
                {
                    //Wait for the launcher to close
                    Log.LogInfo("[Updater] Waiting for the launcher to close");
                    Process process = processes[0];
                    int sleepTimeOverall = 0;
                    // Checks HasExited once per second, so the launcher has about 8 s to close on
                    // its own.
                    while (sleepTimeOverall < SLEEP_TIME_LIMIT)
                    {
                        if(process.HasExited)
                        {
                            break; //Exit the loop and continue with the installation!
                        }
                        sleepTimeOverall += 1000;
                        Thread.Sleep(1000);
                    }

                    if(!process.HasExited)
                    {
                        //The launcher is still not closed -> we have to kill it ourselves!
                        Log.LogInfo($"[Updater] I waited for {sleepTimeOverall} ms -> now I kill the launcher myself!");
                        
                    }
                    // Kill is reached whether or not the wait ended early, and the updater then
                    // waits up to 30 s for exit; any exception from these calls goes to the catch
                    // below.
                    process.Kill();
                    process.WaitForExit(30000);
                }
                else
                {
                    Log.LogInfo("[Updater] The launcher is no longer running -> no need to wait for anything!");
                }
            }
            catch(Exception e)
            {
                // After logging, ReadLine waits for Enter so the user can close the program by
                // hand; the method returns true on every path, so installation continues.
                Log.LogError($"[Updater] There was a problem when closing the launcher {processName}:\n{e}");
                Log.LogError("[Updater] The updater could not automatically close " + processName + ". Please make sure the program is closed and continue the update progress with any key.");
                Console.ReadLine();
            }
            return true;
        }

        /// <summary>
        /// A missing zip fails at once after waiting for Enter. Otherwise up to 60 attempts are
        /// made, each after a 1 s sleep, so giving up takes at least about 60 s. Files already
        /// present are overwritten, and only the last exception is logged.
        /// </summary>
        private static bool ExtractFiles(string currentDirectory, string directoryToInstallTo)
        {
            string absoluteFilePath = currentDirectory + NAME_OF_ZIPPED_LAUNCHER_FILE;
            if (!File.Exists(absoluteFilePath))
            {
                Log.LogError("[Updater] Could not find file with zipped launcher software: " + absoluteFilePath);
                Console.ReadLine();
                return false;
            }
            
            Exception exceptionOccured = null;
            for(int tries = 0; tries < 60; tries++)
            {
                try
                {
                    Thread.Sleep(1000);
                    ZipFile.ExtractToDirectory(absoluteFilePath, directoryToInstallTo, true);
                    return true;
                }
                catch(Exception e)
                {
                    //An exception occured -> store and try again!
                    exceptionOccured = e; 
                }
            }
            Log.LogError($"[Updater] There was a problem when trying to extract the launcher. Aborting installation.\nLauncher-Zip-File: {absoluteFilePath}\nDirectory: {directoryToInstallTo}\n{exceptionOccured}");
            return false;
        }

        /// <summary>
        /// The existence check runs once, before any retry. With UseShellExecute the exe is started
        /// through the shell, and success means only that Process.Start returned, not that the
        /// launcher kept running; up to 60 attempts are made, one second apart.
        /// </summary>
        private static bool StartLauncher(string pathToExe)
        {
            if (!File.Exists(pathToExe))
            {
                Log.LogError("[Updater] Could not find the exe to call after installing! Aborting installation.\nLauncher: " + pathToExe);
                return false;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(pathToExe);
            startInfo.CreateNoWindow = false;
            startInfo.UseShellExecute = true;

            Exception exceptionOccured = null;
            for(int tries = 0; tries < 60; tries++)
            {
                try
                {
                    Thread.Sleep(1000);
                    Process.Start(startInfo);
                    return true;
                }
                catch (Exception e)
                {
                    //An exception occured -> store and try again!
                    exceptionOccured = e;
                }
            }
            Log.LogError($"[Updater] The launcher could not be started within 60 tries/seconds. Aborting installation.\nLauncher: {pathToExe}\n{exceptionOccured}");
            return false;
        }
    }
}
