/*
 * Finds session log archives in a list of log directories, uploads them to a backend and keeps
 * their file names in step with each upload's outcome. Each work step runs on its own thread, and
 * each thread field is set and cleared under a shared write lock. The upload, zip and re-flag
 * starters check the other two fields, so at most one of those three runs at a time. Archive file
 * names carry the state: _E.zip waits for upload, _U.zip has been uploaded, and _X.zip was refused
 * by the backend. Backend replies arrive through listeners registered at construction, and the
 * last reply closes the run with one completion event and a pass that deletes zips older than 28
 * days.
 */
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace YggdrasilBivrost.Util
{
    public class LogUploadManager
    {
        #region Members

        /// <summary>
        /// Static members.
        /// </summary>
        public const string LOG_IDENTIFYING_SUBSTRING = "StartTime_";
        /// <summary>
        /// Static, so it is shared by every instance: request ids stay unique across all managers
        /// in the process and start at 1.
        /// </summary>
        private static ulong _nextFreeRequestId = 1;
        /// <summary>
        /// Guards only the static request id counter, separate from the per-instance lock, so ids
        /// can be drawn without holding _threadLock.
        /// </summary>
        private static SmartReadWriteLock _freeRequestIdLock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// Events triggered by the LogUploadManager.
        /// </summary>
        public RegistrableAction<bool> AllLogFolderZipped { get; } = new RegistrableAction<bool>();
        public RegistrableAction<bool> ReceivedLogUploadResponseFromBackendAction { get; } = new RegistrableAction<bool>();
        public RegistrableAction<bool> AllLogsUploadedAction { get; } = new RegistrableAction<bool>();
        public RegistrableAction<string> LogUploadFailedAction { get; } = new RegistrableAction<string>();
        public RegistrableAction<bool> AllOldLogsDeleted { get; } = new RegistrableAction<bool>();
        public RegistrableAction<string, bool> ChangingFlagsCompleted { get; } = new RegistrableAction<string, bool>();


        /// <summary>
        /// Link to the backend connection manager.
        /// </summary>
        protected BackendConnectionManager _BackendConnectionManager;

        /// <summary>
        /// Thread to upload our logs.
        /// </summary>
        private Thread _uploadLogsThread;

        /// <summary>
        /// Thread to zip our logs.
        /// </summary>
        private Thread _zipLogsThread;

        /// <summary>
        /// Thread to remove old logs (default 4 weeks).
        /// </summary>
        private Thread _oldZipRemoverThread;

        /// <summary>
        /// Thread to flag already uploaded log files.
        /// </summary>
        private Thread _reFlagErrorLogsThread;

        /// <summary>
        /// The paths to check for logs. One per game/gamemod/runtime.
        /// </summary>
        protected List<string> _LogDirectories = new List<string>();

        /// <summary>
        /// Guards the worker threads and the upload records. Recursive, because
        /// CheckIfAllLogsAreUploaded runs under it and calls DeleteOldZips, which takes it again.
        /// </summary>
        private SmartReadWriteLock _threadLock = new SmartReadWriteLock(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Record, currently running uploads.
        /// </summary>
        private List<ulong> _runningUploads = new List<ulong>();

        /// <summary>
        /// Record, AbsoluteFilePath by RequestID.
        /// </summary>
        private Dictionary<ulong, string> _filePathByRequest = new Dictionary<ulong, string>();

        /// <summary>
        /// Record, True if Upload for RequestID was successful. False otherwise.
        /// </summary>
        private Dictionary<ulong, bool> _uploadResultByRequest = new Dictionary<ulong, bool>();

        /// <summary>
        /// Indicates when all logs required to be uploaded have been uploaded. Used to enable us to send only a single event and avoid weird race conditions.
        /// </summary>
        private bool _allUploadsStarted = false;
        /// <summary>
        /// Set once AllLogsUploadedAction has fired for the current run, so later replies cannot
        /// fire it again; UploadLogs clears it at the start of each run.
        /// </summary>
        private bool _allLogsUploadedInvoked = false;

        /// <summary>
        /// Passed unchanged with every backend message; the manager never reads or checks its
        /// content beyond the emptiness test in the constructor.
        /// </summary>
        private byte[] _loginToken;
        private string _loginMail;

        #endregion


        /// <summary>
        /// Leaves the backend connection and the credentials unset and registers no listeners;
        /// _LogDirectories stays an empty list.
        /// </summary>
        public LogUploadManager() { }

        public LogUploadManager(BackendConnectionManager backendConnectionManager, byte[] loginToken, string loginMail, List<string> logDirectories)
        {
            _BackendConnectionManager = backendConnectionManager;

            // Missing credentials only log an error; the instance is still built and its messages
            // carry whatever token and mail were given.
            if (loginToken == null || loginToken.Length == 0)
            {
                if (String.IsNullOrWhiteSpace(loginMail))
                {
                    Log.LogError("[LogUploadManager] The LogUploadManager will not work without any valid authentication!");
                }
            }
            _loginToken = loginToken;
            _loginMail = loginMail;

            // The caller's list is kept by reference, not copied, and every directory loop below
            // walks it.
            _LogDirectories = logDirectories;

            // Needs _BackendConnectionManager to be set first, because it registers on that
            // object's actions.
            SetUpListeners();
        }

        /// <summary>
        /// Routes the backend's upload permission reply to HandleUploadGrantedByBackend and each
        /// per-file result to HandleUploadSuccess.
        /// </summary>
        protected void SetUpListeners()
        {
            _BackendConnectionManager.LogUploadResponseAction.Listener.RegisterMasterListener(HandleUploadGrantedByBackend);
            _BackendConnectionManager.LogUploadSuccessAction.Listener.RegisterMasterListener(HandleUploadSuccess);
        }


        /// <summary>
        /// Use this method to check if any logging files are available at all.
        /// This is a light-weight, quick check on the local file system that does not access the backend.
        /// </summary>
        /// <returns>True if there are log files that should be uploaded. False otherwise.</returns>
        public bool CheckIfLogsNeedToBeUploaded()
        {
            // Stops at the first directory that has a pending archive; returns false for an empty
            // directory list.
            foreach (string logDirectory in _LogDirectories)
            {
                if (CheckIfLogsNeedToBeUploaded(logDirectory))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A missing directory counts as having nothing to upload. Any file whose name ends in
        /// _E.zip counts as pending, and only the file listing is read.
        /// </summary>
        private bool CheckIfLogsNeedToBeUploaded(string pathToLogDirectory)
        {
            if (!Directory.Exists(pathToLogDirectory))
            {
                Log.LogWarning("[LogUploadManager] Cannot upload logs from " + pathToLogDirectory + ". It does not exist!");
                return false;
            }

            foreach (string filePath in Directory.GetFiles(pathToLogDirectory))
            {
                if (filePath.EndsWith("_E.zip"))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Send a message to the backend saying that we now have logs ready for upload.
        /// </summary>
        public void SendLogsReadyForUploadMessage()
        {
            // Only sends the notice; the backend's allow or deny answer comes back later through
            // HandleUploadGrantedByBackend.
            _BackendConnectionManager.SendLogsReadyForUploadMessage(_loginToken, _loginMail);
        }

        /// <summary>
        /// Send log files to backend.
        /// </summary>
        /// <returns>True if the process of sending the files was started, false otherwise.</returns>
        public bool SendLogsToBackend()
        {
            // The checks and the start share one write lock, so two callers cannot both see a free
            // slot and start two threads.
            return _threadLock.ExecuteWithWriteLock(() =>
            {
                if (_uploadLogsThread != null)
                {
                    Log.LogInfo("[LogUploadManager] Upload thread already running! Cannot start a new upload!");
                    return false;
                }

                if (_zipLogsThread != null)
                {
                    Log.LogInfo("[LogUploadManager] Cannot start upload thread when ZIPs are is currently generated!");
                    return false;
                }

                if (_reFlagErrorLogsThread != null)
                {
                    Log.LogInfo("[LogUploadManager] Cannot start upload thread when a thread is running that changes the flags of zips containing error logs!");
                    return false;
                }

                Log.LogInfo("[LogUploadManager] Starting to send the logs to the backend!");
                // The field is cleared by UploadLogs itself when it ends, which reopens the slot
                // for uploads, zipping and re-flagging.
                _uploadLogsThread = new Thread(UploadLogs);
                _uploadLogsThread.Start();
                return true;
            });
        }

        /// <summary>
        /// Runs on the upload thread. It sends every pending archive as chunks, then marks the run
        /// as fully started so the last backend result can close it.
        /// </summary>
        private void UploadLogs()
        {
            try
            {
                _threadLock.ExecuteWithWriteLock(() =>
                {
                    // Resets the run state before any chunk is sent, so records and flags left
                    // from an earlier run cannot end this one early.
                    _allLogsUploadedInvoked = false;
                    _allUploadsStarted = false;

                    ResetUploadDataStructures();
                });

                // Results may come back while this loop is still running; they are stored, but
                // completion is not checked until _allUploadsStarted is true.
                foreach (string logDirectory in _LogDirectories)
                {
                    Log.LogInfo("[LogUploadManager] Looking for logs to upload in " + logDirectory);
                    UploadLogsFromDirectory(logDirectory);
                }

                // Setting _allUploadsStarted and checking completion under the same lock that
                // HandleUploadSuccess uses means the final result cannot slip between the two
                // steps. If every result came in during the loop, or nothing was sent, the run
                // completes here.
                _threadLock.ExecuteWithWriteLock(() =>
                {
                    _uploadLogsThread = null;
                    _allUploadsStarted = true;
                    CheckIfAllLogsAreUploaded();
                });
            }
            catch (Exception e)
            {
                Log.LogError($"[LogUploadManager] An error occurred while uploading logs to the backend: {e}");
            }
            finally
            {
                // Also runs after an exception, so a failed run does not block later uploads,
                // zipping or re-flagging.
                _threadLock.ExecuteWithWriteLock(() => { _uploadLogsThread = null; });
            }
        }

        /// <summary>
        /// Only files whose names contain LOG_IDENTIFYING_SUBSTRING and end in _E.zip are sent;
        /// other files are skipped.
        /// </summary>
        private void UploadLogsFromDirectory(String logDirectory)
        {
            if (String.IsNullOrWhiteSpace(logDirectory)) { return; }
            if (!Directory.Exists(logDirectory)) { return; }

            //Upload each log in logDirectory:
            foreach (String absoluteFilePath in Directory.GetFiles(logDirectory))
            {
                string fileName = Path.GetFileName(absoluteFilePath);
                if (fileName.Contains(LOG_IDENTIFYING_SUBSTRING) && fileName.EndsWith("_E.zip"))
                {
                    // Builds the name sent to the backend, e.g. Game_StartTime_42_E.zip gives
                    // Game_StartTime_42_E, then Game_StartTime_42, then Game_42. Replace strips
                    // every occurrence of each substring, not only the suffix.
                    string fileNameWithoutEnding = Path.GetFileNameWithoutExtension(absoluteFilePath).Replace("_E", "").Replace(LOG_IDENTIFYING_SUBSTRING, "");

                    // The id is registered before any chunk is sent, so a quick backend result for
                    // this id already finds its file path.
                    ulong requestId = GetNextFreeRequestId();
                    RegisterNewUpload(requestId, absoluteFilePath);

                    using (var archiveStream = new MemoryStream())
                    {
                        // Wraps the existing zip file as one entry of a new in-memory zip.
                        // leaveOpen is true so the MemoryStream survives disposing the archive,
                        // and that disposal writes the archive's directory into the stream.
                        using (var zipArchive = new ZipArchive(archiveStream, ZipArchiveMode.Create, true))
                        {
                            zipArchive.CreateEntryFromFile(absoluteFilePath, fileName);
                        }

                        // Writing left the position at the end, so it is rewound before chunks are
                        // read from the start.
                        archiveStream.Seek(0, SeekOrigin.Begin);

                        // Every chunk holds 1000 bytes except possibly the last, and each chunk is
                        // sent with its 1-based index and the total count.
                        int chunkSize = 1000;
                        int chunkStart = 0;
                        uint currentChunk = 1;
                        // Integer division plus one for any remainder: a 2500-byte stream gives 2
                        // + 1 = 3 chunks of 1000, 1000 and 500 bytes; a 2000-byte stream gives
                        // exactly 2.
                        uint numberOfChunks = (uint)archiveStream.Length / (uint)chunkSize;
                        if (archiveStream.Length % chunkSize != 0)
                        {
                            numberOfChunks += 1;
                        }

                        while (chunkStart < archiveStream.Length)
                        {
                            long remainingBytes = archiveStream.Length - chunkStart;
                            // Full chunks take this branch; the shorter final chunk takes the else
                            // branch, so no padded bytes are sent.
                            if (remainingBytes >= chunkSize)
                            {
                                byte[] byteChunk = new byte[chunkSize];
                                archiveStream.Read(byteChunk, 0, chunkSize);
                                Log.LogInfo($"[LogUploadManager] Uploading the {chunkSize} bytes starting from index {chunkStart} of session {requestId} to the backend.");
                                _BackendConnectionManager.SendLogChunk(requestId, fileNameWithoutEnding, _loginToken, _loginMail, byteChunk, currentChunk, numberOfChunks);
                                chunkStart += chunkSize;
                            }
                            else
                            {
                                byte[] byteChunk = new byte[remainingBytes];
                                archiveStream.Read(byteChunk, 0, byteChunk.Length);
                                Log.LogInfo($"[LogUploadManager] Uploading the final {remainingBytes} bytes starting from index {chunkStart} of session {requestId} to the backend.");
                                _BackendConnectionManager.SendLogChunk(requestId, fileNameWithoutEnding, _loginToken, _loginMail, byteChunk, currentChunk, numberOfChunks);
                                chunkStart += byteChunk.Length;
                            }
                            // The index moves on once per chunk sent, ending at numberOfChunks +
                            // 1.
                            currentChunk += 1;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Reserve requestId for upload. We will later await a response for the given request ID.
        /// </summary>
        /// <param name="requestId"></param>
        /// <param name="filePath"></param>
        private void RegisterNewUpload(ulong requestId, string filePath)
        {
            // Writes the path map under the instance lock because HandleUploadSuccess reads and
            // removes entries from another thread. Registering an id twice keeps a single running
            // entry and replaces its path.
            _threadLock.ExecuteWithWriteLock(() =>
            {
                if (!_runningUploads.Contains(requestId))
                {
                    _runningUploads.Add(requestId);
                }

                _filePathByRequest[requestId] = filePath;
            });
        }

        /// <summary>
        /// Post-increments under its own lock, so concurrent callers each get a distinct id.
        /// </summary>
        private ulong GetNextFreeRequestId()
        {
            return _freeRequestIdLock.ExecuteWithWriteLock(() =>
            {
                ulong nextFreeRequestId = _nextFreeRequestId;
                _nextFreeRequestId += 1;
                return nextFreeRequestId;
            });
        }

        /// <summary>
        /// Reacts to the backend's answer to SendLogsReadyForUploadMessage. A denial renames
        /// pending archives to _X.zip and then deletes old zips; a grant does nothing here beyond
        /// raising the event.
        /// </summary>
        protected void HandleUploadGrantedByBackend(bool isUploadAllowed)
        {
            Log.LogInfo("[LogUploadManager] The backend informed us that we " + (isUploadAllowed ? "are allowed" : "are not allowed") + " to upload our logs");

            ReceivedLogUploadResponseFromBackendAction.BeginInvoke(isUploadAllowed);

            if (!isUploadAllowed)
            {
                //No upload: flag the error zips with _X and refresh their write time, then remove zips older than 28 days.
                string targetFileEnding = "_X.zip";
                // The listener is registered before the re-flag thread starts, so a fast
                // completion for _X.zip still triggers DeleteOldZips. If the start is skipped
                // because another thread is busy, the listener waits for a later completion with
                // the same ending.
                ChangingFlagsCompleted.Listener.RegisterSingleUseListener(targetFileEnding, () => DeleteOldZips());
                StartUpdatingFlagOfErrorLogs(targetFileEnding);
            }
        }

        /// <summary>
        /// Will be executed for each every log upload with the corresponding requestId.
        /// </summary>
        /// <param name="requestId"></param>
        /// <param name="uploadSuccess"></param>
        private void HandleUploadSuccess(ulong requestId, bool uploadSuccess)
        {
            //Remove uploaded log files:
            string absoluteFilePath = _threadLock.ExecuteWithWriteLock(() =>
            {
                // The entry is removed here, so a second result for the same id would find no
                // path.
                string filePath = _filePathByRequest[requestId];
                _filePathByRequest.Remove(requestId);
                return filePath;
            });

            if (uploadSuccess)
            {
                Log.LogInfo($"[LogUploadManager] Upload log with requestID {requestId} successful!");

                string fullPath = Path.GetFullPath(absoluteFilePath);
                // Renames X_E.zip to X_U.zip and refreshes its write time, which makes the file
                // eligible for the 28-day cleanup from now on.
                ChangeErrorLogSuffix(fullPath, "_U.zip");
            }
            else
            {
                Log.LogWarning($"[LogUploadManager] Upload log with requestID {requestId} failed!");
                // A failed file keeps its _E.zip name, so the next upload run sends it again and
                // RemoveOldZips does not delete it.
                LogUploadFailedAction.BeginInvoke(absoluteFilePath);
            }

            _threadLock.ExecuteWithWriteLock(() =>
            {
                // The result is stored before the check, so this reply is counted when completion
                // is decided.
                _uploadResultByRequest[requestId] = uploadSuccess;
                CheckIfAllLogsAreUploaded();
            });
        }

        /// <summary>
        /// Fires AllLogsUploadedAction once, when all uploads of the run have been sent and every
        /// registered id has a result. It must be called with _threadLock write-held, and returns
        /// early otherwise.
        /// </summary>
        private void CheckIfAllLogsAreUploaded()
        {
            if (!_threadLock.IsWriteLockHeld)
            {
                Log.LogError("[LogUploadManager] Don't call CheckIfAllLogsAreUploaded without locking!");
                return;
            }

            if (!_allUploadsStarted)
            {
                //Not all upload actions have been started, so it makes no sens to check if all have finished yet:
                return;
            }

            if (_allLogsUploadedInvoked)
            {
                //We have already sent the event, but are still seeing evidence that we have to send it a second time. This makes no sense and should be avoided!
                return;
            }

            // missingUploadResult stops the scan at the first id without a result.
            // allUploadsSuccessful turns false if any recorded result is false, e.g. results true,
            // false, true report not successful.
            bool missingUploadResult = false;
            bool allUploadsSuccessful = true;
            foreach (ulong runningUploadId in _runningUploads)
            {
                if (!_uploadResultByRequest.ContainsKey(runningUploadId))
                {
                    missingUploadResult = true;
                    break;
                }

                if (!_uploadResultByRequest[runningUploadId])
                {
                    allUploadsSuccessful = false;
                }
            }

            // With no registered uploads the loop never runs, so an empty run completes at once,
            // reporting 0 logs and success.
            if (!missingUploadResult)
            {
                Log.LogInfo($"[LogUploadManager] All {_runningUploads.Count} logs have been uploaded. The upload was {(allUploadsSuccessful ? "successful" : "not successful")}");

                //Trigger an event to tell everyone that we are done:
                AllLogsUploadedAction.BeginInvoke(allUploadsSuccessful);
                // Set after the event and before the reset, so further replies for this run are
                // ignored even though the records are now empty.
                _allLogsUploadedInvoked = true;

                // DeleteOldZips takes _threadLock again on this thread, which works because that
                // lock allows recursion.
                ResetUploadDataStructures();

                //Remove old Zips:
                DeleteOldZips();
            }
        }

        /// <summary>
        /// The caller must hold _threadLock; the records are plain collections shared with the
        /// backend listener threads.
        /// </summary>
        private void ResetUploadDataStructures()
        {
            //Reset so we get recognized when all logs are uploaded:
            _uploadResultByRequest.Clear();
            // Clearing _runningUploads is what makes the next completion check start from zero
            // outstanding uploads.
            _runningUploads.Clear();
            _filePathByRequest.Clear();
        }


        /// <summary>
        /// Starts the thread that turns plain log folders into zip files; it refuses while an
        /// upload, a re-flag or another zip thread is running. Completion is reported through
        /// AllLogFolderZipped.
        /// </summary>
        public bool StartZippingLogFolders()
        {
            return _threadLock.ExecuteWithWriteLock(() =>
            {
                if (_zipLogsThread != null)
                {
                    Log.LogInfo("[LogUploadManager] Zip thread already running! No new thread will be started!");
                    return false;
                }

                if (_uploadLogsThread != null)
                {
                    Log.LogInfo("[LogUploadManager] Cannot start zip thread when upload is currently running!");
                    return false;
                }

                if (_reFlagErrorLogsThread != null)
                {
                    Log.LogInfo("[LogUploadManager] Cannot start zip thread when a thread is running that changes the flags of zips containing error logs!");
                    return false;
                }

                _zipLogsThread = new Thread(ZipAllLogFolders);
                _zipLogsThread.Start();
                return true;
            });
        }

        /// <summary>
        /// The thread field is cleared before the event is raised, so a listener that reacts by
        /// starting an upload or re-flag is not refused.
        /// </summary>
        private void ZipAllLogFolders()
        {
            try
            {
                bool allZipsSuccessful = true;

                foreach (string logDirectory in _LogDirectories)
                {
                    // ZipLogFolders returns true in every case, so allZipsSuccessful only turns
                    // false through the exception path below.
                    if (!ZipLogFolders(logDirectory))
                    {
                        allZipsSuccessful = false;
                    }
                }

                _threadLock.ExecuteWithWriteLock(() => { _zipLogsThread = null; });
                AllLogFolderZipped.BeginInvoke(allZipsSuccessful);
            }
            catch (Exception e)
            {
                Log.LogError($"[LogUploadManager] An exception occurred during zipping the log folders: {e}");
                // The catch clears the field and reports false the same way, so a thrown exception
                // does not leave zipping blocked.
                _threadLock.ExecuteWithWriteLock(() => { _zipLogsThread = null; });
                AllLogFolderZipped.BeginInvoke(false);
            }
        }

        /// <summary>
        /// Replaces the directory trees of logs with ZIP files containing those trees.
        /// </summary>
        ///<returns>True if all log directories have been zipped. False otherwise.</returns>
        protected bool ZipLogFolders(String logDirectory)
        {
            // A missing directory counts as success, since there is nothing to zip.
            if (!Directory.Exists(logDirectory)) { return true; }

            //Zip each log, that was stored in a directory structure by a previous version of the logging system:
            foreach (String logFolderPath in Directory.GetDirectories(logDirectory))
            {
                try
                {
                    if (Path.GetFileName(logFolderPath).Contains(LOG_IDENTIFYING_SUBSTRING))
                    {
                        // Trailing separators are removed so that appending .zip makes a sibling
                        // file, e.g. logs/Game_StartTime_42/ becomes logs/Game_StartTime_42.zip.
                        string logFolderToZip = logFolderPath.TrimEnd(new[] { '\\' }).TrimEnd(new[] { '/' });
                        string zippedOutputFile = logFolderToZip + ".zip";
                        // The new zip has no _E suffix, so it is never uploaded, and RemoveOldZips
                        // deletes it once its write time is over 28 days old. If the target zip
                        // already exists, CreateFromDirectory throws and this folder's catch logs
                        // the error.
                        ZipFile.CreateFromDirectory(logFolderToZip, zippedOutputFile);

                        if (File.Exists(zippedOutputFile))
                        {
                            // The folder is deleted only after the zip is confirmed on disk, so a
                            // failed zip leaves the original logs in place.
                            Directory.Delete(logFolderToZip, true);
                        }
                        else 
                        { 
                            Log.LogWarning($"[LogUploadManager] Could not find the zipped file {zippedOutputFile} after zipping {logFolderToZip}"); 
                        }
                    }
                }
                catch (Exception e)
                {
                    // The catch is per folder, so one failure does not stop the loop over the
                    // remaining folders.
                    Log.LogWarning($"[LogUploadManager] Zipping log folder {logFolderPath} failed: {e}"); 
                }
            }
            return true;
        }

        #region RemoveOldZips

        /// <summary>
        /// Delete zip files, that are older than 28 days.
        /// </summary>
        /// <returns>True if delete task was started. False if the task was already running.</returns>
        public bool DeleteOldZips()
        {
            // Only excludes a second remover thread; it may run alongside uploading, zipping or
            // re-flagging.
            return _threadLock.ExecuteWithWriteLock(() =>
            {
                if (_oldZipRemoverThread != null)
                {
                    Log.LogInfo("[LogUploadManager] Thread removing old logs is already running! No new thread will be started!");
                    return false;
                }

                _oldZipRemoverThread = new Thread(RemoveOldZipsThread);
                _oldZipRemoverThread.Start();
                return true;
            });
        }

        private void RemoveOldZipsThread()
        {
            try
            {
                bool allZipsDeleted = true;

                foreach (string logDirectory in _LogDirectories)
                {
                    if (!RemoveOldZips(logDirectory))
                    {
                        allZipsDeleted = false;
                    }
                }
                
                // RemoveOldZips returns true in every case, so this warning and a false event come
                // only from an exception, and those go through the catch below.
                if (!allZipsDeleted)
                {
                    Log.LogWarning("[LogUploadManager] Could not clear all old zip files!");
                }

                AllOldLogsDeleted.BeginInvoke(allZipsDeleted);
            }
            catch (Exception e)
            {
                Log.LogError($"[LogUploadManager] An error occurred while removing old Zips: {e}");
                AllOldLogsDeleted.BeginInvoke(false);
            }
            finally
            {
                // The finally block frees the slot even after an exception, so the next
                // DeleteOldZips call can start a new thread.
                _threadLock.ExecuteWithWriteLock(() => { _oldZipRemoverThread = null; });
            }
        }

        /// <summary>
        /// Deletes session zips of any flag except _E.zip (pending uploads) once their last write
        /// time is over 28 days old. A file written 28.5 days ago is deleted; one written exactly
        /// 28 days ago is kept.
        /// </summary>
        private bool RemoveOldZips(String logDirectory)
        {
            if (!Directory.Exists(logDirectory)) { return true; }

            foreach (String filePath in Directory.GetFiles(logDirectory))
            {
                string fileName = Path.GetFileName(filePath);
                if (fileName.Contains(LOG_IDENTIFYING_SUBSTRING) && fileName.EndsWith(".zip") && !fileName.EndsWith("_E.zip"))
                {
                    var fileInfo = new FileInfo(filePath);
                    if ((DateTime.UtcNow - fileInfo.LastWriteTimeUtc).TotalDays > 28)
                    {
                        File.Delete(filePath);
                    }
                }
            }

            return true;
        }

        #endregion


        #region Flag zips containing error logs as allready uploaded

        /// <summary>
        /// Starts the thread that renames every pending _E.zip to the given ending. It is skipped,
        /// with only a log line, while a re-flag, zip or upload thread runs, and in that case no
        /// ChangingFlagsCompleted is raised.
        /// </summary>
        protected void StartUpdatingFlagOfErrorLogs(string targetFileEnding)
        {
            _threadLock.ExecuteWithWriteLock(() =>
            {
                if (_reFlagErrorLogsThread != null)
                {
                    Log.LogInfo("[LogUploadManager] There already is a thread running that changes the flags of zips containing error logs!");
                    return;
                }

                if (_zipLogsThread != null)
                {
                    Log.LogInfo("[LogUploadManager] Cannot change the flag of error logs when the thread that is zipping the logs is currently running!");
                    return;
                }

                if (_uploadLogsThread != null)
                {
                    Log.LogInfo("[LogUploadManager] Cannot change the flag of error logs when the thread that is uploading logs is currently running!");
                    return;
                }

                _reFlagErrorLogsThread = new Thread(() => UpdateFlagsOfErrorLogs(targetFileEnding));
                _reFlagErrorLogsThread.Start();
            });
        }

        /// <summary>
        /// Raises ChangingFlagsCompleted with the ending as key and true when all directories were
        /// walked. An exception in the walk gives false; per-file rename errors are logged in
        /// ChangeErrorLogSuffix and still give true.
        /// </summary>
        private void UpdateFlagsOfErrorLogs(string targetFileEnding)
        {
            try
            {
                foreach (string logDirectory in _LogDirectories)
                {
                    ReflagErrorZips(logDirectory, targetFileEnding);
                }

                ChangingFlagsCompleted.BeginInvoke(targetFileEnding, true);
            }
            catch (Exception e)
            {
                Log.LogError($"[LogUploadManager] An exception occurred when trying to flag Zips with errors with file ending {targetFileEnding}: {e}");
                ChangingFlagsCompleted.BeginInvoke(targetFileEnding, false);
            }
            finally
            {
                // The finally block frees the slot even when the walk throws, so later upload, zip
                // and re-flag starts are not blocked.
                _threadLock.ExecuteWithWriteLock(() => { _reFlagErrorLogsThread = null; });
            }
        }

        private void ReflagErrorZips(String directory, string targetFileEnding)
        {
            Log.LogInfo("[LogUploadManager] Updating flag of all zips containing error logs in " + directory + " to " + targetFileEnding);

            // The log line above is written even for a directory that does not exist; that
            // directory is then skipped.
            if (!Directory.Exists(directory)) { return; }

            foreach (String filePath in Directory.GetFiles(directory))
            {
                ChangeErrorLogSuffix(filePath, targetFileEnding);
            }
        }


        /// <summary>
        /// Renames X_E.zip to X plus targetSuffix in the same directory, e.g.
        /// Game_StartTime_42_E.zip with _U.zip becomes Game_StartTime_42_U.zip. Files without
        /// LOG_IDENTIFYING_SUBSTRING or the _E.zip ending are left alone.
        /// </summary>
        private void ChangeErrorLogSuffix(string absoluteFilePath, string targetSuffix)
        {
            try
            {
                string fileName = Path.GetFileName(absoluteFilePath);

                if (!fileName.Contains(LOG_IDENTIFYING_SUBSTRING)) { return; }
                // Kept alongside the _E.zip test below, which on its own already implies this
                // ending.
                if (!fileName.EndsWith(".zip")) { return; }
                if (!fileName.EndsWith("_E.zip")) { return; }

                string directoryPath = Path.GetDirectoryName(absoluteFilePath);
                string fileNameTarget = fileName.Substring(0, fileName.Length - "_E.zip".Length) + targetSuffix;
                string targetPath = Path.Combine(directoryPath, fileNameTarget);

                // File.Move throws if the target name already exists; the catch logs it and leaves
                // the _E.zip file as it was.
                File.Move(absoluteFilePath, targetPath);
                //Update LastWriteTime so the files will be deleted later.
                File.SetLastWriteTimeUtc(targetPath, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                Log.LogError($"[LogUploadManager] An error occured when trying to change {absoluteFilePath}'s file ending to {targetSuffix}: {e}");
            }
        }

        #endregion
    }
}
