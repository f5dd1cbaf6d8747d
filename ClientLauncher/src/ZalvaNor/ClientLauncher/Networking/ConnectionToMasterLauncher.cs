/*
 * Bridges this client launcher and a master launcher. Requests arriving through the
 * LauncherConnector (version queries, downloads, self-update, game start, restore and stop,
 * session updates) go to the download manager or the game handler, or are raised again on this
 * class's public RegistrableActions. Download, installation and game-state results travel back the
 * other way through the same connector. The constructor wires every listener, and RegisterRpcs
 * hands the connector to a BifrostNetwork. A handshake reply stores the client id per master
 * launcher connection, and start and restore requests read that id back, so they rely on a
 * handshake having come from the same sender first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ZalvaNor.Bifrost;
using ZalvaNor.Belvora.Session;
using ZalvaNor.LauncherCore.Logic;
using ZalvaNor.LauncherCore.Networking;
using ZalvaNor.Math;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;

namespace ZalvaNor.ClientLauncher.Networking
{
    /// <summary>
    /// Holds no game state of its own beyond the client ids, so each handler either answers through
    /// _launcherConnector or forwards to a collaborator or action.
    /// </summary>
    public class ConnectionToMasterLauncher
    {
        #region Actions

        #region HandShake

        /// <summary>
        /// Raised only after the sender's client id has been stored, so listeners may already issue
        /// start or restore work for that connection.
        /// </summary>
        public RegistrableAction<BifrostClient> HandshakeSuccessAction { get; } = new RegistrableAction<BifrostClient>();

        #endregion HandShake

        /// <summary>
        /// Carries only the game type, and the stop is not confirmed here; the stopped notice is
        /// sent later through SendGameStoppedMessage.
        /// </summary>
        public RegistrableAction<GameType> GameStopReceivedAction { get; } = new RegistrableAction<GameType>();
        public RegistrableAction<GameStartInformation> StartGameAction { get; } = new RegistrableAction<GameStartInformation>();
        public RegistrableAction<GameStartInformation> RestoreGameAction { get; } = new RegistrableAction<GameStartInformation>();
        public RegistrableAction<BelvoraSession> UpdateSessionOnClientsAction { get; } = new RegistrableAction<BelvoraSession>();

        #endregion

        /// <summary>
        /// Built by the start and restore handlers. GameServerIp is taken from the remote address
        /// of the master launcher connection, not from the message, and ClientId comes from the
        /// handshake.
        /// </summary>
        public struct GameStartInformation
        {
            public GameType GameToStart;
            public string GameServerIp;
            public ushort GameServerPort;
            /// <summary>
            /// Filled only for restores; a normal start leaves it at the default of 0.
            /// </summary>
            public ulong UserId;
            public List<string> Settings;
            public Vector3 Offset;
            public ushort ClientId;
            public bool UseTeleportMode;
        }

        //fields
        private readonly Dictionary<BifrostClient, ushort> _clientIdByMasterLauncher = new Dictionary<BifrostClient, ushort>();
        /// <summary>
        /// Recursion is allowed; the handshake handler takes the write lock, and the start and
        /// restore handlers take read locks.
        /// </summary>
        private readonly SmartReadWriteLock _clientIdLock = new SmartReadWriteLock(System.Threading.LockRecursionPolicy.SupportsRecursion);
        private readonly LauncherConnector _launcherConnector = new LauncherConnector();


        private LauncherDownloadManager _launcherDownloadManager;
        private GameHandlerCore _gameHandler;
        private PathFinder _pathFinder;
        private SerializerManager _serializerManager;
        /// <summary>
        /// Set from the constructor argument and sent unchanged by StartHandshake.
        /// </summary>
        private SerializableVersion _clientLauncherVersion = SerializableVersion.INVALID_VERSION;

        public ConnectionToMasterLauncher(GameHandlerCore gameHandler, PathFinder pathFinder, SerializableVersion clientLauncherVersion, LauncherDownloadManager launcherDownloadManager, SerializerManager serializerManager)
        {
            _pathFinder = pathFinder;
            _gameHandler = gameHandler;
            _launcherDownloadManager = launcherDownloadManager;
            _serializerManager = serializerManager;
            _clientLauncherVersion = clientLauncherVersion;

            // Runs last so that every field the callbacks use is already assigned.
            RegisterListeners();
        }

        #region Events

        private void RegisterListeners()
        {
            // Progress, finish, failure and install events from the download manager are reported
            // back to the master launcher.
            _launcherDownloadManager.UpdateDownloadProgressAction.Listener.RegisterMasterListener(SendDownloadProgressToMasterLauncher);
            _launcherDownloadManager.DownloadFinishedAction.Listener.RegisterMasterListener(OnDownloadFromMasterLauncherFinished);
            _launcherDownloadManager.DownloadFailedAction.Listener.RegisterMasterListener(OnDownloadFromMasterLauncherFailed);
            _launcherDownloadManager.UpdateInstallationProgressAction.Listener.RegisterMasterListener(SendInstallationProgressToMasterLauncher);
            _launcherDownloadManager.GameInstalledAction.Listener.RegisterMasterListener(OnGameFromMasterLauncherInstalled);

            // Each connector event is bound to the handler of the same purpose below.
            _launcherConnector.GameVersionRequestReceivedAction.Listener.RegisterMasterListener(OnNetworkGetGameVersion);
            _launcherConnector.DownloadRequestReceivedAction.Listener.RegisterMasterListener(HandleDownloadRequest);
            _launcherConnector.GameStartRequestReceivedAction.Listener.RegisterMasterListener(HandleStartGameRequest);
            _launcherConnector.GameRestoreRequestReceivedAction.Listener.RegisterMasterListener(HandleRestoreGameRequest);
            _launcherConnector.UpdateClientLauncherRequestReceivedAction.Listener.RegisterMasterListener(HandleClientLauncherUpdateRequest);
            _launcherConnector.HandshakeSuccessReceivedAction.Listener.RegisterMasterListener(HandleHandshakeSuccess);
            _launcherConnector.SessionForGameReceivedAction.Listener.RegisterMasterListener(HandleUpdateSessionRequest);
            _launcherConnector.GameStopRequestReceivedAction.Listener.RegisterMasterListener(HandleStopGameRequest);
            _launcherConnector.MasterLauncherTimeReceivedAction.Listener.RegisterMasterListener(OnMasterLauncherUtcTimeReceived);
        }

        public void RegisterRpcs(BifrostNetwork network)
        {
            _launcherConnector.RegisterRPCs(network);
        }

        #endregion Events

        #region Public Api

        public void SendClientError(GameType game, String errorMessage)
        {
            // A null, empty or whitespace-only message is dropped; otherwise only the message text
            // is passed to the connector, without the game.
            if (String.IsNullOrWhiteSpace(errorMessage))
            {
                return;
            }

            _launcherConnector.SendClientError(errorMessage ?? "");
        }

        #endregion

        #region Callbacks

        #region Download/Installation Callbacks
        private void OnDownloadFromMasterLauncherFailed(GameType failedDownload)
        {
            Log.LogInfo($"[LauncherBifrost] finished downloading {failedDownload} -> tell the ML");
            // The failure is forwarded through the public sender, so a failed download sends
            // exactly one failure message.
            SendDownloadFailedMessage(failedDownload);
        }

        private void OnDownloadFromMasterLauncherFinished(GameType downloadedGame)
        {
            Log.LogInfo($"[LauncherBifrost] finished downloading {downloadedGame} -> tell the ML");

            // The client launcher's own download has its own completion message instead of the
            // per-game one.
            if (downloadedGame == GameType.ClientLauncher)
            {
                _launcherConnector.SendClientLauncherDownloadFinishedMessage();
                return;
            }

            _launcherConnector.SendDownloadFinishedMessage(downloadedGame);
        }
        private void SendDownloadProgressToMasterLauncher(GameType downloadingGame, Int32 percentDone)
        {
            _launcherConnector.SendDownloadProgressMessage(downloadingGame, percentDone);
        }
        /// <summary>
        /// The reply goes out through the connector as a version notice, not as a direct answer to
        /// sender.
        /// </summary>
        private void OnNetworkGetGameVersion(BifrostClient sender, GameType game)
        {
            SerializableVersion version = _gameHandler.GetGameVersion(game);

            //we never want to tell the masterlauncher we have a valid installation if it is invalid
            //in this case send an invalid installed version to the master launcher and he should send an update request to us
            if (version.IsValid() && !_gameHandler.IsInstallationValid(game))
                version = SerializableVersion.INVALID_VERSION;

            _launcherConnector.SendInstalledGameVersionInformation(game, version);
        }

        #endregion Download/Installation Callbacks

        #region Master Launcher Requests

        /// <summary>
        /// Skips the download only when the local version equals the requested one and the
        /// installation passes the integrity check. For example, asking for a version that is
        /// already installed and valid sends finished plus version at once, while the same version
        /// with a failed check downloads again.
        /// </summary>
        private void HandleDownloadRequest(BifrostClient sender, GameType game, SerializableVersion versionToDownload)
        {
            Log.LogInfo($"Download requested for: {game}, {versionToDownload}");

            SerializableVersion currentLocalVersion = _gameHandler.GetGameVersion(game);

            if (currentLocalVersion.Equals(versionToDownload) && _gameHandler.IsInstallationValid(game))
            {
                //we already have that version. no need to download
                Log.LogInfo("We already have the downloadedGame on the required ");

                // Both messages are sent, the same pair a real download produces through the
                // finish and install callbacks.
                _launcherConnector.SendDownloadFinishedMessage(game);
                _launcherConnector.SendInstalledGameVersionInformation(game, currentLocalVersion);
                return;
            }

            // Nothing is reported here; the result arrives later through DownloadFinishedAction,
            // DownloadFailedAction and GameInstalledAction.
            _launcherDownloadManager.DownloadGameFromMasterLauncher(game, _pathFinder.GetPathToGame(game));
        }
        private void OnGameFromMasterLauncherInstalled(GameType downloadedGame)
        {
            // The client launcher's own update is installed by the Updater, not checked as a game.
            if (downloadedGame == GameType.ClientLauncher)
            {
                return;
            }

            // The version and path are read before the check so that the message, the logs and the
            // flag all refer to the same installation.
            SerializableVersion serializableVersion = _gameHandler.GetGameVersion(downloadedGame);
            String pathToGame = _pathFinder.GetPathToGame(downloadedGame);

            try
            {
                // A valid installation is announced with its version, and an invalid one is
                // reported as an installation failure carrying a fixed reason.
                if (_gameHandler.IsInstallationValid(downloadedGame))
                {
                    _launcherConnector.SendInstalledGameVersionInformation(downloadedGame, serializableVersion);
                }
                else
                {
                    String errorDetails = "Integrity check failed!";

                    Log.LogError($"[LauncherBifrost.cs] Installing {downloadedGame} {serializableVersion} failed, because " +
                    errorDetails);

                    _launcherConnector.SendInstallationFailureMessage(downloadedGame, errorDetails);
                }
            }
            catch (Exception e)
            {
                // If the check itself throws, the flag file is written and the error is logged,
                // but no message reaches the master launcher.
                AddIntegrityCheckFailedFlag(pathToGame);
                Log.LogError($"There was an exception when trying to check the integrity for " +
                             $"{downloadedGame} {serializableVersion}: {e}");
            }
        }

        /// <summary>
        /// Does nothing when the game folder does not exist. Otherwise it creates the flag file
        /// named by PathFinder, overwriting any earlier one, because StreamWriter with only a path
        /// does not append.
        /// </summary>
        private void AddIntegrityCheckFailedFlag(String pathToGame)
        {
            if (!Directory.Exists(pathToGame))
            {
                return;
            }

            StreamWriter streamWriter = new StreamWriter(Path.Combine(pathToGame, _pathFinder.IntegrityCheckFailedFlag));
            streamWriter.WriteLine("Integrity check failed");

            streamWriter.Close();
        }

        public void StartHandshake(String pcName)
        {
            Log.LogInfo($"Sending version {_clientLauncherVersion} and name {pcName} to master launcher.");
            // The reply arrives asynchronously through HandleHandshakeSuccess, which records the
            // client id.
            _launcherConnector.SendStartHandshake(_clientLauncherVersion, pcName);
        }

        private void HandleUpdateSessionRequest(BifrostClient sender, Byte[] serializedSession)
        {
            // Reads from offset 0 in the serializer's named-field form, and the deserialized
            // session is then raised for listeners.
            _serializerManager.GetSerializer<BelvoraSession>().DeserializeValueWithNames(serializedSession, 0, out BelvoraSession belvoraSession);

            Log.LogInfo($"[LauncherBifrost] OnUpdateSessionOnClients received with session: {belvoraSession}");
            UpdateSessionOnClientsAction.BeginInvoke(belvoraSession);
        }

        private void HandleHandshakeSuccess(BifrostClient sender, UInt16 clientId)
        {
            Log.LogInfo($"[LauncherBifrost] Handshake success message received from Master Launcher. Also we received our client id {clientId}");

            _clientIdLock.ExecuteWithWriteLock(() =>
            {
                // The indexer assignment replaces any id stored by an earlier handshake from the
                // same sender.
                _clientIdByMasterLauncher[sender] = clientId;
            });

            HandshakeSuccessAction.BeginInvoke(sender);
        }

        private void HandleRestoreGameRequest(BifrostClient sender, GameType gameToRestore, UInt64 playerId,
            UInt16 gameServerPort, Boolean useTeleportMode, List<String> settings, Vector3 offset)
        {
            Log.LogInfo($"[LauncherBifrost] Received request to restore {gameToRestore} with player {playerId}");

            // Dictionary indexing throws KeyNotFoundException if this sender has not completed a
            // handshake, so nothing is raised and no starting message is sent.
            UInt16 clientId = _clientIdLock.ExecuteWithReadLock(() => _clientIdByMasterLauncher[sender]);

            GameStartInformation gameStartInformation = new GameStartInformation
            {
                ClientId = clientId,
                GameToStart = gameToRestore,
                UserId = playerId,
                Settings = settings,
                GameServerIp = sender.RemoteIP.ToString(),
                GameServerPort = gameServerPort,
                Offset = offset,
                UseTeleportMode = useTeleportMode
            };

            // Listeners are triggered before the master launcher is told the game is starting.
            RestoreGameAction.BeginInvoke(gameStartInformation);
            _launcherConnector.SendGameStartingMessage(gameToRestore);
        }

        private void HandleClientLauncherUpdateRequest(BifrostClient sender)
        {
            Log.LogInfo("[LauncherBifrost] Received request to update the client launcher");
            // Runs on the thread pool so this network callback returns at once. Completion comes
            // back through DownloadFinishedAction as GameType.ClientLauncher.
            ThreadPool.QueueUserWorkItem(callback => { _launcherDownloadManager.DownloadClientLauncher(); });
        }


        private void HandleStopGameRequest(BifrostClient sender, GameType gameToStop)
        {
            GameStopReceivedAction.BeginInvoke(gameToStop);
        }
        private void HandleStartGameRequest(BifrostClient sender, GameType gameToStart, UInt16 gmPort, Boolean useTeleportMode, List<String> settings, Vector3 offset)
        {
            // Same precondition as a restore: the sender must have completed a handshake or the
            // read throws.
            UInt16 clientId = _clientIdLock.ExecuteWithReadLock(() => _clientIdByMasterLauncher[sender]);

            GameStartInformation gameStartInformation = new GameStartInformation
            {
                ClientId = clientId,
                GameToStart = gameToStart,
                Settings = settings,
                GameServerIp = sender.RemoteIP.ToString(),
                GameServerPort = gmPort,
                Offset = offset,
                UseTeleportMode = useTeleportMode
            };

            StartGameAction.BeginInvoke(gameStartInformation);
            _launcherConnector.SendGameStartingMessage(gameToStart);
        }

        private void OnMasterLauncherUtcTimeReceived(String timeString)
        {
            // The time is only logged and is not used for any adjustment.
            Log.LogInfo($"[LauncherBifrost] Received current UTC time on master launcher PC: {timeString}");
        }

        #endregion Master Launcher Requests

        #endregion Callbacks

        /// <summary>
        /// Called from outside this class when a game process ends, and only logs and relays the
        /// notice.
        /// </summary>
        public void SendGameStoppedMessage(GameType stoppedGame)
        {
            Log.LogInfo($"[LauncherBifrost] {stoppedGame} was closed -> tell the MasterLauncher");
            _launcherConnector.SendGameStoppedMessage(stoppedGame);
        }
        public void SendGameCrashedMessage(GameType crashedGame)
        {
            _launcherConnector.SendGameCrashMessage(crashedGame);
        }
        /// <summary>
        /// Also used internally when the download manager reports a failure.
        /// </summary>
        public void SendDownloadFailedMessage(GameType downloadedGame)
        {
            _launcherConnector.SendDownloadFailedMessage(downloadedGame);
        }
        /// <summary>
        /// Registered for the download manager's installation progress event as well as being
        /// public, so progress from either path uses the same message.
        /// </summary>
        public void SendInstallationProgressToMasterLauncher(GameType installingGame, Single progress)
        {
            _launcherConnector.SendInstallationProgressMessage(installingGame, progress);
        }
    }
}
