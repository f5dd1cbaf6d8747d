/*
 * Performs the launcher's self-update hand-off. Given the folder of an unzipped update, it starts
 * the updater executable, passing the current install directory and executable path. After a
 * one-second pause, it raises CloseSoftwareForInstallation through
 * DownloadManagerStateChangeAction on a thread-pool thread, so listeners can shut the launcher
 * down. If the updater file is missing, the method only logs and returns without raising any state
 * change. If the process cannot be started, the error is logged and no state change is raised
 * either.
 */
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ZalvaNor.LauncherCore.Networking
{
    public class DownloadManagerCore
    {
        #region Nested Types
        /// <summary>
        /// Of these states, only CloseSoftwareForInstallation is raised in this class.
        /// </summary>
        public enum DownloadManagerState
        {
            Ready, Downloading, DownloadComplete, CloseSoftwareForInstallation, DownloadingMasterLauncherFailed
        }
        #endregion

        #region Members and Properties
        private PathFinder _pathFinder = null;
        public RegistrableAction<DownloadManagerState> DownloadManagerStateChangeAction { get; } = new RegistrableAction<DownloadManagerState>();
        #endregion

        #region Constructor
        public DownloadManagerCore(PathFinder pathFinder)
        {
            // A null PathFinder is rejected here, so the methods below can use _pathFinder without
            // checking it.
            _pathFinder = pathFinder ?? throw new ArgumentNullException();
        }
        #endregion

        #region Private Functions
        protected void UpdateLauncherSoftware(string pathToUnzippedDirectory)
        {
            // Plain concatenation, so pathToUnzippedDirectory must already end with a directory
            // separator. For example, "upd/" joined with the updater name gives "upd/<name>",
            // while "upd" would run the two together.
            string pathToUpdater = pathToUnzippedDirectory + _pathFinder.UpdaterExeName;
            if (!File.Exists(pathToUpdater))
            {
                Log.LogInfo("[DownloadManagerCore] Trying to install launcher software, but could not find the installer at " + pathToUpdater);
                return;
            }

            // Both arguments are wrapped in single quotes and separated by a space. The second is
            // the first command-line element with ".dll" replaced by ".exe", giving for example
            // '/app/' '/app/Launcher.exe'.
            string updaterArguments = "'" + AppDomain.CurrentDomain.BaseDirectory + "' '" +
                            System.Environment.GetCommandLineArgs()[0].Replace(".dll", ".exe") + "'";

            try
            {
                Log.LogInfo("[DownloadManagerCore] starting " + pathToUpdater + " with " + updaterArguments);
                Process.Start(new ProcessStartInfo(pathToUpdater, updaterArguments) { CreateNoWindow = false, UseShellExecute = true });
                Log.LogInfo("[DownloadManagerCore] Waiting a second to give the updater time to run");
                Thread.Sleep(1000); //give the process some time to start
                // The state change is queued on the thread pool, so listeners that close the
                // software run apart from the caller and this method returns first.
                ThreadPool.QueueUserWorkItem((object callback) =>
                {
                    Log.LogInfo("[DownloadManagerCore] Invoke closing the software for installation!");
                    DownloadManagerStateChangeAction.Invoke(DownloadManagerState.CloseSoftwareForInstallation);
                });
            }
            catch(Exception e)
            {
                // Process.Start throws before the state change is queued, so in this path the
                // CloseSoftwareForInstallation state is never raised.
                Log.LogError($"[DownloadManagerCore] There was an error when trying to start the update process: {e}");
            }
        }
        #endregion
    }
}
