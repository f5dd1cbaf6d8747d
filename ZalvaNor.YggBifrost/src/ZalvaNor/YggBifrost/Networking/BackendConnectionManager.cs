/*
 * Wraps a YggConnector so callers can send requests to a backend and get each answer back through
 * a callback they supply. Requests that carry an id (logins, download links, session uploads)
 * store their callback in a concurrent dictionary under that id, and the answer handler looks it
 * up, invokes it on a thread-pool thread and removes it. The other request kinds keep one callback
 * per kind in a single field, so each new request of that kind replaces the previous callback.
 * RegisterRPCs has to run first: it hooks every connector event to a handler and sets the backend
 * connection that the send methods pass on. Log-upload answers are not tied to a callback; they
 * are raised on two public RegistrableAction properties instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using ZalvaNor.Bifrost;
using ZalvaNor.Belvora.License;
using ZalvaNor.Belvora.Serialization;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.YggBifrost.Networking
{
    public class BackendConnectionManager
    {
        /// <summary>
        /// Raised with the backend's needsToBeUploaded flag whenever a log upload response arrives;
        /// subscribers register on it instead of passing a callback.
        /// </summary>
        public RegistrableAction<bool> LogUploadResponseAction { get; } = new RegistrableAction<bool>();
        /// <summary>
        /// Raised with the request id and the success flag from each log upload success message.
        /// </summary>
        public RegistrableAction<ulong, bool> LogUploadSuccessAction { get; } = new RegistrableAction<ulong, bool>();

        /// <summary>
        /// Set true only at the end of RegisterRPCs, once a non-null network has been given;
        /// nothing in this class reads it.
        /// </summary>
        public bool IsInitialized = false;

        /// <summary>
        /// Pending callbacks keyed by request id; each entry is added before its request is sent
        /// and removed after its answer has been invoked.
        /// </summary>
        ConcurrentDictionary<ulong, Action<bool>> _uploadResponseActionByRequestId = new ConcurrentDictionary<ulong, Action<bool>>();
        ConcurrentDictionary<ulong, Action<bool, SerializableVersion>> _loginAnswerByRequestId = new ConcurrentDictionary<ulong, Action<bool, SerializableVersion>>();
        ConcurrentDictionary<ulong, Action<string, string, SerializableVersion>> _downloadLinkActionByRequestId = new ConcurrentDictionary<ulong, Action<string, string, SerializableVersion>>();

        /// <summary>
        /// Guards the read-and-increment in GetFreeRequestId.
        /// </summary>
        SmartReadWriteLock _requestIdLock = new SmartReadWriteLock();
        /// <summary>
        /// Static, so ids keep counting across every instance; the first id handed out is 1.
        /// </summary>
        protected static ulong _NextRequestId = 1;

        protected SerializerManager _SerializerManager;

        /// <summary>
        /// Single-slot callbacks, one per request kind without an id; each is overwritten by the
        /// latest request of its kind.
        /// </summary>
        Action<List<VersionInformation>> _gameDataReceivedResponse;
        Action<LauncherLicense, LicenseGenerationError> _newLicenseResponse;
        Action<bool> _clientDeactivatedResponse;
        Action<string> _locationNameResponse;
        Action<bool> _callOnUploadSuccessConfirmed;

        YggConnector _yggConnector = new YggConnector();
        /// <summary>
        /// Only assigned by RegisterRPCs when a non-null client is passed; until then the send
        /// methods pass null to the connector.
        /// </summary>
        BifrostClient _connectionToBackend;

        /// <summary>
        /// Fetched once in the constructor and reused to decode every game data answer.
        /// </summary>
        readonly Serializer<ushort> _ushortSerializer;
        readonly Serializer<SerializableVersion> _versionSerializer;
        readonly Serializer<DateTime> _dateTimeSerializer;
        readonly Serializer<bool> _boolSerializer;
        readonly Serializer<Dictionary<SerializableVersion, List<Language>>> _languagesByVersionSerializer;

        public BackendConnectionManager(SerializerManager serializerManager)
        {
            // Runs before the GetSerializer lookups so whatever it hooks up on the manager is in
            // place when they run.
            BelvoraSerializer.HookupSerializers(serializerManager);

            _SerializerManager = serializerManager;
            _ushortSerializer = _SerializerManager.GetSerializer<ushort>();
            _versionSerializer = _SerializerManager.GetSerializer<SerializableVersion>();
            _dateTimeSerializer = _SerializerManager.GetSerializer<DateTime>();
            _boolSerializer = _SerializerManager.GetSerializer<bool>();
            _languagesByVersionSerializer = _SerializerManager.GetSerializer<Dictionary<SerializableVersion, List<Language>>>();
        }


        #region RPCs
        /// <summary>
        /// A null network logs an error and returns with no listeners hooked and IsInitialized left
        /// false.
        /// </summary>
        public void RegisterRPCs(BifrostNetwork bifrostNetwork, BifrostClient connectionToBackend = null)
        {
            if(bifrostNetwork == null)
            {
                Log.LogError($"Parameter {nameof(bifrostNetwork)} cannot be null or empty!");
                return;
            }

            _yggConnector.RegisterRPCs(bifrostNetwork);
            RegisterYggConnectorListener();

            // A null client keeps any earlier connection instead of clearing it.
            if (connectionToBackend != null)
                _connectionToBackend = connectionToBackend;

            IsInitialized = true;
        }

        /// <summary>
        /// Binds each connector event to the matching handler below; the handlers hand the callback
        /// work to the thread pool so it does not run on the thread that raised the event.
        /// </summary>
        void RegisterYggConnectorListener()
        {
            _yggConnector.OnDownloadLinkResponseAction.Listener.RegisterMasterListener(HandleDownloadLinkResponse);
            _yggConnector.OnSessionUploadFinishedResponseAction.Listener.RegisterMasterListener(HandleSessionUploadFinishedResponse);
            _yggConnector.OnNetworkRequestLocationNameResponseAction.Listener.RegisterMasterListener(HandleNewLocationName);
            _yggConnector.OnNetworkDeactivateLauncherResponseAction.Listener.RegisterMasterListener(HandleDeactivateLauncherResponse);
            _yggConnector.OnNetworkSessionUploadResponseAction.Listener.RegisterMasterListener(HandleSessionUploadResponse);
            _yggConnector.OnNetworkSendLicenseAction.Listener.RegisterMasterListener(HandleNewLicense);
            _yggConnector.OnNetworkReceivedGameDataAction.Listener.RegisterMasterListener(HandleNewGameData);
            _yggConnector.OnNetworkLoginAnswerAction.Listener.RegisterMasterListener(HandleLoginAnswer);
            _yggConnector.LogUploadResponseReceivedAction.Listener.RegisterMasterListener(HandleLogUploadResponse);
            _yggConnector.LogUploadSuccessReceivedAction.Listener.RegisterMasterListener(HandleLogUploadSuccess);

        }

        /// <summary>
        /// Delivers the answer to the callback stored by RequestGameVersionData; without one, the
        /// data is logged and dropped. The callback is not cleared, so later answers reach it too.
        /// </summary>
        void HandleNewGameData(BifrostClient sender, byte[] serializedData)
        {
            if(_gameDataReceivedResponse == null)
            {
                Log.LogError($"[BackendConnectionManager] HandleNewVersionData - Received version data with length {serializedData.Length} " +
                    $"without having a _gameDataReceivedResponse");
                return;
            }

            ThreadPool.QueueUserWorkItem(callBack =>
            {
                // Null or empty data yields an empty list instead of decoding, because
                // GetVersionDataFromBytes starts by reading a 4-byte count at offset 0.
                if (serializedData == null || serializedData.Length == 0)
                    _gameDataReceivedResponse.Invoke(new List<VersionInformation>());
                else
                    _gameDataReceivedResponse.Invoke(VersionInformation.GetVersionDataFromBytes(serializedData,
                        _ushortSerializer, _versionSerializer, _dateTimeSerializer, _languagesByVersionSerializer, _boolSerializer));
            });
        }

        /// <summary>
        /// The error byte is cast to LicenseGenerationError; license bytes are parsed only for
        /// NoError, otherwise the callback gets a null license with the error. The callback field
        /// is not cleared after use.
        /// </summary>
        void HandleNewLicense(BifrostClient sender, byte[] licenseData, byte errorMessageByte)
        {
            Log.LogInfo($"Received new license with error {(LicenseGenerationError)errorMessageByte}");

            LauncherLicense license = null;
            LicenseGenerationError error = (LicenseGenerationError)errorMessageByte;
            if (error == LicenseGenerationError.NoError)
                license = LicenseManager.GetLauncherLicense(_SerializerManager, licenseData);

            ThreadPool.QueueUserWorkItem(callBack =>
            {
                _newLicenseResponse.Invoke(license, error);
            });
        }

        /// <summary>
        /// Looks up the callback registered by UploadSessionData under this id, invokes it, then
        /// removes it so finished uploads do not stay in the dictionary.
        /// </summary>
        void HandleSessionUploadResponse(BifrostClient sender, ulong requestId, bool isSuccessful)
        {
            ThreadPool.QueueUserWorkItem(callBack =>
            {
                _uploadResponseActionByRequestId[requestId].Invoke(isSuccessful);
                _uploadResponseActionByRequestId.TryRemove(requestId, out _);
            });
        }

        /// <summary>
        /// Clears the callback after invoking it, so it answers one DeactivateClient request.
        /// </summary>
        void HandleDeactivateLauncherResponse(BifrostClient sender, bool deactivated)
        {
            ThreadPool.QueueUserWorkItem(callBack =>
            {
                _clientDeactivatedResponse.Invoke(deactivated);
                _clientDeactivatedResponse = null;
            });
        }

        /// <summary>
        /// Blank names are logged and dropped before the callback; the callback then stays set for
        /// a later answer.
        /// </summary>
        void HandleNewLocationName(BifrostClient sender, string locationName)
        {
            if (string.IsNullOrWhiteSpace(locationName))
            {
                Log.LogError($"Parameter {nameof(locationName)} cannot be null or empty!");
                return;
            }

            ThreadPool.QueueUserWorkItem(callBack =>
            {
                _locationNameResponse.Invoke(locationName);
                _locationNameResponse = null;
            });
        }

        /// <summary>
        /// Answers the callback set by SendSessionUploadSuccessMessage once, then clears it.
        /// </summary>
        void HandleSessionUploadFinishedResponse(BifrostClient sender, bool uploadingClosedSuccessfully)
        {
            ThreadPool.QueueUserWorkItem(callBack =>
            {
                _callOnUploadSuccessConfirmed.Invoke(uploadingClosedSuccessfully);
                _callOnUploadSuccessConfirmed = null;
            });
        }

        /// <summary>
        /// Matches the links to the request by id, invokes the callback with the game link, the
        /// hash table link and the version, then removes the entry.
        /// </summary>
        void HandleDownloadLinkResponse(ulong requestId, SerializableVersion gameVersion, string downloadLinkGame, string downloadLinkHashTable)
        {
            Log.LogInfo("[BackendConnection] Received download link response: game link " + downloadLinkGame + ", hashtable link " + downloadLinkHashTable);

            ThreadPool.QueueUserWorkItem(callBack =>
            {
                _downloadLinkActionByRequestId[requestId].Invoke(downloadLinkGame, downloadLinkHashTable, gameVersion);
                _downloadLinkActionByRequestId.TryRemove(requestId, out _);
            });
        }

        void HandleLoginAnswer(BifrostClient sender, ulong requestId, bool isValid, SerializableVersion expectedClientVersion)
        {
            Log.LogInfo($"Received login answer: {isValid}, expected version {expectedClientVersion}");

            // Checks for the id first, so answers for ids with no registered callback are ignored.
            if (_loginAnswerByRequestId.ContainsKey(requestId))
            {
                ThreadPool.QueueUserWorkItem(callBack =>
                {
                    _loginAnswerByRequestId[requestId].Invoke(isValid, expectedClientVersion);
                    _loginAnswerByRequestId.TryRemove(requestId, out _);
                });
            }
        }

        /// <summary>
        /// Forwards to subscribers of LogUploadResponseAction instead of a stored callback.
        /// </summary>
        void HandleLogUploadResponse(bool needsToBeUploaded)
        {
            Log.LogInfo($"[BackendConnectionManager] Received Log upload response with needsToBeUploaded: {needsToBeUploaded}");
            LogUploadResponseAction.BeginInvoke(needsToBeUploaded);
        }

        void HandleLogUploadSuccess(ulong requestId, bool wasUploadSuccessful)
        {
            Log.LogInfo($"[BackendConnectionManager] Received Log upload success message with wasUploadSuccessful: {wasUploadSuccessful} for {requestId}");
            LogUploadSuccessAction.BeginInvoke(requestId, wasUploadSuccessful);
        }

        #endregion

        #region Send data to backend
        /// <summary>
        /// Checks run in order (email, password, connection); if any fails, nothing is registered
        /// and nothing is sent.
        /// </summary>
        public void SendEmailPasswordLogin(string eMail, string password, Action<bool, SerializableVersion> callOnAnswer)
        {
            if (string.IsNullOrWhiteSpace(eMail))
            {
                Log.LogError($"Parameter {nameof(eMail)} cannot be null or empty!");
                return;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                Log.LogError($"Parameter {nameof(password)} cannot be null or empty!");
                return;
            }

            if (_connectionToBackend == null)
            {
                Log.LogError("Cannot try to login with email and password if there is no connection to the backend!");
                return;
            }

            Log.LogInfo("Sending login data to be checked by backend!");
            var requestId = GetFreeRequestId();
            // The callback is stored before the request goes out, so an answer that arrives at
            // once still finds it.
            _loginAnswerByRequestId.TryAdd(requestId, callOnAnswer);
            _yggConnector.SendEmailPasswordLogin(_connectionToBackend, requestId, eMail, password);
        }

        /// <summary>
        /// Same flow as the email login, but only the token is validated before a new id is taken
        /// and the callback stored.
        /// </summary>
        public void SendTokenLogin(byte[] token, Action<bool, SerializableVersion> callOnAnswer)
        {
            if (token == null || token.Length == 0)
            {
                Log.LogError($"Parameter {nameof(token)} cannot be null or empty!");
                return;
            }

            if (_connectionToBackend == null)
            {
                Log.LogError("Cannot try to login with email and password if there is no connection to the backend!");
                return;
            }
            Log.LogInfo("Sending token data to be checked by backend!");

            ulong requestId = GetFreeRequestId();
            _loginAnswerByRequestId.TryAdd(requestId, callOnAnswer);
            _yggConnector.SendTokenLogin(_connectionToBackend, requestId, token);
        }

        /// <summary>
        /// Stores the callback in the single game data slot, replacing any earlier one; this path
        /// does not check for a connection.
        /// </summary>
        public void RequestGameVersionData(byte[] backendToken, Action<List<VersionInformation>> callOnAnswer)
        {
            if (backendToken == null || backendToken.Length == 0)
            {
                Log.LogError($"Parameter {nameof(backendToken)} cannot be null or empty!");
                return;
            }

            _gameDataReceivedResponse = callOnAnswer;
            _yggConnector.SendGameDataRequest(_connectionToBackend, backendToken);
        }

        /// <summary>
        /// The caller supplies the request id, for example from GetFreeRequestId. Either the mail
        /// or the token must be present for authentication, and the session bytes must not be
        /// empty.
        /// </summary>
        public void UploadSessionData(ulong requestId, byte[] token, string loginMail, byte[] serializedBelvoraSession, Action<bool> callOnUploadResponse)
        {
            if (string.IsNullOrWhiteSpace(loginMail))
            {
                if (token == null || token.Length == 0)
                {
                    Log.LogError($"Parameter {nameof(loginMail)} and {nameof(token)} cannot both be null/empty, we need at least one of them for authentication!");
                    return;
                }
            }

            if (serializedBelvoraSession == null || serializedBelvoraSession.Length == 0)
            {
                Log.LogError($"Parameter {nameof(serializedBelvoraSession)} cannot be null or empty!");
                return;
            }

            // Example: 2500 bytes gives 2500 / 1000 = 2 plus 1 for the remainder, so 3 chunks of
            // 1000, 1000 and 500 bytes, numbered 1 to 3; exactly 2000 bytes gives 2 chunks with no
            // remainder.
            int bytesPerChunk = 1000;

            int indexOffset = 0;
            uint currentChunk = 1;
            uint totalChunks = (uint)(serializedBelvoraSession.Length / bytesPerChunk);
            if (serializedBelvoraSession.Length % bytesPerChunk != 0)
                totalChunks++;

            // Registered before any chunk is sent; TryAdd keeps an existing callback if this id is
            // already pending.
            _uploadResponseActionByRequestId.TryAdd(requestId, callOnUploadResponse);
            while (indexOffset < serializedBelvoraSession.Length)
            {
                int bytesLeft = serializedBelvoraSession.Length - indexOffset;
                // Full chunks are copied while at least 1000 bytes remain; the else branch sends
                // the shorter remainder.
                if (bytesLeft >= bytesPerChunk)
                {
                    byte[] chunk = new byte[bytesPerChunk];
                    Array.Copy(serializedBelvoraSession, indexOffset, chunk, 0, bytesPerChunk);
                    Log.LogInfo($"[BackendConnection] Uploading the {bytesPerChunk} bytes starting from index {indexOffset} of session {requestId} to the backend.");
                    _yggConnector.UploadSessionData(_connectionToBackend, requestId, token, loginMail, chunk, currentChunk, totalChunks);
                    indexOffset += bytesPerChunk;
                }
                else
                {
                    byte[] chunk = new byte[bytesLeft];
                    Array.Copy(serializedBelvoraSession, indexOffset, chunk, 0, bytesLeft);
                    Log.LogInfo($"[BackendConnection] Uploading the final {bytesLeft} bytes starting from index {indexOffset} of session {requestId} to the backend.");
                    _yggConnector.UploadSessionData(_connectionToBackend, requestId, token, loginMail, chunk, currentChunk, totalChunks);
                    indexOffset += bytesLeft;
                }

                // Chunk numbers start at 1 and each is sent with totalChunks so the receiver can
                // tell when the last one has arrived.
                currentChunk++;
            }

            // Only means every chunk was handed to the connector; the result arrives later through
            // HandleSessionUploadResponse.
            Log.LogInfo($"[BackendConnection] Uploading session {requestId} to the backend should be done now.");
        }

        /// <summary>
        /// Always sends true as the finished flag; the answer goes to the single slot that
        /// HandleSessionUploadFinishedResponse clears after use.
        /// </summary>
        public void SendSessionUploadSuccessMessage(byte[] token, string loginMail, Action<bool> callOnUploadSuccessConfirmed)
        {
            if (string.IsNullOrWhiteSpace(loginMail))
            {
                if (token == null || token.Length == 0)
                {
                    Log.LogError($"Parameter {nameof(loginMail)} and {nameof(token)} cannot both be null/empty, we need at least one of them for authentication!");
                    return;
                }
            }

            _callOnUploadSuccessConfirmed = callOnUploadSuccessConfirmed;
            _yggConnector.SendSessionUploadFinished(_connectionToBackend, token, loginMail, true);
        }

        /// <summary>
        /// Virtual, and GetNewLicense calls it through this, so an override also changes that path.
        /// The hardware UID and randomized launcher id are fetched fresh on each call.
        /// </summary>
        public virtual void RequestNewLicense(string pcName, byte[] lastToken, string loginMail, Action<LauncherLicense, LicenseGenerationError> callOnNewLicense)
        {
            if (string.IsNullOrWhiteSpace(loginMail))
            {
                if (lastToken == null || lastToken.Length == 0)
                {
                    Log.LogError($"Parameter {nameof(loginMail)} and {nameof(lastToken)} cannot both be null/empty, we need at least one of them for authentication!");
                    return;
                }
            }

            Log.LogInfo("[BackendConnection] requesting a new license");

            _newLicenseResponse = callOnNewLicense;
            _yggConnector.SendLicenseRequest(_connectionToBackend, LicenseManager.GetHardwareUID(), LicenseManager.GetRandomizedLauncherID(), lastToken, loginMail, pcName);
        }

        /// <summary>
        /// Stores the callback in the single deactivation slot, replacing any earlier one, before
        /// sending the request.
        /// </summary>
        public void DeactivateClient(byte[] token, Action<bool> callOnLauncherDeactivated)
        {
            if (token == null || token.Length == 0)
            {
                Log.LogError($"Parameter {nameof(token)} cannot be null or empty!");
                return;
            }

            _clientDeactivatedResponse = callOnLauncherDeactivated;
            _yggConnector.SendDeactivateLauncherRequest(_connectionToBackend, token);
        }

        /// <summary>
        /// Stores the callback in the single location name slot, replacing any earlier one, before
        /// sending the request.
        /// </summary>
        public void GetLocationName(byte[] token, Action<string> callOnLocationResponse)
        {
            if (token == null || token.Length == 0)
            {
                Log.LogError($"Parameter {nameof(token)} cannot be null or empty!");
                return;
            }

            _locationNameResponse = callOnLocationResponse;
            _yggConnector.SendLocationNameRequest(_connectionToBackend, token);
        }
        #endregion

        #region Utility Functions
        /// <summary>
        /// The write lock makes reading and incrementing the counter one step for callers sharing
        /// this instance's lock.
        /// </summary>
        public ulong GetFreeRequestId()
        {
            return _requestIdLock.ExecuteWithWriteLock(() =>
            {
                ulong requestId = _NextRequestId;
                _NextRequestId++;
                return requestId;
            });
        }

        /// <summary>
        /// No validation here; the callback is stored under a fresh id before the request is sent.
        /// </summary>
        public void GetDownloadLinksAndVersion(byte[] token, string loginMail, GameType game, DlcType dlcType, Action<string, string, SerializableVersion> callOnLinksReceived)
        {
            ulong requestId = GetFreeRequestId();
            _downloadLinkActionByRequestId.TryAdd(requestId, callOnLinksReceived);
            _yggConnector.SendDownloadLinkRequest(_connectionToBackend, requestId, token, loginMail, game, (byte)dlcType);
        }

        public void SendHandshakeSuccess()
        {
            _yggConnector.SendHandshakeSuccess();
        }

        /// <summary>
        /// Needs the mail or the token, like the other authenticated calls; this message goes out
        /// without passing a connection.
        /// </summary>
        public void SendClientClosingMessage(byte[] backendToken, string loginMail)
        {
            if (string.IsNullOrWhiteSpace(loginMail))
            {
                if (backendToken == null || backendToken.Length == 0)
                {
                    Log.LogError($"Parameter {nameof(loginMail)} and {nameof(backendToken)} cannot both be null/empty, we need at least one of them for authentication!");
                    return;
                }
            }

            _yggConnector.SendLauncherClosedMessage(backendToken, loginMail);
        }

        /// <summary>
        /// Wraps the caller's callback to log the answer first; if RequestNewLicense rejects its
        /// arguments, the callback never runs.
        /// </summary>
        public void GetNewLicense(string pcName, byte[] oldToken, string loginMail, Action<LauncherLicense, LicenseGenerationError> handleNewLicense)
        {
            Log.LogInfo($"[BackendConnectionManager] Requesting new license");

            this.RequestNewLicense(pcName, oldToken, loginMail, (LauncherLicense license, LicenseGenerationError error) =>
            {
                Log.LogInfo($"[UploadManager] license response with error {error} received");
                handleNewLicense.Invoke(license, error);
            });
        }

        public void SendLogsReadyForUploadMessage(byte[] loginToken, string loginMail)
        {
            _yggConnector.SendLogsReadyForUploadMessage(loginToken, loginMail);
        }

        /// <summary>
        /// Virtual pass-through; each chunk goes straight to the connector with its number and
        /// total.
        /// </summary>
        public virtual void SendLogChunk(ulong requestId, string formattedStartTime, byte[] loginToken, string loginMail, byte[] logChunk, uint chunkNumber, uint totalChunks)
        {
            _yggConnector.SendLogChunk(requestId, formattedStartTime, loginToken, loginMail, logChunk, chunkNumber, totalChunks);
        }

        #endregion
    }
}
