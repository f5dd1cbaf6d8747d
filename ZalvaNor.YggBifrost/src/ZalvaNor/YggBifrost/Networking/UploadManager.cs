using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ZalvaNor.Crypto;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using ZalvaNor.Belvora.Session;

namespace ZalvaNor.YggBifrost.Networking {
    /// <summary>
    ///     This class handles the uploading of available session files. The whole process is
    ///     asynchronous to this classes main UploadData() method. The progress of the upload methods can be tracked using
    ///     registrable action UploadManagerStateChange
    /// </summary>
    public class UploadManager {
        /// <summary>
        ///     All possible states of this class, used for tracking the upload process
        /// </summary>
        public enum UploadManagerState {
            /// <summary>
            ///     The manager is not active
            /// </summary>
            Waiting = 0,

            /// <summary>
            ///     The UploadManager is uploading files
            /// </summary>
            Uploading = 1,

            /// <summary>
            ///     All uploads finished
            /// </summary>
            UploadFinished = 2
        }

        /// <summary>
        ///     The current state of this upload manager
        /// </summary>
        public UploadManagerState CurrentState = UploadManagerState.Waiting;

        /// <summary>
        ///     Action to track the state of the upload manager work
        /// </summary>
        public RegistrableAction<UploadManagerState> UploadManagerStateChange =
            new RegistrableAction<UploadManagerState>();

        /// <summary>
        ///     Reference to the backend connection to upload the data
        /// </summary>
        private BackendConnectionManager _backendConnectionManager;

        /// <summary>
        ///     List of all upload request IDs that where started and for that we did not get the uploaded response from the backend
        /// </summary>
        private List<ulong> _sessionUploadsIds = new List<ulong>();

        /// <summary>
        ///     Path to file mapped by request ID
        /// </summary>
        private Dictionary<ulong, string> _pathToSessionFileById = new Dictionary<ulong, string>();

        /// <summary>
        ///     Every valid upload response is saved in here as true, if a false value is in here an error occured
        /// </summary>
        private ConcurrentDictionary<ulong, bool> _uploadResultById = new ConcurrentDictionary<ulong, bool>();

        /// <summary>
        ///     Action to be called after the upload was finished
        /// </summary>
        private Action<bool, int, bool> _callAfterUploadFinished;

        /// <summary>
        ///     Reference to the path finder used to determine paths that each user have different
        /// </summary>
        private PathFinder _pathFinder;

        /// <summary>
        ///     Flag that is set to true as soon as all uploads where started
        /// </summary>
        private bool _allUploadsStarted;

        /// <summary>
        ///     Cryptochannel with the symmetric key for decrypting the data
        /// </summary>
        private CryptoChannelAES _sessionEncryptionChannel;

        private LoginValidator _loginValidator;
        private LicenseHandler _licenseHandler;

        /// <summary>
        ///     Serializer for the session data
        /// </summary>
        private Serializer<BelvoraSession> _sessionSerializer;

        /// <summary>
        ///     Lock for the write lock for starting an upload thread
        /// </summary>
        private SmartReadWriteLock _uploadThreadStartLock = new SmartReadWriteLock(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        ///     Lock to finalize the uploading process - the availibility to upload must be set back to true here
        /// </summary>
        private SmartReadWriteLock _finalizeUploadLock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);

        /// <summary>
        ///     Thread that is started for the uploading process
        /// </summary>
        private Thread _uploadThread;

        /// <summary>
        ///     Flag that indicates that the upload thread should run directly after being finished
        /// </summary>
        private bool _needsToStartNewUploadThread;

        /// <summary>
        ///     Flag whether the session files are checked for tampering before uploading
        /// </summary>
        private bool _checkForTampering = true;

        /// <summary>
        ///     The waiting limit to save session data to finish writing before uploading, in milliseconds
        /// </summary>
        private int _saveWaitLimit = 10000;

        /// <summary>
        ///     Constructor for the upload manager with all needed instances to connect to the backend server
        /// </summary>
        /// <param name="backendConnectionManager">Connection management to the backend server</param>
        /// <param name="pathFinder">PathFinder instance to find the session files</param>
        /// <param name="loginValidator">Login Validator with the user login data</param>
        /// <param name="licenseHandler">Instance of the license handler used for license data</param>
        /// <param name="sessionSerializer">Serializer for the session data</param>
        /// <param name="symmetricSessionKey">The symmetric key to session import and export</param>
        public UploadManager(BackendConnectionManager backendConnectionManager, PathFinder pathFinder,
            LoginValidator loginValidator, LicenseHandler licenseHandler, Serializer<BelvoraSession> sessionSerializer,
            byte[] symmetricSessionKey) {
            this._backendConnectionManager = backendConnectionManager;
            this._pathFinder = pathFinder;
            this._loginValidator = loginValidator;
            this._licenseHandler = licenseHandler;
            this._sessionSerializer = sessionSerializer;

            // Decrypts session files that are loaded for upload or for returning the latest saved
            // session.
            this._sessionEncryptionChannel = new CryptoChannelAES(symmetricSessionKey);

            // Clears the running thread and starts a queued one whenever a run reports
            // UploadFinished.
            this.UploadManagerStateChange.Listener.RegisterListener(UploadManagerState.UploadFinished,
                this.OnUploadThreadFinished);
        }

        /// <summary>
        ///     Handles a new backendConnectionManager and new login data that are set if something new was set
        /// </summary>
        /// <param name="backendConnectionManager">new backend connection manager</param>
        /// <param name="loginValidator">new login validator</param>
        public void HandleNewBackendConnection(BackendConnectionManager backendConnectionManager,
            LoginValidator loginValidator) {
            // A null manager is rejected and the previous connection is kept, but a null login
            // validator is accepted.
            if (backendConnectionManager == null) {
                Log.LogError(
                    "[UploadManager] HandleNewBackendConnection: backendConnectionManager cannot be null!");
                return;
            }

            this._backendConnectionManager = backendConnectionManager;
            this._loginValidator = loginValidator;
        }

        /// <summary>
        ///     Uploading the session files and start the state machine to track the different stats as well as calling an action
        ///     at the end when uploading is done.
        /// </summary>
        /// <param name="callAfterUploadComplete">Action that is called as soon as the upload is finished</param>
        /// <param name="ignoreTampering">Flag that can be set to true to force an upload without checking for tampered files</param>
        public void UploadData(Action<bool, int, bool> callAfterUploadComplete, bool ignoreTampering = false) {
            if (this._backendConnectionManager == null || !this._backendConnectionManager.IsInitialized) {
                Log.LogError(
                    "[UploadManager] UploadData: Connection to backend not established, cannot upload the data!");
                return;
            }

            // The flag is set again on every call, so skipping the tampering check applies only
            // to the upload requested here.
            this._checkForTampering = !ignoreTampering;
            if (ignoreTampering) {
                Log.LogInfo("[UploadManager] Uploading sessions without checking for tampering!");
            }

            Log.LogInfo("Start uploading the data");
            this._callAfterUploadFinished = callAfterUploadComplete;

            // A missing session directory counts as tampering only when the registry still lists
            // sessions; with an empty registry the upload thread runs and reports zero sessions.
            if (this._checkForTampering &&!Directory.Exists(this._pathFinder.SessionDirectory)) {
                // If there is no session directory, no session has been saved (regularly).
                string registrySessions = this._pathFinder.GetSessionsFromRegistry();
                if (!string.IsNullOrWhiteSpace(registrySessions)) {
                    // If we have saved session info in the registry, even though our sessions folder does not exist,
                    // it has probably been deleted.
                    Log.LogError(
                        "[UploadManager] there were no sessions, but the registry assumed that there should be some " +
                        registrySessions);
                    // The third argument reports that tampering was suspected; this happens before
                    // any thread starts.
                    this.CompleteUploadProcess(false, 0, false);
                    return;
                }
            }

            // Check for update or start thread
            this.StartUploadThread();
        }

        /// <summary>
        ///     Start upload thread if possible. If not, set flag that another thread should be started after
        /// </summary>
        private void StartUploadThread() {
            this._uploadThreadStartLock.ExecuteWithWriteLock(() => {
                // Only one upload thread runs at a time. A request made while one runs is folded
                // into a single follow-up run, however many requests arrive.
                if (this._uploadThread == null) {
                    this._needsToStartNewUploadThread = false;
                    this._uploadThread =
                        new Thread(this.UploadThread);
                    this._uploadThread.Start();
                }
                else {
                    // The upload thread can not be interrupted!
                    this._needsToStartNewUploadThread = true;
                }
            });
        }

        /// <summary>
        ///     Called by the listener for the finished upload state.
        /// </summary>
        private void OnUploadThreadFinished() {
            // This runs on the thread that invokes UploadFinished, inside CompleteUploadProcess,
            // and can re-enter StartUploadThread under the same lock, which is why that lock
            // allows recursion.
            this._uploadThreadStartLock.ExecuteWithWriteLock(() => {
                this._uploadThread = null;
                if (this._needsToStartNewUploadThread) {
                    this.StartUploadThread();
                }
            });
        }

        /// <summary>
        ///     Upload thread that is running asynchronously to the update() function. It scans the session directory for files
        ///     to upload. For each file the corresponding session file is loaded and sent to the backend for verification.
        /// </summary>
        private void UploadThread() {
            if (this.CurrentState != UploadManagerState.Waiting) {
                Log.LogWarning(string.Format(
                    "[UploadManager] UploadThread - we would expect the manager to start in the state {0}",
                    UploadManagerState.Waiting));
            }

            // Uploading a file while it is still being written would send a partial or
            // undecryptable session.
            this.WaitForActiveSaveToFinish();

            this.CurrentState = UploadManagerState.Uploading;
            this.UploadManagerStateChange.Invoke(this.CurrentState);

            byte[] backendToken = this._licenseHandler.GetBackendToken();
            string loginMail = this._loginValidator.GetLoginMail();

            this._allUploadsStarted = false;
            string sessionFiles = this._pathFinder.GetSessionsFromRegistry();
            // Splitting an empty string yields one empty entry, so the list is replaced for an
            // empty or blank registry value to keep the count at zero.
            List<string> fileNamesToUpload = new List<string>(sessionFiles.Split(','));
            if (string.IsNullOrWhiteSpace(sessionFiles)) {
                fileNamesToUpload = new List<string>();
            }

            List<string> fileNamesFoundOnDisc = new List<string>();

            if (Directory.Exists(this._pathFinder.SessionDirectory)){
                foreach (var sessionFilePath in Directory.GetFiles(this._pathFinder.SessionDirectory)) {
                    if (sessionFilePath.EndsWith(this._pathFinder.SessionFileEnding)) {
                        // Only '/' is split here; with '\\' separators the whole path is kept and
                        // would not match the registry names, unlike Utils.ParseFileName.
                        var pathParts = sessionFilePath.Split('/');
                        var fileName = pathParts[pathParts.Length - 1];
                        Log.LogInfo("Found sessions to upload: " + sessionFilePath + " in " + fileName);
                        fileNamesFoundOnDisc.Add(fileName);
                    }
                }
            }

            if (this._checkForTampering) {
                // Both the count and the names must match. Files on disc that are missing from the
                // registry are caught only through the count.
                if (fileNamesToUpload.Count != fileNamesFoundOnDisc.Count ||
                    fileNamesToUpload.Except(fileNamesFoundOnDisc).Any()) {
                    Log.LogError(
                        $"Suspected tampering attempt: mismatch of number of files expected ({fileNamesToUpload.Count}) vs found ({fileNamesFoundOnDisc.Count})" +
                        $"or the expected file names did not match the files on the disc ({fileNamesToUpload.Except(fileNamesFoundOnDisc).Any()})");

                    this.CompleteUploadProcess(false, 0, false);
                    return;
                }
            }

            // With nothing to upload, the backend is still told that the upload succeeded, and the
            // process completes with zero sessions.
            if (fileNamesFoundOnDisc.Count == 0) {
                Log.LogInfo("No sessions for uploading found!");
                this._backendConnectionManager.SendSessionUploadSuccessMessage(backendToken, loginMail,
                    (backendResponse) => { this.CompleteUploadProcess(backendResponse, 0); });
            }
            else {
                int sentSessionCount = 0;
                BelvoraSession deserializedSession = null;
                foreach (var sessionFilePath in Directory.GetFiles(this._pathFinder.SessionDirectory)) {
                    if (sessionFilePath.EndsWith(this._pathFinder.SessionFileEnding)) {
                        var sessionData = this.LoadAndDecryptSession(sessionFilePath);

                        // One undecryptable file aborts the whole run and is reported as
                        // tampering, even if earlier files were already sent.
                        if (sessionData == null || sessionData.Length == 0) {
                            Log.LogError("Could not decrypt the saved file " + sessionFilePath + "!");
                            this._finalizeUploadLock.ExecuteWithWriteLock(() => {
                                this._sessionUploadsIds.Clear();
                                this._uploadResultById.Clear();
                            });
                            this.CompleteUploadProcess(false, 0, false);
                            return;
                        }

                        var requestId = this._backendConnectionManager.GetFreeRequestId();

                        try {
                            this._sessionSerializer.DeserializeValueWithNames(sessionData, 0, out deserializedSession);
                            Log.LogInfo(
                                $"[UploadManager] Uploading session {sessionFiles} with request ID {requestId}: {deserializedSession}");
                        }
                        catch (Exception e) {
                            Log.LogError(
                                $"[UploadManager] Unable to de-serialize session {sessionFiles}! {e.ToString()}");
                            // A file that decrypts but does not deserialize is skipped without a
                            // request ID, so it is neither uploaded nor archived.
                            continue;
                        }

                        this._finalizeUploadLock.ExecuteWithWriteLock(() => {
                            this._pathToSessionFileById.Add(requestId, sessionFilePath);
                            this._sessionUploadsIds.Add(requestId);
                        });
                        Log.LogInfo(
                            string.Format("Starting to upload session from {0} with request ID {1}", sessionFilePath,
                                requestId));
                        this._backendConnectionManager.UploadSessionData(requestId, backendToken, loginMail,
                            sessionData,
                            (uploadSuccess) => {
                                if (uploadSuccess) {
                                    Log.LogInfo(string.Format("Uploading session for request ID {0} was successful",
                                        requestId));
                                }
                                else {
                                    Log.LogError(
                                        string.Format("Upload of session with request ID {0} failed!", requestId));
                                }


                                this._finalizeUploadLock.ExecuteWithWriteLock(() => {
                                    // Results arrive on backend callback threads; the write lock
                                    // keeps this insert from interleaving with the count-and-clear
                                    // in CheckIfUpdatesComplete.
                                    if (this._sessionUploadsIds.Contains(requestId)) {
                                        this._uploadResultById.TryAdd(requestId, uploadSuccess);
                                    }
                                });

                                // Before _allUploadsStarted is set this returns at once; the final
                                // check after the loop catches responses that arrived earlier.
                                this.CheckIfUpdatesComplete();
                            });
                        // Spaces out the requests by 100 ms each, so ten sessions add about one
                        // second to the loop.
                        Thread.Sleep(100);
                        sentSessionCount++;
                    }
                }

                Log.LogInfo(string.Format(
                    "[UploadManager] The backend should now have received all {0} sessions. Check if the backend already returned all answers.",
                    sentSessionCount));
                if (sentSessionCount == 0) {
                    this.CompleteUploadProcess(false, 0);
                    return;
                }

                // Set only after every request was sent, so a fast response cannot finish the run
                // while files are still being queued.
                this._allUploadsStarted = true;
                this.CheckIfUpdatesComplete();
            }
        }

        /// <summary>
        ///     Check if session saving is currently in progress. If it is, wait until it is finished.
        /// </summary>
        private void WaitForActiveSaveToFinish() {
            int waitedTime = 0;
            // Polls every 500 ms up to the limit; with 10000 ms that is at most 20 polls before
            // giving up.
            while (File.Exists(this._pathFinder.SessionSaveActiveTag) && waitedTime < this._saveWaitLimit) {
                Thread.Sleep(500);
                waitedTime += 500;
            }

            // After the limit the stale tag is ignored and the upload goes ahead anyway, so a
            // crash that leaves the tag behind cannot block uploads forever.
            if (waitedTime >= this._saveWaitLimit) {
                Log.LogWarning(
                    $"[UploadManager] There was a session saving active tag, but it has not been removed after waiting for {waitedTime} ms.\n" +
                    "To avoid deadlocks, we assume the tag to be out-of-date and probably due to a crash and upload despite the tag.");
            }
        }

        /// <summary>
        ///     Load the files with the session and decrypt them using the given symmetric key
        /// </summary>
        /// <param name="sessionFilePath">the path to the session file to load</param>
        /// <returns></returns>
        private byte[] LoadAndDecryptSession(string sessionFilePath) {
            try {
                byte[] sessionData;
                using (var fstream = new FileStream(sessionFilePath, FileMode.Open, FileAccess.Read)) {
                    sessionData = new byte[fstream.Length];
                    // A single Read call may return fewer bytes than requested; the return value
                    // is not checked.
                    fstream.Read(sessionData, 0, sessionData.Length);
                    fstream.Close();
                }

                return this._sessionEncryptionChannel.DecryptData(sessionData, 0, sessionData.Length);
            }
            catch (Exception e) {
                // Any read or decrypt failure yields null, which callers treat as an undecryptable
                // session.
                Log.LogInfo("Loading and decrypting the session data failed! " + e.Message);
                return null;
            }
        }

        /// <summary>
        ///     This method checks if all sessions are uploaded and calls the complete upload process action from the bifrost main
        ///     when done.
        ///     Each call if all instances are set finishes the current session upload and sets the upload state back to idle.
        ///     Additionally the method complete upload process is called after all sessions were verified.
        /// </summary>
        private void CheckIfUpdatesComplete() {
            if (!this._allUploadsStarted) {
                return;
            }

            var backendToken = this._licenseHandler.GetBackendToken();
            var loginMail = this._loginValidator.GetLoginMail();

            this._finalizeUploadLock.ExecuteWithWriteLock(() => {
                int uploadingSessions = this._sessionUploadsIds.Count;
                int receivedUploadResults = this._uploadResultById.Count;

                // Results are counted regardless of success, so this fires once every request has
                // answered. The non-zero check stops a run in which no file deserialized from
                // completing here.
                if (receivedUploadResults == uploadingSessions && uploadingSessions != 0) {
                    Log.LogInfo(string.Format("We received upload responses for all {0} sessions to upload!",
                        this._sessionUploadsIds.Count));

                    bool uploadSuccessful = true;
                    if (!Directory.Exists(this._pathFinder.SessionArchive)) {
                        Directory.CreateDirectory(this._pathFinder.SessionArchive);
                    }

                    // Archive names continue after the highest ID already in the archive; for
                    // example, with IDs 3 and 7 present, the next files get 8, 9 and so on.
                    ulong targetFileId = Utils.FindLargestFreeSessionFileId(this._pathFinder.SessionArchive,
                        this._pathFinder);

                    foreach (var uploadId in this._sessionUploadsIds) {
                        // A failed upload leaves its file in place and in the registry so that a
                        // later run retries it.
                        if (!this._uploadResultById[uploadId]) {
                            Log.LogError(
                                string.Format("Upload failed for session with request ID {0}", uploadId));
                            uploadSuccessful = false;
                            continue;
                        }

                        string filePath = this._pathToSessionFileById[uploadId];
                        string fileName = Utils.ParseFileName(filePath);

                        // Keeps the part before the first delimiter and appends the new archive
                        // ID, so a session name of the form base, delimiter, old ID becomes base,
                        // delimiter, new ID.
                        string baseName = fileName.Split(this._pathFinder.SessionNameDelimiter)[0];
                        string newNameForArchive = string.Format("{0}{1}{2}{3}", baseName,
                            this._pathFinder.SessionNameDelimiter, targetFileId, this._pathFinder.SessionFileEnding);

                        targetFileId++;

                        // Joined with plain concatenation, so SessionArchive has to end with a
                        // separator.
                        string fileDestinationWithFilename = this._pathFinder.SessionArchive + newNameForArchive;

                        if (File.Exists(filePath)) {
                            File.Move(filePath, fileDestinationWithFilename);
                        }
                        else {
                            Log.LogError("Trying to archive session file that could no longer be located: " + filePath);
                        }

                        // The registry entry is removed even when the file was missing, which
                        // keeps the next tampering check consistent with the disc.
                        this._pathFinder.RemoveSessionFromRegistry(fileName);
                    }

                    // Both collections are cleared under the lock so that late callbacks cannot
                    // trigger archiving a second time.
                    this._sessionUploadsIds.Clear();
                    this._uploadResultById.Clear();

                    if (uploadSuccessful) {
                        Log.LogInfo(
                            string.Format("Uploading all {0} successfull -> tell this to the backend",
                                receivedUploadResults));
                        this._backendConnectionManager.SendSessionUploadSuccessMessage(
                            backendToken, loginMail,
                            (backendResponse) => {
                                this.CompleteUploadProcess(backendResponse, uploadingSessions);
                            });
                    }
                    else {
                        this.CompleteUploadProcess(false, uploadingSessions);
                    }
                }
            });
        }


        /// <summary>
        ///     Complete the upload process by calling the action and setting the state back to idle
        /// </summary>
        /// <param name="uploadSuccessful"></param>
        /// <param name="uploadedSessions"></param>
        private void CompleteUploadProcess(bool uploadSuccessful, int uploadedSessions, bool noTampering = true) {
            // The callback runs on the thread pool so that it cannot block the upload thread or
            // run under the finalize lock.
            ThreadPool.QueueUserWorkItem(
                (callBack) => { this._callAfterUploadFinished?.Invoke(uploadSuccessful, uploadedSessions, noTampering); });

            this.CurrentState = UploadManagerState.Waiting;
            this.UploadManagerStateChange.Invoke(this.CurrentState);
            // Waiting is announced before UploadFinished, because the UploadFinished listener may
            // start a new thread right away.
            this.UploadManagerStateChange.Invoke(UploadManagerState.UploadFinished);
        }

        public byte[] FindLatestSavedSession() {
            Log.LogInfo("[UploadManager] Retrieving most recently saved session");

            try {
                string mostRecentFile = null;
                DateTime mostRecentUpdateDate = DateTime.MinValue;
                // Go through all session files
                foreach (var sessionFilePath in Directory.GetFiles(this._pathFinder.SessionDirectory)) {
                    // Temporary files are included, so a session that is still being written can
                    // be returned.
                    if (sessionFilePath.EndsWith(this._pathFinder.SessionFileEnding)
                        || sessionFilePath.EndsWith(this._pathFinder.SessionFileEnding +
                                                    this._pathFinder.SessionFileTempSuffix)) {
                        var sessionUpdateDate = new FileInfo(sessionFilePath).LastWriteTimeUtc;

                        // switch most recent session file if necessary
                        if (sessionUpdateDate > mostRecentUpdateDate) {
                            mostRecentUpdateDate = sessionUpdateDate;
                            mostRecentFile = sessionFilePath;
                        }
                    }
                }

                // Only load the most recent session if it was saved within the last hour.
                if ((DateTime.UtcNow - mostRecentUpdateDate).TotalHours > 1) {
                    return null;
                }

                return this.LoadAndDecryptSession(mostRecentFile);
            }
            catch (Exception e) {
                Log.LogError(
                    $"[UploadManager] Exception encountered when trying to retrieve most recently saved session: {e}");
                return null;
            }
        }
    }
}
