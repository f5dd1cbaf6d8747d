using System;
using System.Net.Sockets;
using ZalvaNor.Bifrost;
using ZalvaNor.Bifrost.Util;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.User;
using ZalvaNor.LauncherCore.Logic;
using ZalvaNor.LauncherCore.Networking;
using ZalvaNor.LauncherCore.Util;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;
using JetBrains.Annotations;
using LauncherApp.Logic;

namespace LauncherApp.Network {
    /// <summary>
    /// Handles all UkiyoBifrost interactions from the LauncherApp perspective
    /// </summary>
    public class UkiyoBifrostHandler : UkiyoBifrostHandlerCore {

        ////////
        // Members
        ////////

        // General Networking
        protected UploadManager _UploadManager;
        protected LicenseHandler _LicenseHandler;

        // Client handling
        private GameHandler _gameHandler;
        private ComputerManager _computerManager;
        public ushort GmGamePort { get; private set; }

        public RegistrableAction<ushort> ClientConnectedToGameAction { get; } = new RegistrableAction<ushort>();
        public RegistrableAction<ushort> ClientDisconnectedFromGameAction { get; } = new RegistrableAction<ushort>();

        [UsedImplicitly]
        public string GmGameIp { get; private set; } = "";


        ////////
        // Constructors
        ////////

        /// <inheritdoc />
        public UkiyoBifrostHandler(string worldName, PathFinder pathFinder,
        UploadManager uploadManager, GameType game, SerializableVersion gameVersion,
        GameHandler gameHandler, LicenseHandler licenseHandler, SettingsManager settingsManager, ComputerManager computerManager)
            : base(worldName, pathFinder, game, gameVersion, settingsManager, MasterLauncherApp.BelvoraTracker) {
            _computerManager = computerManager;
            _LicenseHandler = licenseHandler;
            _gameHandler = gameHandler;
            _UploadManager = uploadManager;
            // Both client listeners are registered at construction, while the version check and
            // server information listeners wait for OnServerRunning; DeregisterListeners removes
            // all four.
            _UkiyoBifrostWorld.CommonRPCs.ClientConnectedAction.Listener.RegisterMasterListener(HandleClientConnectedToGame);
            _UkiyoBifrostWorld.CommonRPCs.ClientDisconnectedAction.Listener.RegisterMasterListener(HandleClientDisconnectedFromGame);
        }
        
        ////////
        // Event handling
        ////////

        /// <summary>
        /// Just relays the information to all registered listeners
        /// </summary>
        private void HandleClientDisconnectedFromGame(ushort clientId, string hostOrIpV6) {
            
            // Only PCs with complete version data count, so a PC that is still collecting versions
            // or has an outdated launcher is only logged, never relayed.
            foreach (var pc in _computerManager.GetConnectedPcs()) {
                if (clientId == pc.GetClientID()) {
                    ClientDisconnectedFromGameAction.Invoke(clientId);
                    return;
                }
            }
            
            BifrostLog.LogInfo(
                this,
                $"[UkiyoBifrostHandler] Unable to determine which client is associated with clientID {clientId}, {hostOrIpV6}");
        }

        /// <summary>
        /// Just relays the information to all registered listeners
        /// </summary>
        private void HandleClientConnectedToGame(ushort clientId, string hostOrIp) {
            BifrostLog.LogInfo(this,
                $"[UkiyoBifrostHandler] Object with ID {_ObjectID} received new client {hostOrIp} with id {clientId}");
            
            // The address is trimmed for the log line below; the matching itself uses only the
            // client id.
            hostOrIp = hostOrIp.Trim();

            // The first connected PC with this id wins, and listeners receive the id, not the
            // Computer.
            foreach (var pc in _computerManager.GetConnectedPcs()) {
                if (clientId == pc.GetClientID()) {
                    ClientConnectedToGameAction.Invoke(clientId);
                    return;
                }
            }
            
            BifrostLog.LogInfo(this, "[UkiyoBifrostHandler] Unable to determine which client is associated with " + hostOrIp);
        }


        /// <inheritdoc />
        public override void OnServerRunning() {
            // These listeners are added before base.OnServerRunning so they are in place before
            // the base class continues starting the server.
            _UkiyoBifrostWorld.HandShaker.RequestGameVersionCheckAction.Listener.RegisterMasterListener(
                HandleGameVersionCheckRequest);
            _UkiyoBifrostWorld.CommonRPCs.GameServerInformationAction.Listener.RegisterMasterListener(OnGameServerDataReceived);
            base.OnServerRunning();
        }
        
        /// <summary>
        /// Called when a message about the game server is received.
        /// Will redirect it by calling the GameNetworkStateChangedAction with
        /// the status GameNetworkState.MasterClientReadyForClientGames
        /// </summary>
        private void OnGameServerDataReceived(string masterClientIp, ushort masterClientPort) {
            // Address and port are stored before the state change is raised, so listeners of
            // MasterClientReadyForClientGames can read GmGameIp and GmGamePort.
            GmGameIp = masterClientIp;
            GmGamePort = masterClientPort;
            GameNetworkStateChangedAction.Invoke(GameNetworkState.MasterClientReadyForClientGames);
        }
        

        
        /// <summary>
        /// Called when the main player/client sends information about its version.
        /// Determines if the version matches the known version and accepts or declines the
        /// connection
        /// </summary>
        protected virtual void HandleGameVersionCheckRequest(SerializableVersion gameVersion) {
            BifrostLog.LogInfo(this, $"[UkiyoBifrostHandler] Received game version: {gameVersion}");
            BifrostLog.LogInfo(this, $"Our version is: {_gameHandler.GetGameVersion(_Game)}");
            // The state compares the reported version with the locally known version of _Game.
            Game.GameStates gameState = _gameHandler.GetRelativeVersionState(_Game, gameVersion);
            BifrostLog.LogInfo(this, $"So the relative game state is: {gameState}");
            
            // Only UpToDate (the same version as installed here) leads to acceptance; every other
            // relative state, including any newer or older result, rejects the client.
            if (gameState == Game.GameStates.UpToDate) {
                // Acceptance sends the license, the settings read fresh from file and the player
                // offset in one handshake reply.
                _UkiyoBifrostWorld.HandShaker.AcceptGameVersion(_LicenseHandler.GetLicense(), _SettingsManager.ReadSettingsFromFile(),
                    _SettingsManager.GetPlayerOffset());
            } else {
                _UkiyoBifrostWorld.HandShaker.RejectGameVersion();
            }
        }

        /// <summary>
        /// This will send a start session interaction (as overview and training) to all clients
        /// This will finally result in new sessions for all clients
        /// </summary>
        /// <param name="session">The form of the session.</param>
        /// <param name="showTutorials">Indicate, whether to show training at first.</param>
        public void SendStartSessionMessage(BelvoraSession session, bool showTutorials) {
            _UkiyoBifrostWorld.SessionAndGame.StartSession(session, showTutorials);
        }

        /// <summary>
        /// Pushes new user data to the world instance.
        /// </summary>
        public void SendPlayerDataUpdate(BelvoraUser player) {
            _UkiyoBifrostWorld.BelvoraStream.UpdateUser(player);
        }

        /// <summary>
        /// Pushes new language data to the world instance.
        /// </summary>
        public void SendLanguageUpdate(Language changedLanguage) {
            _UkiyoBifrostWorld.BelvoraStream.UpdateLanguage(changedLanguage);
        }

        /// <summary>
        /// This will send message to all clients, that they should restore a game as knows as
        /// the session that was sent by the provided reference session parameter
        /// </summary>
        /// <param name="sessionToRestore">The session that should be restored</param>
        public void SendSessionDataForRestoring(BelvoraSession sessionToRestore) {
            // Restoring takes two steps: this call sends the session data, and
            // StartRestoredSession then starts it, so this call must come first.
            _UkiyoBifrostWorld.SessionAndGame.RestoreGame(sessionToRestore);
        }
        
        /// <summary>
        /// Informs all clients, that the session provided in SendSessionDataForRestoring should now be started.
        /// </summary>
        public void StartRestoredSession() {
            _UkiyoBifrostWorld.SessionAndGame.RestoreSession();
        }

        /// <inheritdoc />
        public override void DeregisterListeners() {
            // The base listeners are removed first; the null-conditional calls allow this to run
            // when the world instance is already gone.
            base.DeregisterListeners();
            _UkiyoBifrostWorld?.HandShaker.RequestGameVersionCheckAction.Listener.DeregisterMasterListener(
                HandleGameVersionCheckRequest);
            _UkiyoBifrostWorld?.CommonRPCs.ClientConnectedAction.Listener.DeregisterMasterListener(HandleClientConnectedToGame);
            _UkiyoBifrostWorld?.CommonRPCs.ClientDisconnectedAction.Listener.DeregisterMasterListener(HandleClientDisconnectedFromGame);
            _UkiyoBifrostWorld?.CommonRPCs.GameServerInformationAction.Listener.DeregisterMasterListener(OnGameServerDataReceived);
        }
    }
}
