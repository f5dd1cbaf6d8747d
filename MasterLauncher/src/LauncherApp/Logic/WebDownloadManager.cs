/*
 * Downloads games and the master launcher in chunks over HTTP, checking each chunk against a
 * downloaded hash table and resuming interrupted downloads. DownloadGameFromWeb queues a game and,
 * when the manager is Ready, starts GetUrls on the thread pool. GetUrls asks the backend for links
 * and a version, and its callback starts a dedicated thread running StartDownload, which resumes
 * through TryContinueDownload or starts fresh. All paths end in HandleDownloadSuccess,
 * HandleDownloadFailure or HandleDownloadStopped. These report to the caller's callback and then
 * start the next queued game. The queue, the stop list, the callbacks and the current game are
 * shared across threads behind one recursive read/write lock.
 */
using ZalvaNor.Crypto;
using ZalvaNor.Belvora.Session;
using ZalvaNor.LauncherCore.Networking;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using WebRequest = System.Net.WebRequest;

namespace LauncherApp.Logic
{
    public class WebDownloadManager : DownloadManagerCore
    {
        /// <summary>
        /// Result codes passed to a caller's completion callback. The two success codes tell
        /// whether any existing bytes were reused; the other codes name the step that failed.
        /// </summary>
        public enum DownloadInformation
        {
            FreshDownload = 0,
            ResumedDownload = 1,
            FailedToDownloadChunk = 2,
            MissingLinks = 3,
            FailedToDownloadHashTable = 4,
            FailedToResumeDownload = 5,
        }

        #region Constants

        /// <summary>
        /// Bytes per HTTP range request, and the unit by which resumed files are truncated. The
        /// hash table is expected to hold one line per chunk of this size.
        /// </summary>
        public const ulong CHUNK_SIZE = 10000000;
        /// <summary>
        /// Attempts allowed per chunk; hash mismatches and exceptions both use up an attempt.
        /// </summary>
        public const int DOWNLOAD_RETRY_LIMIT = 100;
        /// <summary>
        /// Progress is reported for each chunk whose index is a multiple of this; with 1 that is
        /// every chunk.
        /// </summary>
        public const int REPORT_PROGRESS_EVERY_X_CHUNKS = 1;

        #endregion

        #region Fields

        /// <summary>
        /// Dedicated thread that runs StartDownload and the chunk loop for the current game.
        /// </summary>
        private Thread _downloadThread;
        private BackendConnectionManager _backendConnectionManager;
        /// <summary>
        /// The game being worked on, equal to the head of _downloadQueue while a download runs, and
        /// Unknown when idle.
        /// </summary>
        private GameType _currentlyDownloadedGame;
        private PathFinder _pathFinder;
        private SerializerManager _serializerManager;

        /// <summary>
        /// One completion callback per requested game. It is removed when the game succeeds or
        /// fails, so each callback fires at most once.
        /// </summary>
        private Dictionary<GameType, Action<GameType, bool, DownloadInformation>> _finishedDownloadActionByGame =
            new Dictionary<GameType, Action<GameType, bool, DownloadInformation>>();
        /// <summary>
        /// Pending games in request order; index 0 is the one GetUrls starts. A game leaves the
        /// list only once its download succeeds, fails or is stopped.
        /// </summary>
        private List<GameType> _downloadQueue = new List<GameType>();
        /// <summary>
        /// Recursion is needed because the result handlers hold the write lock while they call
        /// GetUrls, which takes the write lock again.
        /// </summary>
        private SmartReadWriteLock _lock = new SmartReadWriteLock(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Games whose running download should end after the current chunk; the chunk loop checks
        /// this list between chunks.
        /// </summary>
        private List<GameType> _downloadsToStop = new List<GameType>();

        #endregion

        #region Properties

        /// <summary>
        /// Only set to Downloading when processing starts and back to Ready when the queue drains.
        /// The DownloadComplete notification does not change it.
        /// </summary>
        public DownloadManagerState CurrentState { get; private set; }

        /// <summary>
        /// Raised on every chunk request that throws, before the 5-second retry pause, so listeners
        /// may hear it many times per chunk.
        /// </summary>
        public RegistrableAction<GameType> ChunkDownloadErrorAction = new RegistrableAction<GameType>();

        public RegistrableAction MasterLauncherDownloadedAction { get; } = new RegistrableAction();

        public RegistrableAction MasterLauncherReadyForInstallationAction { get; } = new RegistrableAction();

        /// <summary>
        /// Receives the game and the downloaded fraction from 0 to 1.
        /// </summary>
        public RegistrableAction<GameType, float> UpdateDownloadProgressFromWebAction { get; } =
            new RegistrableAction<GameType, float>();

        #endregion

        #region Construction

        public WebDownloadManager(BackendConnectionManager backendConnectionManager, PathFinder pathFinder,
            SerializerManager serializerManager) : base(pathFinder)
        {
            _backendConnectionManager = backendConnectionManager;
            // The path finder and serializer are required, but the backend connection may be null
            // here and replaced later through RegisterNewBackendConnection.
            _pathFinder = pathFinder ?? throw new ArgumentNullException();
            _serializerManager = serializerManager ?? throw new ArgumentNullException();
        }

        public void RegisterNewBackendConnection(BackendConnectionManager backendConnectionManager)
        {
            _backendConnectionManager = backendConnectionManager;
        }

        #endregion

        #region Download

        /// <summary>
        /// A repeat request for a game replaces its callback and withdraws any pending stop for it.
        /// If the game is already queued, it is not queued twice. A new download thread starts only
        /// from the Ready state; otherwise the result handlers reach the game when earlier entries
        /// finish.
        /// </summary>
        public void DownloadGameFromWeb(GameType gameToDownload, Action<GameType, bool, DownloadInformation> callOnDownload)
        {
            _lock.ExecuteWithWriteLock(() =>
            {
                if (_finishedDownloadActionByGame.ContainsKey(gameToDownload))
                {
                    _finishedDownloadActionByGame[gameToDownload] = callOnDownload;
                }
                else
                {
                    _finishedDownloadActionByGame.Add(gameToDownload, callOnDownload);
                }

                if (_downloadsToStop.Contains(gameToDownload))
                {
                    _downloadsToStop.Remove(gameToDownload);
                }

                if (_downloadQueue.Contains(gameToDownload))
                {
                    Log.LogInfo($"The game {gameToDownload} already is scheduled for downloading.");
                    return;
                }

                _downloadQueue.Add(gameToDownload);

                if (CurrentState == DownloadManagerState.Ready)
                {
                    CurrentState = DownloadManagerState.Downloading;
                    DownloadManagerStateChangeAction.Invoke(DownloadManagerState.Downloading);
                    // Runs GetUrls off the caller's thread. CurrentState is already Downloading at
                    // this point, so concurrent calls cannot start a second worker.
                    ThreadPool.QueueUserWorkItem(_ => GetUrls());
                }
            });
        }

        private void GetUrls()
        {
            // The queue is never empty here, because each caller adds to it or checks Count first.
            _currentlyDownloadedGame = _lock.ExecuteWithWriteLock<GameType>(() => _downloadQueue[0]);

            var dlcType = DlcType.FullGame;
            // The master launcher is requested as Infrastructure content; every other game is
            // requested as FullGame.
            if (_currentlyDownloadedGame == GameType.MasterLauncher)
            {
                dlcType = DlcType.Infrastructure;
            }

            try
            {
                var backendToken = MasterLauncherApp.LicenseHandler.GetBackendToken();
                var loginMail = MasterLauncherApp.Validator.GetLoginMail();
                _backendConnectionManager.GetDownloadLinksAndVersion(backendToken, loginMail, _currentlyDownloadedGame,
                    dlcType, HandleUrlAndVersionResponse);
            }
            catch (Exception e)
            {
                Log.LogError($"[WebDownloadManager] Unable to retrieve download links from backend! {e}");
                // A backend failure goes down the same path as a response with no links, ending as
                // MissingLinks.
                HandleUrlAndVersionResponse(null, null, SerializableVersion.INVALID_VERSION);
            }
        }

        private void HandleUrlAndVersionResponse(string gameUrl, string hashTableUrl, SerializableVersion downloadVersion)
        {
            // The handshake is completed for master launcher responses before the links are
            // checked, so it happens whether or not links came back.
            if (_currentlyDownloadedGame == GameType.MasterLauncher)
            {
                MasterLauncherApp.YggHandshaker.CompleteHandshake(MasterLauncherApp.LauncherWindow.YggClientForHandshake, false);
            }

            // Both links are required: the game file and the hash table of its chunks.
            if (string.IsNullOrEmpty(gameUrl) || string.IsNullOrEmpty(hashTableUrl))
            {
                Log.LogInfo($"There was a problem with retrieving the URLs for {_currentlyDownloadedGame}");
                HandleDownloadFailure(DownloadInformation.MissingLinks);
                return;
            }

            // Downloading runs on its own thread, so the chunk loop with its retry pauses does not
            // hold up the backend callback's thread.
            _downloadThread = new Thread(() => StartDownload(gameUrl, hashTableUrl, downloadVersion));
            _downloadThread.Start();
        }

        /// <summary>
        /// Compares the stored download version with the requested one. If they match and the hash
        /// table exists, it resumes. Otherwise it clears the target directory's files, stores the
        /// new version, fetches the hash table and downloads from chunk 0.
        /// </summary>
        private void StartDownload(string gameUrl, string hashTableUrl, SerializableVersion downloadVersion)
        {
            var targetDirectory = _pathFinder.GetDownloadTargetDirectoryFor(_currentlyDownloadedGame);
            var hashTablePath = targetDirectory + _pathFinder.HashtableFileName;
            var targetPath = targetDirectory + _pathFinder.GetDownloadFileName(_currentlyDownloadedGame);

            if (!Directory.Exists(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            var versionFilePath = targetDirectory + _pathFinder.DownloadVersionFileName;

            if (File.Exists(versionFilePath))
            {
                byte[] storedVersionData;
                using (var versionStream = new FileStream(versionFilePath, FileMode.Open, FileAccess.Read))
                {
                    storedVersionData = new byte[versionStream.Length];
                    versionStream.Read(storedVersionData, 0, storedVersionData.Length);
                }

                SerializableVersion storedVersion = default;
                _serializerManager.GetSerializer<SerializableVersion>().DeserializeValue(storedVersionData, 0, out storedVersion);

                // Resuming needs both the same version and the hash table, because stored bytes
                // are only valid against the hashes of that version.
                if (storedVersion.Equals(downloadVersion) && File.Exists(hashTablePath))
                {
                    TryContinueDownload(gameUrl, hashTablePath, targetPath);
                    return;
                }

                // On a version mismatch, every top-level file in the directory is deleted,
                // including the old version file, partial download and hash table.
                // Directory.GetFiles does not recurse.
                foreach (var file in Directory.GetFiles(targetDirectory))
                {
                    File.Delete(file);
                }
            }

            // The version is written before any data, so an interrupted fresh download can be
            // resumed on the next run.
            var versionData = _serializerManager.GetSerializer<SerializableVersion>().SerializeValue(downloadVersion);
            using (var versionStream = new FileStream(versionFilePath, FileMode.Create, FileAccess.Write))
            {
                versionStream.Write(versionData, 0, versionData.Length);
            }

            try
            {
                var response = WebRequest.Create(hashTableUrl).GetResponse();
                var memoryStream = new MemoryStream();
                response.GetResponseStream()?.CopyTo(memoryStream);
                var hashTableData = memoryStream.ToArray();

                using (var hashTableStream = new FileStream(hashTablePath, FileMode.Create, FileAccess.Write))
                {
                    hashTableStream.Write(hashTableData);
                }

                StartChunkedGameDownload(gameUrl, hashTablePath, targetPath, 0);
            }
            catch (Exception e)
            {
                Log.LogError($"[WebDownloadManager] There was an error when retrieving the Hashtable for {_currentlyDownloadedGame}: {e}");
                // The whole target directory is removed, including the freshly written version
                // file, so the next attempt starts fresh.
                Directory.Delete(targetDirectory, true);
                HandleDownloadFailure(DownloadInformation.FailedToDownloadHashTable);
            }
        }

        /// <summary>
        /// Asks the server for the file size and compares it with the bytes already on disk. If
        /// they are equal, it reports a resumed success directly. Otherwise it cuts the local file
        /// back to whole chunks and continues from there.
        /// </summary>
        private void TryContinueDownload(string gameUrl, string hashTablePath, string targetPath)
        {
            try
            {
                using var webClient = new WebClient();
                // The stream is opened only to get the response headers and is closed without
                // reading the body.
                webClient.OpenRead(gameUrl).Dispose();
                var contentLength = Convert.ToUInt64(webClient.ResponseHeaders["Content-Length"]);

                ulong existingLength = 0;
                if (File.Exists(targetPath))
                {
                    existingLength = (ulong)new FileInfo(targetPath).Length;
                }

                if (existingLength == contentLength)
                {
                    HandleDownloadSuccess(true);
                    return;
                }

                // For example, 25,000,000 bytes on disk give 2 complete chunks and a
                // 5,000,000-byte remainder. The file is cut back to 20,000,000 bytes, and the
                // download resumes at chunk 2.
                var completeChunks = existingLength / CHUNK_SIZE;

                // A partial last chunk cannot be checked against its hash, so only whole chunks
                // are kept. The original file is renamed to _old and whole chunks are copied back
                // from it.
                if (existingLength % CHUNK_SIZE != 0)
                {
                    var oldPath = targetPath + "_old";
                    File.Move(targetPath, oldPath, true);

                    var bytesToKeep = completeChunks * CHUNK_SIZE;
                    ulong bytesCopied = 0;
                    var buffer = new byte[CHUNK_SIZE];

                    using (var target = File.Create(targetPath))
                    {
                        using (var source = File.Open(oldPath, FileMode.Open))
                        {
                            // The buffer is one chunk long, so each full read adds one chunk. For
                            // example, 20,000,000 bytes to keep take two reads of 10,000,000.
                            while (bytesCopied < bytesToKeep)
                            {
                                var bytesRead = source.Read(buffer, 0, buffer.Length);
                                target.Write(buffer, 0, bytesRead);
                                bytesCopied += (uint)bytesRead;
                            }
                        }
                    }
                }

                StartChunkedGameDownload(gameUrl, hashTablePath, targetPath, completeChunks);
            }
            catch (Exception e)
            {
                Log.LogError($"[WebDownloadManager] There was an error when trying to continue the download of {_currentlyDownloadedGame}: {e}");
                HandleDownloadFailure(DownloadInformation.FailedToResumeDownload);
            }
        }

        /// <summary>
        /// Downloads chunk after chunk, starting at skippedChunks, each as its own range request.
        /// It hashes each chunk and compares the result with the matching hash table line. A chunk
        /// is appended to the target file only on a match. After the last chunk, it copies the file
        /// to the local download directory.
        /// </summary>
        private void StartChunkedGameDownload(string gameUrl, string hashTablePath, string targetPath, ulong skippedChunks = 0)
        {
            var rangeStart = skippedChunks * CHUNK_SIZE;
            // rangeEnd is exclusive, hence the - 1 in AddRange. For example, chunk 2 covers bytes
            // 20,000,000 to 29,999,999 unless the file ends sooner.
            var rangeEnd = (skippedChunks + 1) * CHUNK_SIZE;

            using var webClient = new WebClient();
            webClient.OpenRead(gameUrl).Dispose();
            var contentLength = Convert.ToUInt64(webClient.ResponseHeaders["Content-Length"]);

            var chunkIndex = skippedChunks;

            // Clamps the first range for files shorter than the chunk end. A 25,000,000-byte file
            // resumed at chunk 2 requests bytes 20,000,000 to 24,999,999.
            if (rangeEnd > contentLength)
            {
                rangeEnd = contentLength;
            }

            using (var hashTableReader = new StreamReader(hashTablePath))
            {
                // Line n of the hash table belongs to chunk n, so one line is skipped for every
                // chunk kept on disk.
                for (ulong i = 0; i < skippedChunks; i++)
                {
                    hashTableReader.ReadLine();
                }

                var finished = false;
                while (!finished)
                {
                    var expectedHash = hashTableReader.ReadLine();
                    Log.LogInfo($"{rangeEnd} hash {expectedHash}");

                    var chunkDownloaded = false;
                    for (var attempt = 0; attempt < DOWNLOAD_RETRY_LIMIT; attempt++)
                    {
                        try
                        {
                            var request = (HttpWebRequest)WebRequest.Create(gameUrl);
                            request.AddRange((long)rangeStart, (long)rangeEnd - 1);
                            using var response = request.GetResponse();
                            var memoryStream = new MemoryStream();
                            response.GetResponseStream()?.CopyTo(memoryStream);
                            var chunkData = memoryStream.ToArray();

                            // BitConverter.ToString gives hyphen-separated uppercase hex pairs, so
                            // the hash table lines must use exactly that format to match.
                            var chunkHash = BitConverter.ToString(CryptoUtil.HashData(chunkData));
                            Log.LogInfo("chunk hash: " + chunkHash + ". expected hash: " + expectedHash);

                            if (chunkHash != expectedHash)
                            {
                                // A hash mismatch retries at once, without the 5-second pause, and
                                // discards the chunk.
                                continue;
                            }

                            chunkDownloaded = true;

                            // Appending in order keeps the file length at the sum of verified
                            // chunks. TryContinueDownload depends on this when it recomputes the
                            // resume point from the file size.
                            using (var targetStream = new FileStream(targetPath, FileMode.Append, FileAccess.Write))
                            {
                                targetStream.Write(chunkData);
                            }

                            // The end is detected before the range moves on, by the chunk whose
                            // clamped end equals the content length.
                            if (rangeEnd == contentLength)
                            {
                                finished = true;
                            }

                            rangeStart += CHUNK_SIZE;
                            rangeEnd += CHUNK_SIZE;

                            if (rangeEnd > contentLength)
                            {
                                rangeEnd = contentLength;
                            }

                            break;
                        }
                        catch (Exception e)
                        {
                            Log.LogError($"[WebDownloadManager] There was an error when trying to download the game from {gameUrl}: {e}");
                            ChunkDownloadErrorAction.BeginInvoke(_currentlyDownloadedGame);
                            Thread.Sleep(5000);
                        }
                    }

                    // After 100 failed attempts the whole download fails. Verified chunks stay on
                    // disk, so a later request with the same version can resume.
                    if (!chunkDownloaded)
                    {
                        HandleDownloadFailure(DownloadInformation.FailedToDownloadChunk);
                        return;
                    }

                    if (chunkIndex % REPORT_PROGRESS_EVERY_X_CHUNKS == 0)
                    {
                        // The range has already been advanced, so the fraction is the end of the
                        // next range. After the first chunk of a 25,000,000-byte file, it is
                        // 20,000,000 / 25,000,000 = 0.8, and after the last chunk it is 1.
                        var progress = (float)rangeEnd / contentLength;
                        Log.LogInfo($"Download progress for game {_currentlyDownloadedGame}: {progress}");
                        UpdateDownloadProgressFromWebAction.BeginInvoke(_currentlyDownloadedGame, progress);
                    }

                    chunkIndex++;

                    // Stop requests are honoured only between chunks, so the chunk just written is
                    // always complete on disk.
                    if (_lock.ExecuteWithReadLock<bool>(() => _downloadsToStop.Contains(_currentlyDownloadedGame)))
                    {
                        Log.LogInfo($"[WebDownloadManager] The user requested to pause the download of {_currentlyDownloadedGame}. Stopping the download now");
                        HandleDownloadStopped();
                        return;
                    }
                }
            }

            var localDownloadDirectory = _pathFinder.LocalDownloadDirectory;
            if (!Directory.Exists(localDownloadDirectory))
            {
                Directory.CreateDirectory(localDownloadDirectory);
            }

            // The finished file is copied, not moved, so the target directory keeps the file,
            // version and hash table that resume checks use.
            File.Copy(targetPath, localDownloadDirectory + _pathFinder.GetDownloadFileName(_currentlyDownloadedGame), true);
            Log.LogInfo("Moving downloaded games to " + localDownloadDirectory + _pathFinder.GetDownloadFileName(_currentlyDownloadedGame));

            // Reports a resumed download when a download started past chunk 0. A download that ran
            // from the start reports a fresh one.
            HandleDownloadSuccess(skippedChunks != 0);
        }

        #endregion

        #region Download results

        /// <summary>
        /// Runs entirely under the write lock, including the caller's callback and the start of the
        /// next game. A pending stop for the finished game is dropped, because the download already
        /// completed. The callback is removed before it is invoked, so a repeat request made inside
        /// it registers a new entry.
        /// </summary>
        private void HandleDownloadSuccess(bool resumedDownload)
        {
            _lock.ExecuteWithWriteLock(() =>
            {
                if (_downloadsToStop.Contains(_currentlyDownloadedGame))
                {
                    Log.LogInfo($"[WebDownloadManager] The user requested to pause the download of {_currentlyDownloadedGame}.\n" +
                                "But before the download could be stopped, the download was completed successfully.");
                    _downloadsToStop.Remove(_currentlyDownloadedGame);
                }

                DownloadManagerStateChangeAction.Invoke(DownloadManagerState.DownloadComplete);

                var finishedAction = _finishedDownloadActionByGame[_currentlyDownloadedGame];
                _finishedDownloadActionByGame.Remove(_currentlyDownloadedGame);

                if (resumedDownload)
                {
                    finishedAction.Invoke(_currentlyDownloadedGame, true, DownloadInformation.ResumedDownload);
                }
                else
                {
                    finishedAction.Invoke(_currentlyDownloadedGame, true, DownloadInformation.FreshDownload);
                }

                _downloadQueue.Remove(_currentlyDownloadedGame);

                if (_downloadQueue.Count != 0)
                {
                    // Starts the next queued game on this same thread, still inside the recursive
                    // write lock.
                    GetUrls();
                    return;
                }

                _currentlyDownloadedGame = GameType.Unknown;
                CurrentState = DownloadManagerState.Ready;
                DownloadManagerStateChangeAction.Invoke(CurrentState);
            });
        }

        /// <summary>
        /// Mirrors HandleDownloadSuccess but passes false and the failure reason to the callback.
        /// It also sends no DownloadComplete notification.
        /// </summary>
        private void HandleDownloadFailure(DownloadInformation reasonForFail)
        {
            _lock.ExecuteWithWriteLock(() =>
            {
                if (_downloadsToStop.Contains(_currentlyDownloadedGame))
                {
                    Log.LogInfo($"[WebDownloadManager] The user requested to pause the download of {_currentlyDownloadedGame}.\n" +
                                $"But before the download could be stopped, a download failure ({reasonForFail}) occurred.");
                    _downloadsToStop.Remove(_currentlyDownloadedGame);
                }

                var finishedAction = _finishedDownloadActionByGame[_currentlyDownloadedGame];
                _finishedDownloadActionByGame.Remove(_currentlyDownloadedGame);
                finishedAction.Invoke(_currentlyDownloadedGame, false, reasonForFail);

                _downloadQueue.Remove(_currentlyDownloadedGame);

                if (_downloadQueue.Count != 0)
                {
                    GetUrls();
                    return;
                }

                _currentlyDownloadedGame = GameType.Unknown;
                CurrentState = DownloadManagerState.Ready;
                DownloadManagerStateChangeAction.Invoke(CurrentState);
            });
        }

        /// <summary>
        /// Ends a download paused by StopDownload without invoking the caller's callback, which
        /// stays registered. If the game left the stop list after the chunk loop's check, for
        /// instance through a new DownloadGameFromWeb request, nothing changes here.
        /// </summary>
        private void HandleDownloadStopped()
        {
            _lock.ExecuteWithWriteLock(() =>
            {
                if (!_downloadsToStop.Contains(_currentlyDownloadedGame))
                {
                    return;
                }

                Log.LogInfo($"[WebDownloadManager] {_currentlyDownloadedGame} is stopped now.");
                _downloadsToStop.Remove(_currentlyDownloadedGame);
                _downloadQueue.Remove(_currentlyDownloadedGame);

                if (_downloadQueue.Count != 0)
                {
                    GetUrls();
                    return;
                }

                _currentlyDownloadedGame = GameType.Unknown;
                CurrentState = DownloadManagerState.Ready;
                DownloadManagerStateChangeAction.Invoke(CurrentState);
            });
        }

        #endregion

        #region Master launcher

        /// <summary>
        /// When installAfterDownload is true, a single-use listener runs InstallNewMasterLauncher
        /// once the zip has been extracted.
        /// </summary>
        public void DownloadMasterLauncher(bool installAfterDownload)
        {
            if (installAfterDownload)
            {
                MasterLauncherReadyForInstallationAction.Listener.RegisterSingleUseMasterListener(InstallNewMasterLauncher);
            }

            DownloadGameFromWeb(GameType.MasterLauncher, HandleMasterLauncherDownloadFinished);
        }

        /// <summary>
        /// Completion callback for the master launcher download, called inside
        /// HandleDownloadSuccess or HandleDownloadFailure while the write lock is held. On success
        /// it notifies listeners, then extracts the zip from the download target directory into the
        /// unzip directory and signals readiness for installation. Exceptions in either step are
        /// logged and not passed on.
        /// </summary>
        private void HandleMasterLauncherDownloadFinished(GameType downloadedGame, bool downloadSuccessful,
            DownloadInformation downloadDetails)
        {
            if (downloadedGame != GameType.MasterLauncher)
            {
                Log.LogError($"[WebDownloadManager] HandleMasterLauncherDownloadFinished was called for software {downloadedGame} which is not " +
                             $"the expected {GameType.MasterLauncher}!");
                return;
            }

            // A failure is reported only as a state notification; CurrentState itself is not
            // changed here.
            if (!downloadSuccessful)
            {
                DownloadManagerStateChangeAction.Invoke(DownloadManagerState.DownloadingMasterLauncherFailed);
                return;
            }

            try
            {
                MasterLauncherDownloadedAction.BeginInvoke();
            }
            catch (Exception e)
            {
                Log.LogError("An exception occurred when informing all listeners about the completed download of the " +
                             $"MasterLauncher: {e}");
            }

            try
            {
                var unzipDirectory = _pathFinder.UnzippedMasterLauncherDirectory;
                var zipPath = Path.GetFullPath(_pathFinder.GetDownloadTargetDirectoryFor(GameType.MasterLauncher) +
                                               _pathFinder.GetDownloadFileName(GameType.MasterLauncher));

                if (!File.Exists(zipPath))
                {
                    Log.LogInfo("[WebDownloadManager] Could not find zipped master launcher at " + zipPath);
                    return;
                }

                Log.LogInfo("[WebDownloadManager] Unzipping the launcher data from " + zipPath + " to " + unzipDirectory);
                // Extraction overwrites existing files, so leftovers from an earlier extraction
                // are replaced.
                ZipFile.ExtractToDirectory(zipPath, unzipDirectory, true);
                MasterLauncherReadyForInstallationAction.BeginInvoke();
            }
            catch (Exception e)
            {
                Log.LogError($"[WebDownloadManager] There was a problem when trying to unzip the downloaded master launcher: {e}");
            }
        }

        /// <summary>
        /// Installs from the extracted directory and does nothing if that directory is missing.
        /// </summary>
        public void InstallNewMasterLauncher()
        {
            var unzipDirectory = _pathFinder.UnzippedMasterLauncherDirectory;

            if (!Directory.Exists(unzipDirectory))
            {
                Log.LogInfo("[WebDownloadManager] Could not find new launcher data at " + unzipDirectory);
                return;
            }

            Log.LogInfo("[WebDownloadManager] Installing the new version of the master launcher from directory " + unzipDirectory);
            UpdateLauncherSoftware(unzipDirectory);
        }

        #endregion

        #region Stopping

        /// <summary>
        /// A running download is flagged and ends after its current chunk. A queued one is just
        /// taken out of the queue. In both cases the game's completion callback stays registered.
        /// </summary>
        public void StopDownload(GameType game)
        {
            Log.LogInfo($"[WebDownloadManager] Pausing the download of {game}.");

            _lock.ExecuteWithWriteLock(() =>
            {
                if (_currentlyDownloadedGame == game)
                {
                    Log.LogInfo($"[WebDownloadManager] {game} is currently downloaded -> stopping the download.");
                    if (!_downloadsToStop.Contains(game))
                    {
                        _downloadsToStop.Add(game);
                    }
                }
                else if (_downloadQueue.Contains(game))
                {
                    Log.LogInfo($"[WebDownloadManager] {game} was queued for download -> simply remove the game from the queue");
                    _downloadQueue.Remove(game);
                }
                else
                {
                    Log.LogInfo($"[WebDownloadManager] {game} does not seem to be downloaded currently.\n" +
                                "Either the download has been stopped before or the download just finished.");
                }
            });
        }

        #endregion
    }
}
