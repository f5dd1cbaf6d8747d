/*
 * Downloads a game archive from the master launcher with a WebClient, unpacks it into the game's
 * directory and reports each stage through registrable actions. DownloadGameFromMasterLauncher
 * empties the target directory and records the game, paths and last progress in dictionaries keyed
 * by the WebClient. It then starts the asynchronous download. The client's progress event is
 * throttled before being passed on, and its completion event extracts the archive, deletes it and
 * clears the dictionary entries. Meanwhile a helper thread reports installation progress once a
 * second until extraction ends. One read-write lock guards the dictionaries and another guards the
 * installing-game sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using ZalvaNor.Belvora.Session;
using ZalvaNor.LauncherCore.Networking;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;

namespace ZalvaNor.ClientLauncher.Networking
{
    public class LauncherDownloadManager : DownloadManagerCore
    {
        private PathFinder _pathFinder;
        /// <summary>
        /// Raised with the game and its download percentage, but only when
        /// ShouldWeSendAnUpdateProgressMessage lets the value through.
        /// </summary>
        public RegistrableAction<GameType, int> UpdateDownloadProgressAction { get; } =
            new RegistrableAction<GameType, int>();

        public RegistrableAction<GameType> DownloadFinishedAction { get; } =
            new RegistrableAction<GameType>();

        public RegistrableAction<GameType> DownloadFailedAction { get; } = new RegistrableAction<GameType>();

        public RegistrableAction<GameType> GameInstalledAction { get; } = new RegistrableAction<GameType>();

        public RegistrableAction<GameType, float> UpdateInstallationProgressAction { get; } =
            new RegistrableAction<GameType, float>();

        /// <summary>
        /// For each WebClient, the pair holds the full path of the downloaded archive and the
        /// directory it is extracted into.
        /// </summary>
        private Dictionary<WebClient, (string, string)> _pathDataByWebClient =
            new Dictionary<WebClient, (string, string)>();

        private Dictionary<WebClient, GameType> _downloadedGameByWebClient = new Dictionary<WebClient, GameType>();

        /// <summary>
        /// Last percentage passed on for each client; it starts at 0 when the download is
        /// registered.
        /// </summary>
        private Dictionary<WebClient, int> _downloadProgressByWebClient = new Dictionary<WebClient, int>();

        /// <summary>
        /// Earliest UTC time at which an unchanged percentage may be reported again for that
        /// client.
        /// </summary>
        private Dictionary<WebClient, DateTime> _resendUpdateProgressByWebClient = new Dictionary<WebClient, DateTime>();

        /// <summary>
        /// Guards the WebClient dictionaries; it does not allow recursion, so code run inside it
        /// must not take it again.
        /// </summary>
        private readonly SmartReadWriteLock _webClientAccessLock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Milliseconds before an unchanged percentage may be reported again.
        /// </summary>
        private int _resendUpdateTime = 1000;

        /// <summary>
        /// Only the most recent client is held here; each download call disposes it and creates a
        /// new one.
        /// </summary>
        private WebClient _clientToDownloadFromMasterLauncher = new WebClient();

        private readonly SmartReadWriteLock _installationProgressThreadLock =
            new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// Games whose archive is being extracted; removing a game tells its progress thread to
        /// stop.
        /// </summary>
        private HashSet<GameType> _currentlyInstallingGames = new HashSet<GameType>();
        /// <summary>
        /// Games that already have a live progress thread, so a second start for the same game adds
        /// no thread.
        /// </summary>
        private HashSet<GameType> _installationProgressThreadRunningFor = new HashSet<GameType>();

        private string _masterClientConnectionString = "";


        /// <summary>
        /// The base constructor receives pathFinder before the null check below runs.
        /// </summary>
        public LauncherDownloadManager(string masterClientConnectionString, PathFinder pathFinder) : base(
            pathFinder)
        {
            // A null or empty connection string is rejected with ArgumentOutOfRangeException, not
            // ArgumentNullException.
            if (string.IsNullOrEmpty(masterClientConnectionString))
            {
                throw new ArgumentOutOfRangeException();
            }

            _masterClientConnectionString = masterClientConnectionString;
            _pathFinder = pathFinder ?? throw new ArgumentNullException();
        }

        public void DownloadClientLauncher()
        {
            string updatedClientLauncherPath = _pathFinder.UnzippedClientLauncherDirectory;

            // The listener is registered before the download starts, so the install event cannot
            // fire before it exists; being single-use, it runs after the next launcher install
            // only.
            GameInstalledAction.Listener.RegisterSingleUseListener(GameType.ClientLauncher,
                HandleClientLauncherDownloaded);
            DownloadGameFromMasterLauncher(GameType.ClientLauncher, updatedClientLauncherPath);
        }

        private void HandleClientLauncherDownloaded()
        {
            Log.LogInfo("[LauncherDownloadManager] Client launcher downloaded -> trying to update the client launcher");
            UpdateLauncherSoftware(_pathFinder.UnzippedClientLauncherDirectory);
        }

        public void DownloadGameFromMasterLauncher(GameType game, string directoryToUnzipTo = "")
        {
            string targetFileName;
            try
            {
                // Without an explicit directory, the game's own install path from PathFinder is
                // used.
                if (string.IsNullOrEmpty(directoryToUnzipTo))
                {
                    directoryToUnzipTo = _pathFinder.GetPathToGame(game);
                }

                targetFileName = _pathFinder.GetDownloadFileName(game);

                _clientToDownloadFromMasterLauncher.Dispose();

                _clientToDownloadFromMasterLauncher = new WebClient();

                // Any previous contents are removed recursively, so extraction starts from an
                // empty directory that is created again just below.
                if (Directory.Exists(directoryToUnzipTo))
                {
                    Directory.Delete(directoryToUnzipTo, true);
                    Thread.Sleep(100);
                }

                if (!Directory.Exists(directoryToUnzipTo))
                {
                    Directory.CreateDirectory(directoryToUnzipTo);
                    Thread.Sleep(100);
                }

                string downloadUrl = _pathFinder.GetDownloadUrl(game, _masterClientConnectionString);

                Log.LogInfo($"[LauncherDownloadManager] Starting download of {game} from ML" +
                                 $" with IP/host name {_masterClientConnectionString}");

                // Handlers are attached to the new client only, so events from the disposed client
                // no longer reach this class.
                _clientToDownloadFromMasterLauncher.DownloadProgressChanged
                    += UpdateDownloadProgressFromMasterLauncher;
                _clientToDownloadFromMasterLauncher.DownloadFileCompleted +=
                    HandleDownloadFromMasterLauncherFinished;

                // The client is registered before DownloadFileAsync is called, so the progress and
                // completion handlers can find its game and paths.
                _webClientAccessLock.ExecuteWithWriteLock(() =>
                {
                    _downloadedGameByWebClient.Add(_clientToDownloadFromMasterLauncher, game);
                    // No separator is added between directory and file name, so the directory
                    // string has to end with one for the archive to land inside it.
                    _pathDataByWebClient.Add(_clientToDownloadFromMasterLauncher, 
                        (directoryToUnzipTo + targetFileName, directoryToUnzipTo));
                    _downloadProgressByWebClient.Add(_clientToDownloadFromMasterLauncher, 0);
                });

                DownloadGameFromMasterLauncherAsync(directoryToUnzipTo + targetFileName, downloadUrl, game, 
                    _clientToDownloadFromMasterLauncher);
            }
            catch (Exception e)
            {
                // Failures here are only logged; DownloadFailedAction is not raised from this
                // path.
                Log.LogError($"[LauncherDownloadManager] An exception occurred when trying to download {game} from the ML: {e}");
            }
        }

        private void UpdateDownloadProgressFromMasterLauncher(object sender,
            DownloadProgressChangedEventArgs e)
        {
            try
            {
                var webClient = (WebClient) sender;
                
                _webClientAccessLock.ExecuteWithWriteLock(() =>
                {
                    // Events from a client with no entry, for example after its entries were
                    // removed, are ignored.
                    if(!_downloadedGameByWebClient.ContainsKey(webClient))
                    {
                        return;
                    }
                    GameType game = _downloadedGameByWebClient[webClient];
                    try
                    {
                        int currentProgress = e.ProgressPercentage;
                        int lastReportedProgress = _downloadProgressByWebClient[webClient];

                        // With the last value at 40, a new 40 within a second is dropped, while 41
                        // goes through and resets the resend timer.
                        if (!ShouldWeSendAnUpdateProgressMessage(currentProgress, lastReportedProgress,
                            webClient))
                        {
                            return;
                        }

                        _downloadProgressByWebClient[webClient] = currentProgress;
                        _resendUpdateProgressByWebClient[webClient] =
                            DateTime.UtcNow.AddMilliseconds(_resendUpdateTime);

                        Log.LogInfo($"Downloading {game}: {currentProgress} % done");
                        UpdateDownloadProgressAction.BeginInvoke(game, e.ProgressPercentage);
                    }
                    catch (Exception exception)
                    {
                        Log.LogError($"There was a problem with updating the download progress form master launcher " +
                                          $"for {game}: {exception}");
                        // A failure while reporting progress is passed on as a failed download for
                        // that game.
                        DownloadFailedAction.BeginInvoke(game);
                    }
                });
            }
            catch (Exception exception)
            {
                Log.LogError($"[DownloadManager.cs] There was an error when casting the sender to WebClient: {exception}");
            }
        }

        /// <summary>
        /// Progress that drops below the last reported value is never passed on. Equal progress is
        /// passed on only once the resend time has passed or none is stored yet, and any increase
        /// is passed on at once.
        /// </summary>
        private bool ShouldWeSendAnUpdateProgressMessage(int downloadProgress, int lastReportedProgress,
            WebClient webClient)
        {
            if (webClient is null)
            {
                throw new ArgumentNullException(nameof(webClient));
            }

            if (downloadProgress < lastReportedProgress)
            {
                return false;
            }
            
            if (downloadProgress == lastReportedProgress &&
                _resendUpdateProgressByWebClient.TryGetValue(webClient, out DateTime nextResendTime) &&
                DateTime.UtcNow < nextResendTime)
            {
                return false;
            }

            return true;
        }

        private void HandleDownloadFromMasterLauncherFinished(object sender, AsyncCompletedEventArgs eventArgs)
        {
            WebClient finishedWebClient;
            try
            {
                Log.LogInfo($"[LauncherDownloadManager] Finished download with state: cancelled {eventArgs.Cancelled}, " +
                                 $"error {eventArgs.Error}");

                finishedWebClient = (WebClient) sender;
                // An unknown client throws KeyNotFoundException here and lands in the catch block,
                // which then logs that the game is unknown.
                GameType game = _downloadedGameByWebClient[finishedWebClient];

                // A failed or cancelled download goes to the failure handling below, not out as
                // finished.
                if (eventArgs.Error != null || eventArgs.Cancelled)
                {
                    // Throwing routes errors and cancellations into the same catch block as
                    // extraction failures.
                    throw eventArgs.Error ?? new OperationCanceledException();
                }

                // Finished is raised before extraction starts; GameInstalledAction follows once
                // the files are in place.
                DownloadFinishedAction.Invoke(game);

                (string targetPath, string unzipPath) = _pathDataByWebClient[finishedWebClient];

                // The progress thread starts before ExtractToDirectory so it ticks during the
                // extraction; the true argument overwrites existing files.
                StartInstallationProgressThread(game);
                ZipFile.ExtractToDirectory(targetPath, unzipPath, true);
                // Raised before the archive is deleted; for the client launcher this triggers the
                // single-use listener registered in DownloadClientLauncher.
                GameInstalledAction.Invoke(game);
                File.Delete(targetPath);
                StopInstallationProgressThread(game);

                // Entries are removed only on this success path.
                _webClientAccessLock.ExecuteWithWriteLock(() =>
                {
                    _downloadedGameByWebClient.Remove(finishedWebClient);
                    _pathDataByWebClient.Remove(finishedWebClient);
                    _downloadProgressByWebClient.Remove(finishedWebClient);
                });
            }
            catch (Exception exception)
            {
                Log.LogError($"[LauncherDownloadManager] An exception occurred when trying to handle the finished " +
                                  $"download with the event args: {eventArgs}\n {exception}");
                var sendingWebClient = (WebClient) sender;
                if (_downloadedGameByWebClient.ContainsKey(sendingWebClient))
                {
                    GameType game = _downloadedGameByWebClient[sendingWebClient];
                    Log.LogInfo("[LauncherDownloadManager] Could not finish the download/installation of " +
                                     $"{game}. Tell the ML!");
                    // Listeners hear of the failure before the progress thread is told to stop.
                    DownloadFailedAction.BeginInvoke(game);
                    StopInstallationProgressThread(game);
                }
                else
                {
                    Log.LogInfo("[LauncherDownloadManager] But I could not find out what game was downloaded!");
                }
            }
        }

        private void StartInstallationProgressThread(GameType installingGame)
        {
            _installationProgressThreadLock.ExecuteWithWriteLock(() =>
            {
                if (!_currentlyInstallingGames.Contains(installingGame))
                {
                    _currentlyInstallingGames.Add(installingGame);
                }
                
                // A game that already has a running thread only gets re-added to the installing
                // set.
                if(_installationProgressThreadRunningFor.Contains(installingGame))
                {
                    return;
                }

                // The thread starts while the write lock is held, so its first check waits until
                // the running marker below is set.
                Thread installationProgressThread = new Thread(() => KeepUpdatingInstallationProgress(installingGame));
                installationProgressThread.Start();
                _installationProgressThreadRunningFor.Add(installingGame);
            });
        }

        private void KeepUpdatingInstallationProgress(GameType installingGame)
        {
            while (true)
            {
                bool threadShouldBeClosed =
                    _installationProgressThreadLock.ExecuteWithWriteLock(() =>
                    {
                        // If StartInstallationProgressThread ran again before this check, the game
                        // is back in the set and this same thread keeps going.
                        if (_currentlyInstallingGames.Contains(installingGame))
                        {
                            return false;
                        }

                        // The running marker is cleared under the same lock as the check, so a
                        // later start sees no thread and creates a new one.
                        if (_installationProgressThreadRunningFor.Contains(installingGame))
                        {
                            _installationProgressThreadRunningFor.Remove(installingGame);
                        }

                        return true;
                    });

                if (threadShouldBeClosed)
                {
                    break;
                }

                // The reported value is always 0f, so listeners get a once-a-second signal that
                // installation is ongoing rather than a fraction done.
                UpdateInstallationProgressAction.BeginInvoke(installingGame, 0f);

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Only removes the game from the installing set; its thread notices at its next check, up
        /// to about a second later.
        /// </summary>
        private void StopInstallationProgressThread(GameType game)
        {
            _installationProgressThreadLock.ExecuteWithWriteLock(() =>
            {
                if (_currentlyInstallingGames.Contains(game))
                {
                    _currentlyInstallingGames.Remove(game);
                }
            });
        }


        private void DownloadGameFromMasterLauncherAsync(string targetFilePath, string downloadUrl, GameType game,
            WebClient webClient)
        {
            Log.LogInfo("[LauncherDownloadManager] Starting download from master-launcher URL: " + downloadUrl);

            try
            {
                // A malformed URL throws from the Uri constructor and is handled below; errors
                // during the transfer arrive through DownloadFileCompleted instead.
                var uri = new Uri(downloadUrl);
                webClient.DownloadFileAsync(uri, targetFilePath);
            }
            catch (Exception exception)
            {
                Log.LogError($"[LauncherDownloadManager] There was an error when downloading {downloadUrl} " +
                                  $"from the master launcher: {exception}");
                DownloadFailedAction.BeginInvoke(game);
            }
        }
    }
}
