using ZalvaNor.YggBifrost.Networking;
using ZalvaNor.Crypto;
using ZalvaNor.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace LauncherApp.Logic
{
    /// <summary>
    /// The SessionSaver makes sure that sessions are saved in the background.
    /// The main thread calls either SaveBelvoraSession or SaveBelvoraSessionAndUpload (also UpdateSavedBelvoraSession).
    /// This call creates a struct that associates the sessionID with the serializedSession and adds it to the save queue.
    /// 
    /// If there is no thread yet for saving data to the disk, it will be started. Otherwise, the main thread will return immediately.
    /// The saving thread first waits until a possibly running upload has finished (at most 60 seconds).
    /// Then it takes over the save queue so that saves issued afterwards won't disturb, and saves each session.
    /// A session that was already saved to a file is overwritten there, otherwise a new session file is created.
    /// </summary>
    public class SessionSaver
    {
        /// <summary>
        /// Shared by every SessionSaver instance, so IDs stay unique across instances. As a ushort
        /// it wraps to 0 after 65535 and can then reuse an ID that already has a save path.
        /// </summary>
        private static ushort _nextFreeSessionID = 1;
        private RegistrableAction<bool> _savingThreadFinished = new RegistrableAction<bool>();

        public RegistrableAction<SavingThreadEvent> SavingThreadEventDistributor = new RegistrableAction<SavingThreadEvent>();
        public struct SessionToIDMapping {
            public ushort sessionID;
            public byte[] serializedSessionData;
            public SessionToIDMapping(ushort associatedID, byte[] serializedSession)
            {
                this.sessionID = associatedID;
                this.serializedSessionData = serializedSession;
            }
        }

        /// <summary>
        /// Set when a save is requested while a thread is running. OnSavingThreadDone reads it to
        /// start another pass, so items queued after the running thread took the queue are still
        /// saved.
        /// </summary>
        private bool _needsToStartNewSavingThread;
        //upload request of a finished pass that is carried over to the pending pass
        private bool _uploadRequestedByEarlierPass;
        private Thread _sessionSaveThread;
        /// <summary>
        /// Needs recursion support because OnSavingThreadDone calls StartSessionSavingThread while
        /// already holding this write lock.
        /// </summary>
        private SmartReadWriteLock _saveThreadStartLock = new SmartReadWriteLock(System.Threading.LockRecursionPolicy.SupportsRecursion);
        //every session to save holds a session id and a serialized session
        private List<SessionToIDMapping> _sessionsToSave = new List<SessionToIDMapping>();

        //we remember what file a sessionID is associated with; this is used so that the same sesison does not get saved twice.
        //This also makes overwriting a lot easier.
        private Dictionary<ushort, string> _sessionSavePathBySessionID = new Dictionary<ushort, string>();

        //sessions that should be uploaded after being saved
        private List<ushort> _uploadAfterSavingOneOfTheseSessions = new List<ushort>();

        /// <summary>
        /// Guards _nextFreeSessionID, the save queue, the upload list and the path map. It is taken
        /// briefly and never held while doing file I/O.
        /// </summary>
        private SmartReadWriteLock _sessionMappingLock = new SmartReadWriteLock(System.Threading.LockRecursionPolicy.NoRecursion);

        private UploadManager _uploadManager;
        private PathFinder _pathFinder;
        private CryptoChannelAES _sessionEncryptionChannel;
        private IBackendConnectionHolder _backendConnectionHolder;
        public SessionSaver(PathFinder pathFinder, UploadManager uploadManager, IBackendConnectionHolder backendConnectionHolder, byte[] symmetricSessionKey)
        {
            _pathFinder = pathFinder;
            _uploadManager = uploadManager;
            _backendConnectionHolder = backendConnectionHolder;
            _sessionEncryptionChannel = new CryptoChannelAES(symmetricSessionKey);
            _savingThreadFinished.Listener.RegisterMasterListener(OnSavingThreadDone);
        }

        public ushort SaveBelvoraSession(byte[] serializedSession)
        {
            ushort sessionID = _sessionMappingLock.ExecuteWithWriteLock(() => {
                ushort assignedSessionID = _nextFreeSessionID;
                _nextFreeSessionID += 1;
                var session = new SessionToIDMapping(assignedSessionID, serializedSession);
                _sessionsToSave.Add(session);
                return assignedSessionID;
            });
            StartSessionSavingThread();
            return sessionID;
        }

        public ushort SaveBelvoraSessionAndUpload(byte[] serializedSession)
        {
            ushort sessionID = _sessionMappingLock.ExecuteWithWriteLock(() => {
                ushort assignedSessionID = _nextFreeSessionID;
                _nextFreeSessionID += 1;
                var session = new SessionToIDMapping(assignedSessionID, serializedSession);
                _sessionsToSave.Add(session);
                _uploadAfterSavingOneOfTheseSessions.Add(assignedSessionID);
                return assignedSessionID;
            });
            StartSessionSavingThread();
            return sessionID;
        }

        /// <summary>
        /// The session ID is not checked. An ID with no recorded path gets a new file, and that new
        /// path is recorded for it.
        /// </summary>
        public void UpdateSavedBelvoraSession(ushort sessionID, byte[] serializedSession, bool uploadAfterSave = false)
        {
            _sessionMappingLock.ExecuteWithWriteLock(() => {
                var session = new SessionToIDMapping(sessionID, serializedSession);
                if (uploadAfterSave)
                {
                    _uploadAfterSavingOneOfTheseSessions.Add(sessionID);
                }
                _sessionsToSave.Add(session);
            });
            StartSessionSavingThread();
        }

        /// <summary>
        /// Only one saving thread exists at a time. The flag is cleared when a thread starts and
        /// set when a request arrives during a run.
        /// </summary>
        private void StartSessionSavingThread()
        {
            _saveThreadStartLock.ExecuteWithWriteLock(() =>
            {
                if (_sessionSaveThread == null)
                {
                    _needsToStartNewSavingThread = false;
                    _sessionSaveThread = new Thread(SaveDataToDisc);
                    _sessionSaveThread.Start();
                }
                else
                {
                    Log.LogInfo("[SessionSaver] thread is already running");
                    _needsToStartNewSavingThread = true;
                }
            });
        }

        /// <summary>
        /// Runs on the finishing saving thread. Clearing _sessionSaveThread first lets the nested
        /// StartSessionSavingThread create a new thread. An upload is requested only when no
        /// further pass is pending, so the pending pass carries the upload request over.
        /// </summary>
        private void OnSavingThreadDone(bool startUpload)
        {
            _saveThreadStartLock.ExecuteWithWriteLock(() =>
            {
                _sessionSaveThread = null;
                startUpload |= _uploadRequestedByEarlierPass;
                _uploadRequestedByEarlierPass = false;
                if (_needsToStartNewSavingThread)
                {
                    _uploadRequestedByEarlierPass = startUpload;
                    StartSessionSavingThread();
                }
                else
                {
                    if (startUpload && _backendConnectionHolder.IsConnectedToBackend())
                        _uploadManager.UploadData((uploadSuccessful, uploadedSessions, notTampered) =>
                            Log.LogInfo($"[SessionSaver] Upload after saving done: successful {uploadSuccessful}, {uploadedSessions} sessions, not tampered {notTampered}"));
                }
            });
        }


        private void SaveDataToDisc()
        {
            //We start saving after the upload has finished. This is because we want to make sure that no lists
            //are being written to while the upload manager uploads them...so that the upload of sessions is properly delimited
            //among all the other data that gets uploaded.
            WaitForUpload();
            // The tag file exists for the whole save loop and is deleted only after the last
            // session is written. If it is still present, a save was interrupted.
            WriteSaveInProgressTag();
            List<SessionToIDMapping> serializedSessionsToSave = GetSerializedSessionsToSave();
            bool uploadSessions = false;
            try
            {
                foreach (SessionToIDMapping sessionToIDMapping in serializedSessionsToSave)
                {
                    // A fresh file name is computed on every iteration, even when the session is
                    // overwritten. In that case the name is unused, but it is recorded for IDs seen
                    // for the first time.
                    ulong sessionFileId = Utils.FindLargestFreeSessionFileId(_pathFinder.SessionDirectory, _pathFinder);
                    var fileName = "session" + _pathFinder.SessionNameDelimiter + sessionFileId + _pathFinder.SessionFileEnding;
                    string filePath = _pathFinder.SessionDirectory + fileName;

                    //first check if the session was already saved to a path or if there is a path associated with the id
                    //if so we will save the session anew to that path
                    string savePathForID = _sessionMappingLock.ExecuteWithWriteLock(() => {
                        if (_sessionSavePathBySessionID.ContainsKey(sessionToIDMapping.sessionID))
                        {
                            return _sessionSavePathBySessionID[sessionToIDMapping.sessionID];
                        }
                        _sessionSavePathBySessionID.Add(sessionToIDMapping.sessionID,filePath);
                        return string.Empty;
                    }); 
                    // A recorded path whose file was deleted is also written as a new file, at the
                    // newly computed path, while the map keeps the old path.
                    if (string.IsNullOrWhiteSpace(savePathForID) || !File.Exists(savePathForID)) //this session was not already saved, so we write a new file to the session directory.
                    { 
                        EncryptAndSaveSession(sessionToIDMapping.serializedSessionData, filePath);
                        _pathFinder.AddSessionToRegistry(fileName);
                    }
                    else //in this case overwrite the file in which the session was saved before. We do so by creating a new file and copying it over.
                    { 
                        // The new content is written completely to a temp file before the existing
                        // file is touched. A failed encryption or write therefore leaves the previous
                        // file intact.
                        string tempFilePath = savePathForID + _pathFinder.SessionFileTempSuffix;
                        EncryptAndSaveSession(sessionToIDMapping.serializedSessionData, tempFilePath);

                        //copy the two files over
                        string oldTempFilePath = savePathForID + "_OldTemp";
                        File.Copy(savePathForID, oldTempFilePath,true);
                        File.Copy(tempFilePath, savePathForID, true);
                        
                            
                        File.Delete(tempFilePath);
                        File.Delete(oldTempFilePath);


                    }
                    // Remove returns true only if the ID was listed, and it drops only one entry. For
                    // example, an ID added twice to the upload list stays listed once after this pass.
                    bool uploadThisSession = _sessionMappingLock.ExecuteWithWriteLock(() =>
                        _uploadAfterSavingOneOfTheseSessions.Remove(sessionToIDMapping.sessionID));
                    if (uploadThisSession)
                    {
                        uploadSessions = true;
                    }
                }
                File.Delete(_pathFinder.SessionSaveActiveTag);
            }
            catch (Exception e)
            {
                Log.LogError("[SessionSaver] Saving sessions failed: " + e);
            }

            // No StartedSaving event is sent from this class, only FinishedSaving.
            SavingThreadEventDistributor.Invoke(SavingThreadEvent.FinishedSaving);
            _savingThreadFinished.Invoke(uploadSessions);
        }

        private void EncryptAndSaveSession(byte[] serializedSessionToSave, string filePath)
        {
            // The whole payload is encrypted in memory. FileMode.Create truncates an existing file
            // at the path.
            byte[] encryptedSessionToSave = _sessionEncryptionChannel.EncryptData(serializedSessionToSave, 0, serializedSessionToSave.Length);
            //write the serialized data to that path
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                fileStream.Write(encryptedSessionToSave,0,encryptedSessionToSave.Length);
                fileStream.Close();
            }
        }

        /// <summary>
        /// The queue is swapped out under the lock, so sessions queued during the save loop wait
        /// for the next pass. Duplicate entries for one ID are each written, and the last one wins.
        /// </summary>
        private List<SessionToIDMapping> GetSerializedSessionsToSave()
        {
            return _sessionMappingLock.ExecuteWithWriteLock(() =>
            {
                var sessions = new List<SessionToIDMapping>(_sessionsToSave); //copy the sesisons so that we can delete it later from the waiting list
                _sessionsToSave.Clear();
                return sessions;
            });
        }



        /// <summary>
        /// Polls once per second for at most 60 seconds, then saves anyway and logs an error. The
        /// limit is 60 polls, i.e. 60000 ms.
        /// </summary>
        protected virtual void WaitForUpload()
        {
            //wait until upload is done (potentially a long time)
            int timeSlept = 0;
            const int maxWaitTime = 60000;
            while (_uploadManager.CurrentState == UploadManager.UploadManagerState.Uploading && timeSlept < maxWaitTime)
            {
                Log.LogInfo("[SessionSaver] Waiting for upload to finish");
                Thread.Sleep(1000);
                timeSlept += 1000;
            }

            if (timeSlept >= maxWaitTime)
            {
                Log.LogError("[SessionSaver] Stopped waiting for the upload to finish after " + timeSlept + " ms!");
            }
        }

        /// <summary>
        /// Creates the session directory if needed, so the session files written afterwards have
        /// somewhere to go.
        /// </summary>
        protected virtual void WriteSaveInProgressTag()
        {
            Directory.CreateDirectory(_pathFinder.SessionDirectory);
            var textWriter = new StreamWriter(_pathFinder.SessionSaveActiveTag);
            textWriter.WriteLine(DateTime.UtcNow);
            textWriter.Close();
        }


        public enum SavingThreadEvent
        {
            StartedSaving,
            FinishedSaving
        }
    }
}
