/*
 * Binds a fixed set of Bifrost RPC messages to local handlers and exposes each message as a pair:
 * a public action raised on receipt and a public method that sends it. RegisterRPCs hooks up the
 * Belvora serializers, then builds every BifrostRPC field against the given network, tying each
 * one to a private receiver. A receiver only forwards its arguments to the matching
 * RegistrableAction through BeginInvoke, so all handling logic lives in whoever registers on those
 * actions. The send methods read the same fields, so RegisterRPCs must run before any of them;
 * until then the fields are null and a send call throws NullReferenceException.
 */
using ZalvaNor.Bifrost;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.Serialization;

namespace ZalvaNor.YggBifrost.Networking
{
    /// <summary>
    /// One instance can serve both ends of an exchange, because each request and each reply has
    /// both a receiver that raises an action and a method that sends it.
    /// </summary>
    public class YggConnector
    {

        #region Properties

        #region Actions

        /// <summary>
        /// Raised with the client that sent the parameterless handshake message;
        /// SendHandshakeSuccess is the sending side and targets the master client.
        /// </summary>
        public RegistrableAction<BifrostClient> OnHandshakeSuccessAction { get; } = new RegistrableAction<BifrostClient>();

        /// <summary>
        /// Unlike most actions here, this one does not carry the sending client: the receiver drops
        /// it and passes only the request id, version and the two link strings.
        /// </summary>
        public RegistrableAction<ulong, SerializableVersion, string, string> OnDownloadLinkResponseAction { get; } = new RegistrableAction<ulong, SerializableVersion, string, string>();

        /// <summary>
        /// Carries the same arguments that SendDownloadLinkRequest sends, in the same order, plus
        /// the client that sent them so a listener can answer through SendDownloadLink.
        /// </summary>
        public RegistrableAction<BifrostClient, ulong, byte[], string, GameType, byte> OnDownloadLinkRequestAction { get; } = new RegistrableAction<BifrostClient, ulong, byte[], string, GameType, byte>();

        /// <summary>
        /// A listener answers a token or email/password login with SendLoginAnswer, passing the
        /// request id through unchanged so the requester can match the answer to its request.
        /// </summary>
        public RegistrableAction<BifrostClient, ulong, byte[]> OnNetworkTokenLoginAction { get; } = new RegistrableAction<BifrostClient, ulong, byte[]>();

        public RegistrableAction<BifrostClient, ulong, bool, SerializableVersion> OnNetworkLoginAnswerAction { get; } = new RegistrableAction<BifrostClient, ulong, bool, SerializableVersion>();

        public RegistrableAction<BifrostClient, byte[], string> OnLauncherClosedAction { get; } = new RegistrableAction<BifrostClient, byte[], string>();

        /// <summary>
        /// The bool is the uploader's own report of whether its upload succeeded; the reply goes
        /// back through SendSessionUploadFinishedResponse and raises the next action on the
        /// uploader.
        /// </summary>
        public RegistrableAction<BifrostClient, byte[], string, bool> OnSessionUploadFinishedAction { get; } = new RegistrableAction<BifrostClient, byte[], string, bool>();

        public RegistrableAction<BifrostClient, bool> OnSessionUploadFinishedResponseAction { get; } = new RegistrableAction<BifrostClient, bool>();

        /// <summary>
        /// Deactivation and location name each use a request carrying only a token and a
        /// single-value reply, one action for each direction.
        /// </summary>
        public RegistrableAction<BifrostClient, byte[]> OnNetworkDeactivateLauncherAction { get; } = new RegistrableAction<BifrostClient, byte[]>();

        public RegistrableAction<BifrostClient, string> OnNetworkRequestLocationNameResponseAction { get; } = new RegistrableAction<BifrostClient, string>();

        public RegistrableAction<BifrostClient, byte[]> OnNetworkRequestLocationNameAction { get; } = new RegistrableAction<BifrostClient, byte[]>();

        public RegistrableAction<BifrostClient, ulong, bool> OnNetworkSessionUploadResponseAction { get; } = new RegistrableAction<BifrostClient, ulong, bool>();

        public RegistrableAction<BifrostClient, bool> OnNetworkDeactivateLauncherResponseAction { get; } = new RegistrableAction<BifrostClient, bool>();

        /// <summary>
        /// Raised once per received chunk; the two uint values are the chunk's number and the total
        /// chunk count, so a listener must gather chunks itself until the set is complete.
        /// </summary>
        public RegistrableAction<BifrostClient, ulong, byte[], string, byte[], uint, uint> OnNetworkUploadSessionDataAction { get; } = new RegistrableAction<BifrostClient, ulong, byte[], string, byte[], uint, uint>();

        /// <summary>
        /// The trailing byte travels with the license data in the same message; its values are not
        /// interpreted anywhere in this class.
        /// </summary>
        public RegistrableAction<BifrostClient, byte[], byte> OnNetworkSendLicenseAction { get; } = new RegistrableAction<BifrostClient, byte[], byte>();

        public RegistrableAction<BifrostClient, byte[], byte[], byte[], string, string> OnNetworkRequestNewLicenseAction { get; } = new RegistrableAction<BifrostClient, byte[], byte[], byte[], string, string>();

        /// <summary>
        /// Older form of the chunked upload that marks chunk boundaries with first and last flags
        /// instead of a chunk number and total; both forms are registered, so either message can
        /// arrive.
        /// </summary>
        public RegistrableAction<BifrostClient, ulong, byte[], string, byte[], bool, bool> OnNetworkUploadSessionDataOldAction { get; } = new RegistrableAction<BifrostClient, ulong, byte[], string, byte[], bool, bool>();

        /// <summary>
        /// Raised by OnNetworkVersionDataRequestReceived, which _rpcGameDataRequest calls; the
        /// companion action below is raised by OnNetworkSendVersionData through
        /// _rpcGameDataResponse.
        /// </summary>
        public RegistrableAction<BifrostClient, byte[]> OnNetworkGameDataRequestReceivedAction { get; } = new RegistrableAction<BifrostClient, byte[]>();

        public RegistrableAction<BifrostClient, byte[]> OnNetworkReceivedGameDataAction { get; } = new RegistrableAction<BifrostClient, byte[]>();

        /// <summary>
        /// Receives the email and password as plain string arguments exactly as
        /// SendEmailPasswordLogin passed them.
        /// </summary>
        public RegistrableAction<BifrostClient, ulong, string, string> OnNetworkValidateEmailPasswordLoginAction { get; } = new RegistrableAction<BifrostClient, ulong, string, string>();

        #endregion Actions

        /// <summary>
        /// Every BifrostRPC field below is assigned only in RegisterRPCs; each one's generic
        /// arguments must match its receiver's parameters after the leading BifrostClient.
        /// </summary>
        private BifrostRPC<ulong, string, string> _rpcEmailPasswordLogin;
        private BifrostRPC<ulong, byte[]> _rpcTokenLogin;
        private BifrostRPC<ulong, bool, SerializableVersion> _rpcLoginAnswer;

        /// <summary>
        /// The request carries a token and the response carries serialized data, both as byte
        /// arrays; the data itself is neither built nor read here.
        /// </summary>
        private BifrostRPC<byte[]> _rpcGameDataRequest;
        private BifrostRPC<byte[]> _rpcGameDataResponse;

        private BifrostRPC<byte[], byte[], byte[], string, string> _rpcRequestLicense;
        private BifrostRPC<byte[], byte> _rpcSendLicense;

        private BifrostRPC<byte[]> _rpcDeactivateLauncher;
        private BifrostRPC<bool> _rpcDeactivateLauncherResponse;

        private BifrostRPC<byte[]> _rpcRequestLocationName;
        private BifrostRPC<string> _rpcRequestLocationNameResponse;

        /// <summary>
        /// The five upload fields are protected rather than private, so derived classes can send or
        /// replace these messages directly without going through the public methods.
        /// </summary>
        protected BifrostRPC<ulong, byte[], string, byte[], bool, bool> _RPCUploadSessionDataOld;
        protected BifrostRPC<ulong, byte[], string, byte[], uint, uint> _RPCUploadSessionData;
        protected BifrostRPC<ulong, bool> _RPCSessionUploadResponse;

        protected BifrostRPC<byte[], string, bool> _RPCSessionUploadFinished;
        protected BifrostRPC<bool> _RPCSessionUploadFinishedResponse;

        private BifrostRPC<ulong, byte[], string, GameType, byte> _rpcDownloadLinkRequest;
        private BifrostRPC<ulong, SerializableVersion, string, string> _rpcDownloadLinkResponse;

        /// <summary>
        /// Non-generic RPC: the handshake message carries no payload, only the fact that it was
        /// sent.
        /// </summary>
        private BifrostRPC _rpcSendHandshakeSuccess;
        private BifrostRPC<byte[], string> _rpcLauncherClosedMessage;

        /// <summary>
        /// Log upload runs in four steps: ready notice, a granted or refused answer, chunked log
        /// data, and a per-request success report.
        /// </summary>
        private BifrostRPC<byte[], string> _rpcLogsReadyForUpload;
        private BifrostRPC<bool> _rpcLogUploadResponse;
        private BifrostRPC<ulong, string, byte[], string, byte[], uint, uint> _rpcUploadLogChunk;
        private BifrostRPC<ulong, bool> _rpcLogUploadSuccess;

        /// <summary>
        /// Static, so every instance shares this single version value; it is not passed to any RPC
        /// in this class.
        /// </summary>
        public static SerializableVersion YggBifrostVersion = new SerializableVersion(0, 1, 1, true);
        
        /// <summary>
        /// The four log actions are declared after the RPC fields and do not use the OnNetwork
        /// prefix, but they behave the same as the actions above.
        /// </summary>
        public RegistrableAction<ulong, bool> LogUploadSuccessReceivedAction { get; } = new RegistrableAction<ulong, bool>();

        public RegistrableAction<BifrostClient, ulong, string, byte[], string, byte[], uint, uint> LogChunkReceivedAction { get; } = new RegistrableAction<BifrostClient, ulong, string, byte[], string, byte[], uint, uint>();

        /// <summary>
        /// Carries only the grant flag; the sending client is dropped by
        /// OnLogUploadResponseReceived.
        /// </summary>
        public RegistrableAction<bool> LogUploadResponseReceivedAction { get; } = new RegistrableAction<bool>();

        public RegistrableAction<BifrostClient, byte[], string> LogsReadyForUploadReceivedAction { get; } = new RegistrableAction<BifrostClient, byte[], string>();

        #endregion Properties

        /// <summary>
        /// Builds every RPC against the given network and must run once before any send method is
        /// called; a second call replaces all fields with new BifrostRPC objects.
        /// </summary>
        public void RegisterRPCs(BifrostNetwork bifrostNetwork)
        {
            // Runs before any RPC is built, so whatever it registers on the world's serializer
            // manager is in place when the RPC objects are created.
            BelvoraSerializer.HookupSerializers(bifrostNetwork.BifrostWorld.SerializerManager);

            _rpcEmailPasswordLogin = new BifrostRPC<ulong, string, string>(bifrostNetwork, OnNetworkValidateEmailPasswordLogin);
            _rpcLoginAnswer = new BifrostRPC<ulong, bool, SerializableVersion>(bifrostNetwork, OnNetworkLoginAnswer);
            _rpcTokenLogin = new BifrostRPC<ulong, byte[]>(bifrostNetwork, OnNetworkTokenLogin);
            // The naming crosses over here: the field called GameDataResponse goes to
            // OnNetworkSendVersionData, and GameDataRequest goes to
            // OnNetworkVersionDataRequestReceived.
            _rpcGameDataResponse = new BifrostRPC<byte[]>(bifrostNetwork, OnNetworkSendVersionData);
            _rpcGameDataRequest = new BifrostRPC<byte[]>(bifrostNetwork, OnNetworkVersionDataRequestReceived);
            _rpcRequestLicense = new BifrostRPC<byte[], byte[], byte[], string, string>(bifrostNetwork, OnNetworkRequestNewLicense);
            // The old and new upload forms each get their own RPC and receiver, so a sender can
            // choose either variant.
            _RPCUploadSessionDataOld = new BifrostRPC<ulong, byte[], string, byte[], bool, bool>(bifrostNetwork, OnNetworkUploadSessionDataOld);
            _RPCUploadSessionData = new BifrostRPC<ulong, byte[], string, byte[], uint, uint>(bifrostNetwork, OnNetworkUploadSessionData);
            _RPCSessionUploadResponse = new BifrostRPC<ulong, bool>(bifrostNetwork, OnNetworkSessionUploadResponse);
            _RPCSessionUploadFinished = new BifrostRPC<byte[], string, bool>(bifrostNetwork, OnSessionUploadFinished);
            _RPCSessionUploadFinishedResponse = new BifrostRPC<bool>(bifrostNetwork, OnSessionUploadFinishedResponse);

            _rpcDownloadLinkRequest = new BifrostRPC<ulong, byte[], string, GameType, byte>(bifrostNetwork, OnDownloadLinkRequest);
            _rpcDownloadLinkResponse = new BifrostRPC<ulong, SerializableVersion, string, string>(bifrostNetwork, OnDownloadLinkResponse);
            // Uses the non-generic constructor to match the parameterless message and a receiver
            // that takes only the sender.
            _rpcSendHandshakeSuccess = new BifrostRPC(bifrostNetwork, OnHandshakeSuccess);
            _rpcLauncherClosedMessage = new BifrostRPC<byte[], string>(bifrostNetwork, OnLauncherClosed);
            _rpcSendLicense = new BifrostRPC<byte[], byte>(bifrostNetwork, OnNetworkSendLicense);


            _rpcDeactivateLauncher = new BifrostRPC<byte[]>(bifrostNetwork, OnNetworkDeactivateLauncher);
            _rpcDeactivateLauncherResponse = new BifrostRPC<bool>(bifrostNetwork, OnNetworkDeactivateLauncherResponse);

            _rpcRequestLocationName = new BifrostRPC<byte[]>(bifrostNetwork, OnNetworkRequestLocationName);
            _rpcRequestLocationNameResponse = new BifrostRPC<string>(bifrostNetwork, OnNetworkRequestLocationNameResponse);

            // The log RPCs are built last, after all session, license and download RPCs.
            _rpcLogsReadyForUpload = new BifrostRPC<byte[], string>(bifrostNetwork, OnLogsReadyForUploadReceived);
            _rpcLogUploadResponse = new BifrostRPC<bool>(bifrostNetwork, OnLogUploadResponseReceived);
            _rpcUploadLogChunk = new BifrostRPC<ulong, string, byte[], string, byte[], uint, uint>(bifrostNetwork, OnLogChunkReceived);
            _rpcLogUploadSuccess = new BifrostRPC<ulong, bool>(bifrostNetwork, OnLogUploadSuccessReceived);
        }

        #region Receivers

        /// <summary>
        /// Each receiver is private, called by the network layer through its BifrostRPC, and does
        /// nothing but raise its action with the arguments it was given.
        /// </summary>
        [RPC(BifrostMessage.YggHandshakeSuccess)]
        private void OnHandshakeSuccess(BifrostClient sender)
        {
            OnHandshakeSuccessAction.BeginInvoke(sender);
        }

        /// <summary>
        /// The sender argument is accepted to fit the RPC signature but is not forwarded to
        /// listeners.
        /// </summary>
        [RPC(BifrostMessage.YggDownloadLinkResponse)]
        private void OnDownloadLinkResponse(BifrostClient sender, ulong requestId, SerializableVersion gameVersion, string downloadLinkGame, string downloadLinkHashTable)
        {
            OnDownloadLinkResponseAction.BeginInvoke(requestId, gameVersion, downloadLinkGame, downloadLinkHashTable);
        }

        [RPC(BifrostMessage.YggDownloadLinkRequest)]
        private void OnDownloadLinkRequest(BifrostClient sender, ulong requestId, byte[] token, string loginMail, GameType game, byte dlcType)
        {
            OnDownloadLinkRequestAction.BeginInvoke(sender, requestId, token, loginMail, game, dlcType);
        }

        [RPC(BifrostMessage.YggFinishedSessionUploadMessage)]
        private void OnSessionUploadFinished(BifrostClient sender, byte[] token, string loginMail, bool uploadSuccessful)
        {
            OnSessionUploadFinishedAction.BeginInvoke(sender, token, loginMail, uploadSuccessful);
        }

        [RPC(BifrostMessage.YggFinishedSessionUploadResponse)]
        private void OnSessionUploadFinishedResponse(BifrostClient sender, bool uploadingClosedSuccessfully)
        {
            OnSessionUploadFinishedResponseAction.BeginInvoke(sender, uploadingClosedSuccessfully);
        }

        /// <summary>
        /// This attribute and the others without an argument pass no BifrostMessage value, unlike
        /// the receivers that name one.
        /// </summary>
        [RPC]
        private void OnNetworkRequestLocationName(BifrostClient sender, byte[] token)
        {
            OnNetworkRequestLocationNameAction.BeginInvoke(sender, token);
        }

        [RPC]
        private void OnNetworkRequestLocationNameResponse(BifrostClient sender, string locationName)
        {
            OnNetworkRequestLocationNameResponseAction.BeginInvoke(sender, locationName);
        }

        [RPC]
        private void OnNetworkDeactivateLauncher(BifrostClient sender, byte[] token)
        {
            OnNetworkDeactivateLauncherAction.BeginInvoke(sender, token);
        }

        [RPC]
        private void OnNetworkDeactivateLauncherResponse(BifrostClient sender, bool deactivated)
        {
            OnNetworkDeactivateLauncherResponseAction.BeginInvoke(sender, deactivated);
        }

        [RPC(BifrostMessage.YggSessionUploadResponse)]
        private void OnNetworkSessionUploadResponse(BifrostClient sender, ulong requestId, bool isSuccessful)
        {
            OnNetworkSessionUploadResponseAction.BeginInvoke(sender, requestId, isSuccessful);
        }

        /// <summary>
        /// Forwards chunk number and total unchanged; no bounds check is made, so a chunk number at
        /// or past the total still reaches listeners.
        /// </summary>
        [RPC(BifrostMessage.YggUploadSessionDataChunk)]
        private void OnNetworkUploadSessionData(BifrostClient sender, ulong requestId, byte[] token, string loginMail, byte[] sessionDataChunk, uint currentChunkNumber, uint numberOfChunks)
        {
            OnNetworkUploadSessionDataAction.BeginInvoke(sender, requestId, token, loginMail, sessionDataChunk, currentChunkNumber, numberOfChunks);
        }
        /// <summary>
        /// Carries the same fields as the newer chunk message, but with two flags: a one-chunk
        /// upload would set both isFirstChunk and isLastChunk to true.
        /// </summary>
        [RPC(BifrostMessage.YggUploadSessionData)]
        private void OnNetworkUploadSessionDataOld(BifrostClient sender, ulong requestId, byte[] token, string loginMail, byte[] sessionDataChunk, bool isFirstChunk, bool isLastChunk)
        {
            OnNetworkUploadSessionDataOldAction.BeginInvoke(sender, requestId, token, loginMail, sessionDataChunk, isFirstChunk, isLastChunk);
        }

        [RPC]
        private void OnNetworkRequestNewLicense(BifrostClient sender, byte[] hardwareToken, byte[] randomizedLauncherId, byte[] lastToken, string loginMail, string launcherPcName)
        {
            OnNetworkRequestNewLicenseAction.BeginInvoke(sender, hardwareToken, randomizedLauncherId, lastToken, loginMail, launcherPcName);
        }

        [RPC]
        private void OnNetworkSendLicense(BifrostClient sender, byte[] licenseData, byte errorMessageByte)
        {
            OnNetworkSendLicenseAction.BeginInvoke(sender, licenseData, errorMessageByte);
        }

        [RPC]
        private void OnNetworkVersionDataRequestReceived(BifrostClient sender, byte[] token)
        {
            // Raised with the requester and its token; a listener replies through SendGameData to
            // the same client.
            OnNetworkGameDataRequestReceivedAction.BeginInvoke(sender, token);            
        }

        [RPC]
        private void OnNetworkSendVersionData(BifrostClient sender, byte[] serializedData)
        {
            OnNetworkReceivedGameDataAction.BeginInvoke(sender, serializedData);
        }

        /// <summary>
        /// The request id is forwarded so the later SendLoginAnswer can echo it back.
        /// </summary>
        [RPC(BifrostMessage.YggEmailPasswordLoginRequest)]
        private void OnNetworkValidateEmailPasswordLogin(BifrostClient sender, ulong requestId, string eMail, string password)
        {
            OnNetworkValidateEmailPasswordLoginAction.BeginInvoke(sender, requestId, eMail, password);
        }

        [RPC(BifrostMessage.YggTokenLoginRequest)]
        private void OnNetworkTokenLogin(BifrostClient sender, ulong requestId, byte[] token)
        {
            OnNetworkTokenLoginAction.BeginInvoke(sender, requestId, token);
        }

        /// <summary>
        /// Has no access modifier, so it is private by default like the receivers marked private.
        /// </summary>
        [RPC(BifrostMessage.YggLoginResponse)]
        void OnNetworkLoginAnswer(BifrostClient sender, ulong requestId, bool isValid, SerializableVersion expectedLauncherVersion)
        {
            OnNetworkLoginAnswerAction.BeginInvoke(sender, requestId, isValid, expectedLauncherVersion);
        }

        [RPC]
        void OnLauncherClosed(BifrostClient sender, byte[] backendToken, string loginMail)
        {
            OnLauncherClosedAction.BeginInvoke(sender, backendToken, loginMail);
        }

        [RPC(BifrostMessage.YggLogsReadyForUpload)]
        private void OnLogsReadyForUploadReceived(BifrostClient sender, byte[] loginToken, string loginMail)
        {
            LogsReadyForUploadReceivedAction.BeginInvoke(sender, loginToken, loginMail);
        }

        /// <summary>
        /// The sending client is dropped, leaving listeners with only the grant flag.
        /// </summary>
        [RPC(BifrostMessage.YggLogUploadResponse)]
        private void OnLogUploadResponseReceived(BifrostClient sender, bool shouldLogBeUploaded)
        {
            LogUploadResponseReceivedAction.BeginInvoke(shouldLogBeUploaded);
        }

        /// <summary>
        /// Forwards the start time string as received; nothing here parses or checks it.
        /// </summary>
        [RPC(BifrostMessage.YggUploadLogChunk)]
        private void OnLogChunkReceived(BifrostClient sender, ulong requestId, string formattedStartTime, byte[] loginToken, string loginMail, byte[] logChunk, uint chunkNumber, uint totalChunks)
        {
            LogChunkReceivedAction.BeginInvoke(sender, requestId, formattedStartTime, loginToken, loginMail, logChunk, chunkNumber, totalChunks);
        }

        /// <summary>
        /// Like the upload response, the sender is dropped and listeners get only the request id
        /// and result.
        /// </summary>
        [RPC(BifrostMessage.YggLogUploadSuccess)]
        private void OnLogUploadSuccessReceived(BifrostClient sender, ulong requestId, bool wasSuccess)
        {
            LogUploadSuccessReceivedAction.BeginInvoke(requestId, wasSuccess);
        }
        #endregion Receivers


        #region Senders

        /// <summary>
        /// In the reply methods the parameter named sender is the client that sent the original
        /// request, which now receives the answer.
        /// </summary>
        public void SendDeactivateLauncherResponse(BifrostClient sender, bool deactivatedSuccessfully)
        {
            _rpcDeactivateLauncherResponse.SendToClient(sender, deactivatedSuccessfully);
        }

        public void SendLocationName(BifrostClient sender, string locationName)
        {
            _rpcRequestLocationNameResponse.SendToClient(sender, locationName);
        }

        public void SendDownloadLink(BifrostClient sender, ulong requestId, SerializableVersion downloadVersion, string gameUrl, string hashTableUrl)
        {
            _rpcDownloadLinkResponse.SendToClient(sender, requestId, downloadVersion, gameUrl, hashTableUrl);
        }

        public void SendSessionUploadFinishedResponse(BifrostClient sender, bool uploadSuccess)
        {
            _RPCSessionUploadFinishedResponse.SendToClient(sender, uploadSuccess);
        }

        /// <summary>
        /// Passes the expected launcher version with the verdict, so the receiver learns both
        /// whether the login was accepted and which version was expected.
        /// </summary>
        public void SendLoginAnswer(BifrostClient sender, ulong requestId, bool isValid, SerializableVersion expectedLauncherVersion)
        {
            _rpcLoginAnswer.SendToClient(sender, requestId, isValid, expectedLauncherVersion);
        }

        /// <summary>
        /// Requests use SendToClient with a given connection, in contrast to the handful of methods
        /// below that always target the master client.
        /// </summary>
        public void SendEmailPasswordLogin(BifrostClient receiver, ulong requestId, string eMail, string password)
        {
            _rpcEmailPasswordLogin.SendToClient(receiver, requestId, eMail, password);
        }

        /// <summary>
        /// The request id is taken as an in parameter, a read-only reference; it is then passed by
        /// value to SendToClient.
        /// </summary>
        public void SendTokenLogin(BifrostClient receiver, in ulong requestId, byte[] token)
        {
            _rpcTokenLogin.SendToClient(receiver, requestId, token);
        }

        public void SendGameDataRequest(BifrostClient receiver, byte[] backendToken)
        {
            _rpcGameDataRequest.SendToClient(receiver, backendToken);
        }

        /// <summary>
        /// Kept beside UploadSessionData so both chunk message forms stay available; the caller
        /// decides how to split data and set the flags.
        /// </summary>
        public void UploadSessionDataOld(BifrostClient connectionToBackend, ulong requestId, byte[] token, string loginMail, byte[] dataChunk, bool isFirstChunk, bool isLastChunk)
        {
            _RPCUploadSessionDataOld.SendToClient(connectionToBackend, requestId, token, loginMail, dataChunk, isFirstChunk, isLastChunk);
        }

        /// <summary>
        /// Sends one chunk per call; a caller splitting 10 chunks sends chunk numbers with
        /// numberOfChunksNeeded fixed at 10 on every call.
        /// </summary>
        public void UploadSessionData(BifrostClient connectionToBackend, ulong requestId, byte[] token, string loginMail, byte[] dataChunk, uint chunkNumber, uint numberOfChunksNeeded)
        {
            _RPCUploadSessionData.SendToClient(connectionToBackend, requestId, token, loginMail, dataChunk, chunkNumber, numberOfChunksNeeded);
        }

        public void SendSessionUploadFinished(BifrostClient connectionToBackend, byte[] token, string loginMail, bool uploadSuccessful)
        {
            _RPCSessionUploadFinished.SendToClient(connectionToBackend, token, loginMail, uploadSuccessful);
        }

        public void SendLicenseRequest(BifrostClient connectionToBackend, byte[] hardwareUID, byte[] randomizedLauncherID, byte[] lastToken, string loginMail, string pcName)
        {
            _rpcRequestLicense.SendToClient(connectionToBackend, hardwareUID, randomizedLauncherID, lastToken, loginMail, pcName);
        }

        public void SendDeactivateLauncherRequest(BifrostClient connectionToBackend, byte[] token)
        {
            _rpcDeactivateLauncher.SendToClient(connectionToBackend, token);
        }

        public void SendLocationNameRequest(BifrostClient connectionToBackend, byte[] token)
        {
            _rpcRequestLocationName.SendToClient(connectionToBackend, token);
        }

        public void SendDownloadLinkRequest(BifrostClient connectionToBackend, ulong requestId, byte[] token, string loginMail, GameType game, byte dlcType)
        {
            _rpcDownloadLinkRequest.SendToClient(connectionToBackend, requestId, token, loginMail, game, dlcType);
        }

        /// <summary>
        /// Takes no receiver because SendToMasterClient picks the target; the same holds for the
        /// launcher-closed, logs-ready and log-chunk senders.
        /// </summary>
        public void SendHandshakeSuccess()
        {
            _rpcSendHandshakeSuccess.SendToMasterClient();
        }

        public void SendLauncherClosedMessage(byte[] backendToken, string loginMail)
        {
            _rpcLauncherClosedMessage.SendToMasterClient(backendToken, loginMail);
        }

        /// <summary>
        /// Reply to a game data request, raising OnNetworkReceivedGameDataAction on the requester.
        /// </summary>
        public void SendGameData(BifrostClient sender, byte[] versionData)
        {
            _rpcGameDataResponse.SendToClient(sender, versionData);
        }

        public void SendSessionUploadResponse(BifrostClient sender, ulong requestId, bool uploadSuccess)
        {
            _RPCSessionUploadResponse.SendToClient(sender, requestId, uploadSuccess);
        }

        public void SendLicenseData(BifrostClient sender, byte[] licenseData, byte errorMessage)
        {
            _rpcSendLicense.SendToClient(sender, licenseData, errorMessage);
        }

        /// <summary>
        /// Opens the log upload exchange; the master client answers through SendLogUploadResponse.
        /// </summary>
        public void SendLogsReadyForUploadMessage(byte[] loginToken, string loginMail)
        {
            _rpcLogsReadyForUpload.SendToMasterClient(loginToken, loginMail);
        }

        /// <summary>
        /// Like the session upload, the log is sent one chunk per call, with chunk number and total
        /// passed unchanged to the master client.
        /// </summary>
        public void SendLogChunk(ulong requestId, string formattedStartTime, byte[] loginToken, string loginMail, byte[] logChunk, uint chunkNumber, uint totalChunks)
        {
            _rpcUploadLogChunk.SendToMasterClient(requestId, formattedStartTime, loginToken, loginMail, logChunk, chunkNumber, totalChunks);
        }

        /// <summary>
        /// Logs the decision before sending it, so the log entry appears even if the send itself
        /// fails; the sender is written through string interpolation.
        /// </summary>
        public void SendLogUploadResponse(BifrostClient sender, bool uploadRequestGranted)
        {
            Log.LogInfo($"[{nameof(YggConnector)}] Informing {sender} that it {(uploadRequestGranted ? "is" : "is not")} allowed to upload its logs");
            _rpcLogUploadResponse.SendToClient(sender, uploadRequestGranted);

        }

        /// <summary>
        /// Ends the log exchange for one request id; the bool picks between was and was not in the
        /// log text before the result is sent back.
        /// </summary>
        public void SendLogUploadSuccessMessage(BifrostClient sender, ulong requestId, bool wasUploadSuccessful)
        {
            Log.LogInfo($"[{nameof(YggConnector)}] Informing {sender} that its log with ID {requestId}" +
                $" {(wasUploadSuccessful ? "was" : "was not")} successfully uploaded to the backend");
            _rpcLogUploadSuccess.SendToClient(sender, requestId, wasUploadSuccessful);
        }
        #endregion Senders
    }
}
