using System.Collections.Generic;
using ZalvaNor.Bifrost;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using BifrostClient = ZalvaNor.Bifrost.BifrostClient;


namespace ZalvaNor.LauncherCore.Networking {
    /// <summary>
    /// Message layer shared by the master launcher and the client launchers. Each side registers
    /// handlers on the public actions and calls only the Send methods meant for its role; incoming
    /// RPCs are forwarded to the matching action unchanged, with the sending client first.
    /// </summary>
    public class LauncherConnector {
        /// <summary>
        /// Every RPC field stays null until RegisterRPCs runs, so calling a Send method before then
        /// throws a NullReferenceException.
        /// </summary>
        private BifrostRPC<SerializableVersion, string> _rpcStartHandshake;

        private BifrostRPC<GameType> _rpcGetGameVersion;

        private BifrostRPC<GameType, SerializableVersion> _rpcReportGameVersion;
        private BifrostRPC<GameType, SerializableVersion> _rpcStartDownload;
        private BifrostRPC<GameType, int> _rpcReportDownloadProgress;
        private BifrostRPC<GameType> _rpcReportFinishedDownload;
        private BifrostRPC _rpcReportClientDownloadFinished;
        private BifrostRPC<GameType> _rpcReportClientDownloadFailure;
        private BifrostRPC<GameType, float> _rpcReportInstallationProgress;
        private BifrostRPC<GameType, string> _rpcReportInstallationFailure;
        /// <summary>
        /// The parameter order of the start and restore RPCs must match on both ends: game, port,
        /// teleport flag, settings list, offset. Restore adds the player id right after the game.
        /// </summary>
        private BifrostRPC<GameType, ushort, bool, List<string>, ZalvaNor.Math.Vector3> _rpcStartGame;
        private BifrostRPC<GameType, ulong, ushort, bool, List<string>, ZalvaNor.Math.Vector3> _rpcRestoreGame;
        private BifrostRPC<string> _rpcSendClientError;
        private BifrostRPC<GameType> _rpcGameStarting;
        private BifrostRPC<GameType> _rpcStopGame;
        private BifrostRPC<GameType> _rpcStopGameResponse;
        private BifrostRPC<GameType> _rpcGameCrashed;

        /// <summary>
        /// Carries no payload; the request itself is the whole message. The same holds for the
        /// client download finished report.
        /// </summary>
        private BifrostRPC _rpcUpdateClientLauncher;

        private BifrostRPC<ushort> _rpcReportHandshakeSuccess;

        /// <summary>
        /// The session goes over the wire as raw bytes, so the sender serializes it and the
        /// receiver deserializes it. This layer never reads the contents.
        /// </summary>
        private BifrostRPC<byte[]> _rpcUpdateSession;
        /// <summary>
        /// The time goes as a string, so both launchers have to agree on its format outside this
        /// class.
        /// </summary>
        private BifrostRPC<string> _rpcSendMasterLauncherUtcTime;

        public RegistrableAction<BifrostClient, SerializableVersion, string>
            StartHandshakeReceivedAction { get; } = new RegistrableAction<BifrostClient, SerializableVersion, string>();

        public RegistrableAction<BifrostClient, GameType> GameVersionRequestReceivedAction { get; } =
            new RegistrableAction<BifrostClient, GameType>();

        public RegistrableAction<BifrostClient, GameType, SerializableVersion> GameVersionReceivedAction { get; } =
            new RegistrableAction<BifrostClient, GameType, SerializableVersion>();

        public RegistrableAction<BifrostClient, GameType, SerializableVersion> DownloadRequestReceivedAction { get; } =
            new RegistrableAction<BifrostClient, GameType, SerializableVersion>();

        public RegistrableAction<BifrostClient, GameType, int> DownloadProgressReceivedAction { get; } =
            new RegistrableAction<BifrostClient, GameType, int>();

        public RegistrableAction<BifrostClient, GameType> DownloadFinishedReceivedAction { get; } =
            new RegistrableAction<BifrostClient, GameType>();

        public RegistrableAction<BifrostClient> ClientLauncherDownloadFinishedAction { get; } =
            new RegistrableAction<BifrostClient>();

        public RegistrableAction<BifrostClient, GameType> DownloadFailureReceivedAction { get; } =
            new RegistrableAction<BifrostClient, GameType>();

        public RegistrableAction<BifrostClient, GameType, float> InstallationProgressReceivedAction { get; } =
            new RegistrableAction<BifrostClient, GameType, float>();

        public RegistrableAction<BifrostClient, GameType, string> InstallationFailureReceivedAction { get; } =
            new RegistrableAction<BifrostClient, GameType, string>();

        public RegistrableAction<BifrostClient, GameType, ushort, bool, List<string>, ZalvaNor.Math.Vector3>
            GameStartRequestReceivedAction { get; } =
                new RegistrableAction<BifrostClient, GameType, ushort, bool, List<string>, ZalvaNor.Math.Vector3>();

        public RegistrableAction<BifrostClient, GameType, ulong, ushort, bool, List<string>, ZalvaNor.Math.Vector3
        > GameRestoreRequestReceivedAction { get; } =
            new RegistrableAction<BifrostClient, GameType, ulong, ushort, bool, List<string>,
                ZalvaNor.Math.Vector3>();

        public RegistrableAction<BifrostClient, string> ClientErrorReceivedAction { get; } =
            new RegistrableAction<BifrostClient, string>();

        public RegistrableAction<BifrostClient, GameType> GameStartingReceivedAction { get; } =
            new RegistrableAction<BifrostClient, GameType>();

        public RegistrableAction<BifrostClient, GameType> GameStopRequestReceivedAction { get; } =
            new RegistrableAction<BifrostClient, GameType>();

        public RegistrableAction<BifrostClient, GameType> GameStoppedOnClientAction { get; } =
            new RegistrableAction<BifrostClient, GameType>();

        public RegistrableAction<BifrostClient, GameType> GameCrashReceivedAction { get; } =
            new RegistrableAction<BifrostClient, GameType>();

        public RegistrableAction<BifrostClient> UpdateClientLauncherRequestReceivedAction { get; } =
            new RegistrableAction<BifrostClient>();

        public RegistrableAction<BifrostClient, ushort> HandshakeSuccessReceivedAction { get; } =
            new RegistrableAction<BifrostClient, ushort>();

        public RegistrableAction<BifrostClient, byte[]> SessionForGameReceivedAction { get; } =
            new RegistrableAction<BifrostClient, byte[]>();

        /// <summary>
        /// Unlike every other action, this one drops the sender and passes only the time string.
        /// </summary>
        public RegistrableAction<string> MasterLauncherTimeReceivedAction { get; } = new RegistrableAction<string>();

        /// <summary>
        /// Must be called once per network before any message is sent or received, because the Send
        /// methods use the fields set here. Calling it again replaces every RPC object with one
        /// bound to the new network.
        /// </summary>
        public void RegisterRPCs(BifrostNetwork network) {
            _rpcStartHandshake = new BifrostRPC<SerializableVersion, string>(network, OnNetworkStartHandshake);
            _rpcGetGameVersion = new BifrostRPC<GameType>(network, OnNetworkGetGameVersion);
            _rpcReportGameVersion = new BifrostRPC<GameType, SerializableVersion>(network, OnNetworkReportGameVersion);
            _rpcStartDownload = new BifrostRPC<GameType, SerializableVersion>(network, OnNetworkDownloadGame);
            _rpcReportDownloadProgress =
                new BifrostRPC<GameType, int>(network, OnNetworkDownloadProgressReceived);
            _rpcReportFinishedDownload =
                new BifrostRPC<GameType>(network, OnReportFinishedDownload);
            // Non-generic RPC, because the client launcher download finished report carries no
            // arguments.
            _rpcReportClientDownloadFinished = new BifrostRPC(network, OnClientLauncherDownloaded);
            _rpcReportClientDownloadFailure =
                new BifrostRPC<GameType>(network, OnClientDownloadFailed);
            _rpcReportInstallationProgress =
                new BifrostRPC<GameType, float>(network, OnInstallationProgressReceived);
            _rpcReportInstallationFailure =
                new BifrostRPC<GameType, string>(network, OnInstallationFailureReceived);
            _rpcStartGame =
                new BifrostRPC<GameType, ushort, bool, List<string>, ZalvaNor.Math.Vector3>(
                    network, OnNetworkStartGame);
            _rpcRestoreGame =
                new BifrostRPC<GameType, ulong, ushort, bool, List<string>, ZalvaNor.Math.Vector3>(
                    network, OnNetworkRestoreGame);
            _rpcSendClientError = new BifrostRPC<string>(network, OnClientErrorReceived);
            _rpcGameStarting = new BifrostRPC<GameType>(network, OnGameStartingReceived);
            _rpcStopGame = new BifrostRPC<GameType>(network, OnStopGameReceived);
            _rpcStopGameResponse = new BifrostRPC<GameType>(network, OnGameStopped);
            _rpcGameCrashed = new BifrostRPC<GameType>(network, OnGameCrashed);
            _rpcUpdateClientLauncher = new BifrostRPC(network, OnClientLauncherUpdateRequestReceived);
            _rpcReportHandshakeSuccess = new BifrostRPC<ushort>(network, OnHandshakeSuccess);
            _rpcUpdateSession = new BifrostRPC<byte[]>(network, OnUpdateSessionOnClients);
            // The handler for this RPC ignores the sender and forwards only the time string.
            _rpcSendMasterLauncherUtcTime = new BifrostRPC<string>(network, OnMasterLauncherUtcTimeReceived);
        }

        /// <summary>
        ///     Action to process an incoming message to start a handshake with this client.
        /// </summary>
        [RPC(BifrostMessage.LauncherStartHandshake)]
        private void OnNetworkStartHandshake(BifrostClient sender, SerializableVersion clientLauncherVersion,
            string name) {
            // The name is the sending machine's computer name, as passed by SendStartHandshake.
            StartHandshakeReceivedAction.Invoke(sender, clientLauncherVersion, name);
        }

        /// <summary>
        ///     Action to process an incoming message to send back a GameVersion object of the installed gameVersion.
        /// </summary>
        [RPC]
        private void OnNetworkGetGameVersion(BifrostClient sender, GameType game) {
            GameVersionRequestReceivedAction.Invoke(sender, game);
        }

        /// <summary>
        ///     Action to process an incoming message to report a GameVersion object of the installed gameVersion. This is
        ///     received on the server.
        /// </summary>
        [RPC]
        public void OnNetworkReportGameVersion(BifrostClient sender, GameType game, SerializableVersion version) {
            // Public, unlike the other handlers; the RPC attribute still routes incoming messages
            // here.
            GameVersionReceivedAction.Invoke(sender, game, version);
        }

        /// <summary>
        ///     Action to process an incoming message to download a game.
        /// </summary>
        [RPC]
        private void OnNetworkDownloadGame(BifrostClient sender, GameType game, SerializableVersion versionToDownload) {
            DownloadRequestReceivedAction.Invoke(sender, game, versionToDownload);
        }

        /// <summary>
        ///     Action to process an incoming message about the download progress of a game.
        /// </summary>
        [RPC(BifrostMessage.LauncherUpdateProgress)]
        private void OnNetworkDownloadProgressReceived(BifrostClient sender, GameType downloadingGame,
            int progress) {
            // The progress is an integer percentage, as sent by SendDownloadProgressMessage.
            DownloadProgressReceivedAction.Invoke(sender, downloadingGame, progress);
        }
        
        /// <summary>
        ///     Action to process an incoming message to end the download process and to start installing.
        /// </summary>
        [RPC]
        private void OnReportFinishedDownload(BifrostClient sender, GameType downloadedGame) {
            DownloadFinishedReceivedAction.Invoke(sender, downloadedGame);
        }

        /// <summary>
        ///     Action to process an incoming message to end the download of the client launcher.
        /// </summary>
        [RPC(BifrostMessage.LauncherUpdateDownloadFinished)]
        private void OnClientLauncherDownloaded(BifrostClient sender) {
            ClientLauncherDownloadFinishedAction.Invoke(sender);
        }

        /// <summary>
        ///     Action to process an incoming message telling the server that the download on the client failed.
        /// </summary>
        [RPC]
        private void OnClientDownloadFailed(BifrostClient sender, GameType game) {
            DownloadFailureReceivedAction.Invoke(sender, game);
        }

        /// <summary>
        ///     Action called when a message is received about how much the client installed.
        /// </summary>
        [RPC(BifrostMessage.LauncherInstallationProgress)]
        private void OnInstallationProgressReceived(BifrostClient sender, GameType game,
            float percentInstalled) {
            // Installation progress is a float, while download progress is an int percentage. The
            // range of this value is set only by the sender.
            InstallationProgressReceivedAction.Invoke(sender, game, percentInstalled);
        }

        /// <summary>
        ///     Action called when a message is received about an exception occured during the installation.
        /// </summary>
        [RPC]
        private void OnInstallationFailureReceived(BifrostClient sender, GameType game,
            string errorMessage) {
            InstallationFailureReceivedAction.Invoke(sender, game, errorMessage);
        }

        /// <summary>
        ///     Action to process an incoming message from the master launcher to start a game.
        /// </summary>
        [RPC]
        private void OnNetworkStartGame(
            BifrostClient sender,
            GameType gameToStart,
            ushort gmPort,
            bool useTeleportMode,
            List<string> settings,
            ZalvaNor.Math.Vector3 offset) {
            // The list and offset are passed to the handlers as received, without any copy or
            // check here.
            GameStartRequestReceivedAction.Invoke(sender, gameToStart, gmPort, useTeleportMode, settings, offset);
        }
        
        /// <summary>
        ///     Action to process an incoming message from the master launcher to restore a game.
        /// </summary>
        [RPC]
        private void OnNetworkRestoreGame(
            BifrostClient sender,
            GameType gameToRestore,
            ulong playerId,
            ushort gameServerPort,
            bool useTeleportMode,
            List<string> settings,
            ZalvaNor.Math.Vector3 offset) {
            // The player id is forwarded in its position after the game, matching the order of
            // SendRestoreGameRequest.
            GameRestoreRequestReceivedAction.Invoke(sender, gameToRestore, playerId, gameServerPort, useTeleportMode,
                settings, offset);
        }

        /// <summary>
        ///     Action to process an incoming error message from a client.
        /// </summary>
        [RPC]
        private void OnClientErrorReceived(BifrostClient sender, string errorMessage) {
            ClientErrorReceivedAction.Invoke(sender, errorMessage);
        }

        /// <summary>
        ///     Action to process an incoming message that a game is being started on the client.
        /// </summary>
        [RPC]
        private void OnGameStartingReceived(BifrostClient sender, GameType value) {
            GameStartingReceivedAction.Invoke(sender, value);
        }

        /// <summary>
        ///     Action to process an incoming message from the master launcher to stop a game.
        /// </summary>
        [RPC]
        private void OnStopGameReceived(BifrostClient sender, GameType gameToStop) {
            GameStopRequestReceivedAction.Invoke(sender, gameToStop);
        }

        /// <summary>
        ///     Action to process an incoming message from a client that the game stopped.
        /// </summary>
        [RPC]
        private void OnGameStopped(BifrostClient sender, GameType stoppedGame) {
            // Reached on the master when a client reports a stop, in reply to
            // GameStopRequestReceivedAction on that client.
            GameStoppedOnClientAction.Invoke(sender, stoppedGame);
        }

        /// <summary>
        ///     Action to process an incoming message from a client telling that a game has crashed.
        /// </summary>
        [RPC]
        private void OnGameCrashed(BifrostClient sender, GameType crashedGame) {
            GameCrashReceivedAction.Invoke(sender, crashedGame);
        }

        /// <summary>
        ///     Action to process an incoming message from the master launcher to request an update for the client launcher
        /// </summary>
        [RPC(BifrostMessage.LauncherUpdateCommand)]
        private void OnClientLauncherUpdateRequestReceived(BifrostClient sender) {
            UpdateClientLauncherRequestReceivedAction.Invoke(sender);
        }

        /// <summary>
        ///     Action to process an incoming message from the client that the handshake succeeded.
        /// </summary>
        [RPC(BifrostMessage.LauncherHandshakeSuccess)]
        private void OnHandshakeSuccess(BifrostClient sender, ushort clientId) {
            // The id is the one the master chose in SendHandshakeSuccessMessage, so the client
            // learns its id from this reply.
            HandshakeSuccessReceivedAction.Invoke(sender, clientId);
        }

        /// <summary>
        ///     Action to process an incoming message that the session data changed.
        /// </summary>
        [RPC]
        private void OnUpdateSessionOnClients(BifrostClient sender, byte[] serializedSession) {
            SessionForGameReceivedAction.Invoke(sender, serializedSession);
        }

        /// <summary>
        /// Handles the master launcher's UTC time sent to a client launcher.
        /// </summary>
        [RPC]
        private void OnMasterLauncherUtcTimeReceived(BifrostClient sender, string masterLauncherUtcTime) {
            // Uses BeginInvoke instead of Invoke, unlike every other handler, and drops the
            // sender.
            MasterLauncherTimeReceivedAction.BeginInvoke(masterLauncherUtcTime);
        }
        
        //OUTGOING METHODS

        public static readonly SerializableVersion LAUNCHER_BIFROST_VERSION =
            new SerializableVersion(0, 1, 0, true);

        /// <summary>
        ///     Report to master client that the client launcher downloaded successfully.
        /// </summary>
        public void SendClientLauncherDownloadFinishedMessage() {
            // Sends to the master client rather than to a chosen receiver; all the client-side
            // reports use this path.
            _rpcReportClientDownloadFinished.SendToMasterClient();
        }

        /// <summary>
        ///     Report the master client that the download was finished.
        /// </summary>
        public void SendDownloadFinishedMessage(GameType downloadedGame) {
            _rpcReportFinishedDownload.SendToMasterClient(downloadedGame);
        }

        /// <summary>
        ///     Report that the handshake with the given client was successful.
        ///     Sends the client's id.
        /// </summary>
        public void SendHandshakeSuccessMessage(BifrostClient receiver, ushort clientID) {
            // Sent only by the master, in reply to a handshake started with SendStartHandshake.
            _rpcReportHandshakeSuccess.SendToClient(receiver, clientID);
        }

        /// <summary>
        ///     Report the master client about the downloaded game version from the client.
        /// </summary>
        public void SendInstalledGameVersionInformation(GameType game, SerializableVersion installedVersion) {
            _rpcReportGameVersion.SendToMasterClient(game, installedVersion);
        }

        /// <summary>
        ///     Report to master client that there was an exception during the installation.
        /// </summary>
        public void SendInstallationFailureMessage(GameType downloadedGame, string errorMessage) {
            _rpcReportInstallationFailure.SendToMasterClient(downloadedGame, errorMessage);
        }

        /// <summary>
        ///     Report the client launcher version and computer name to start the handshake.
        /// </summary>
        public void SendStartHandshake(SerializableVersion clientLauncherVersion, string computerName) {
            // First message a client launcher sends; the master answers with
            // SendHandshakeSuccessMessage.
            _rpcStartHandshake.SendToMasterClient(clientLauncherVersion, computerName);
        }

        /// <summary>
        ///     Send a request to tell the client to read the existing game version and report back.
        /// </summary>
        public void SendGameVersionRequest(BifrostClient receiver, GameType game) {
            // The client answers through SendInstalledGameVersionInformation, which arrives on the
            // master as GameVersionReceivedAction.
            _rpcGetGameVersion.SendToClient(receiver, game);
        }

        /// <summary>
        ///     Send a request to the client to update it's launcher.
        /// </summary>
        public void SendClientLauncherUpdateRequest(BifrostClient receiver) {
            _rpcUpdateClientLauncher.SendToClient(receiver);
        }

        /// <summary>
        ///     Send a request to the client to start a download.
        /// </summary>
        public void SendStartDownloadRequest(BifrostClient receiver, GameType game,
            SerializableVersion versionOfDownload) {
            _rpcStartDownload.SendToClient(receiver, game, versionOfDownload);
        }

        /// <summary>
        ///     Report to master client that the game is starting.
        /// </summary>
        public void SendGameStartingMessage(GameType startingGame) {
            _rpcGameStarting.SendToMasterClient(startingGame);
        }

        /// <summary>
        ///     Report a request to a client to start a game.
        /// </summary>
        public void SendStartGameRequest(BifrostClient receiver, GameType gameToStart,
            ushort gmPort,
            bool useTeleportVersion,
            List<string> settings,
            ZalvaNor.Math.Vector3 playerOffset) {
            // The port is the game server port the client should connect to. On the client it
            // arrives as gmPort in GameStartRequestReceivedAction.
            _rpcStartGame.SendToClient(receiver, gameToStart, gmPort,
                useTeleportVersion,
                settings,
                playerOffset);
        }

        /// <summary>
        ///     Send a request to stop a game to a client.
        /// </summary>
        public void SendStopGameRequest(BifrostClient receiver, GameType gameToStop) {
            _rpcStopGame.SendToClient(receiver, gameToStop);
        }

        /// <summary>
        ///     Send an error message to the server from a client.
        /// </summary>
        public void SendClientError(string errorMessage) {
            _rpcSendClientError.SendToMasterClient(errorMessage);
        }

        /// <summary>
        ///     Report to the master client that a game has been stopped.
        /// </summary>
        public void SendGameStoppedMessage(GameType stoppedGame) {
            _rpcStopGameResponse.SendToMasterClient(stoppedGame);
        }

        /// <summary>
        ///     Send a request to restore an existing game.
        /// </summary>
        public void SendRestoreGameRequest(BifrostClient receiver,
            GameType gameToRestore,
            ulong playerId,
            ushort gameServerPort,
            bool useTeleportVersion,
            List<string> settings,
            ZalvaNor.Math.Vector3 playerOffset) {
            // Same payload as a start request, plus the player id, so the client can rejoin an
            // existing game as that player.
            _rpcRestoreGame.SendToClient(receiver,
                gameToRestore,
                playerId,
                gameServerPort,
                useTeleportVersion,
                settings,
                playerOffset);
        }

        /// <summary>
        ///     Report to master client that the selected game crashed.
        /// </summary>
        public void SendGameCrashMessage(GameType crashedGame) {
            _rpcGameCrashed.SendToMasterClient(crashedGame);
        }

        /// <summary>
        ///     Report to master client that there is an issue with the download.
        /// </summary>
        public void SendDownloadFailedMessage(GameType failedDownload) {
            // This goes out on the client download failure RPC, and the master receives it as
            // DownloadFailureReceivedAction.
            _rpcReportClientDownloadFailure.SendToMasterClient(failedDownload);
        }

        /// <summary>
        ///     Send the updated session to the given client.
        /// </summary>
        public void SendSessionToClient(BifrostClient receiver, byte[] serializedSessionData) {
            _rpcUpdateSession.SendToClient(receiver, serializedSessionData);
        }

        /// <summary>
        ///     Send a message to the server to let him know about the status of the installation.
        /// </summary>
        public void SendInstallationProgressMessage(GameType installingGame, float progress) {
            _rpcReportInstallationProgress.SendToMasterClient(installingGame, progress);
        }

        /// <summary>
        ///     Send a message to the server to let him know about the status of the download in %.
        /// </summary>
        public void SendDownloadProgressMessage(GameType downloadingGame, int percentDone) {
            // The value is sent as an int percentage, so for example 42 means 42 percent.
            _rpcReportDownloadProgress.SendToMasterClient(downloadingGame, percentDone);
        }
        
        /// <summary>
        ///     Send the time in UTC time as a string with the date and time on the master launcher to the client launcher.
        /// </summary>
        public void SendMasterLauncherUtcTime(BifrostClient receiver, string utcTimeString) {
            // The receiver's handler passes on only the string, so the receiver cannot tell from
            // it which connection sent the time.
            _rpcSendMasterLauncherUtcTime.SendToClient(receiver, utcTimeString);
        }
    }
}
