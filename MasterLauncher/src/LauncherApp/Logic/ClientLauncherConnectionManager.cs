/*
 * Keeps track of the launcher clients connected over Bifrost. It turns each client's handshake
 * into a Computer record with a client ID, and forwards incoming download, installation, error and
 * game-state messages either to public actions or to the ComputerManager. Commands go back to the
 * clients through one LauncherConnector, which also receives every message. The constructor
 * connects each connector event to a handler, and RegisterRpcs passes a network on to the
 * connector. Client IDs are keyed by remote IP plus nickname, so a client that reconnects with the
 * same IP and name gets its old ID. Many handlers move their work to the thread pool, and the stop
 * callbacks and the error log each have their own lock.
 */
using ZalvaNor.Bifrost;
using ZalvaNor.Belvora.Session;
using ZalvaNor.LauncherCore.Networking;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace LauncherApp.Logic
{
    public class ClientLauncherConnectionManager
    {
        /// <summary>
        /// This field is static, so every instance shares it. IDs start at 2 and are handed out in
        /// rising order by GetNextFreeClientId.
        /// </summary>
        public static ushort _nextFreeClientId = 2;

        private ComputerManager _computerManager;
        public RegistrableAction ClientErrorReceivedAction { get; } = new RegistrableAction();
        public RegistrableAction<Computer> GameCrashedOnPcAction { get; } = new RegistrableAction<Computer>();

        public RegistrableAction<BifrostClient, GameType, int> DownloadProgressUpdateReceivedAction { get; } =
            new RegistrableAction<BifrostClient, GameType, int>();

        public RegistrableAction<BifrostClient, GameType, float> InstallationProgressUpdateReceivedAction { get; } =
            new RegistrableAction<BifrostClient, GameType, float>();

        public RegistrableAction<BifrostClient, GameType> DownloadFinishedOnClientAction { get; } =
            new RegistrableAction<BifrostClient, GameType>();

        public RegistrableAction<BifrostClient, GameType> DownloadFailedOnClientAction { get; } =
            new RegistrableAction<BifrostClient, GameType>();

        public RegistrableAction<BifrostClient, GameType, string> InstallationFailedAction { get; } =
            new RegistrableAction<BifrostClient, GameType, string>();

        private Dictionary<string, ushort> _clientIdByIpAndName = new Dictionary<string, ushort>();
        /// <summary>
        /// This lock must allow recursion, because the handshake calls GetNextFreeClientId while it
        /// already holds this write lock, and that method takes the same lock again.
        /// </summary>
        private SmartReadWriteLock _clientIdLock = new SmartReadWriteLock(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Error messages from clients are collected here until GetErrorLog drains them.
        /// </summary>
        private List<string> _errorLog = new List<string>();
        private SmartReadWriteLock _errorLock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// Holds the callback that StopGameOn passed in for each client until that client reports
        /// its game stopped. A later StopGameOn for the same client overwrites the entry.
        /// </summary>
        private Dictionary<BifrostClient, Action<GameType>> _gameStopActionByClient =
            new Dictionary<BifrostClient, Action<GameType>>();

        private SmartReadWriteLock _gameStopActionLock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);
        private LauncherConnector _launcherConnector = new LauncherConnector();

        /// <summary>
        /// If the manager is null, the error is logged and the constructor returns early. No
        /// connector listener is registered in that case, so incoming messages reach none of the
        /// handlers.
        /// </summary>
        public ClientLauncherConnectionManager(ComputerManager computerManager)
        {
            if (computerManager == null)
            {
                Log.LogError("[ClientLauncherConnectionManager] computerManager cannot be null!");
                return;
            }

            _computerManager = computerManager;
            RegisterListeners();
        }

        /// <summary>
        /// Each connector event gets one master listener here. The handlers either re-raise a
        /// public action with the same arguments or update the sender's Computer through the
        /// ComputerManager.
        /// </summary>
        private void RegisterListeners()
        {
            _launcherConnector.StartHandshakeReceivedAction.Listener.RegisterMasterListener(
                HandleStartHandshakeMessage);
            _launcherConnector.GameVersionReceivedAction.Listener.RegisterMasterListener(
                HandleGameVersionInformation);
            _launcherConnector.DownloadProgressReceivedAction.Listener.RegisterMasterListener(
                HandleDownloadProgress);
            _launcherConnector.DownloadFinishedReceivedAction.Listener.RegisterMasterListener(
                HandleDownloadSuccess);
            _launcherConnector.ClientLauncherDownloadFinishedAction.Listener.RegisterMasterListener(
                HandleClientLauncherDownloadSuccess);
            _launcherConnector.DownloadFailureReceivedAction.Listener.RegisterMasterListener(
                HandleDownloadFailure);
            _launcherConnector.InstallationProgressReceivedAction.Listener.RegisterMasterListener(
                HandleInstallationProgress);
            _launcherConnector.InstallationFailureReceivedAction.Listener.RegisterMasterListener(
                OnInstallationFailureReceived);
            _launcherConnector.ClientErrorReceivedAction.Listener.RegisterMasterListener(
                HandleClientError);
            _launcherConnector.GameStartingReceivedAction.Listener.RegisterMasterListener(
                HandleGameStarting);
            _launcherConnector.GameStoppedOnClientAction.Listener.RegisterMasterListener(
                HandleGameStopped);
            _launcherConnector.GameCrashReceivedAction.Listener.RegisterMasterListener(
                HandleGameCrash);
        }

        /// <summary>
        /// Instructs the launcher connector to register all RPCs with the specified network
        /// </summary>
        public void RegisterRpcs(BifrostNetwork network)
        {
            _launcherConnector.RegisterRPCs(network);
        }

        private void HandleStartHandshakeMessage(BifrostClient sender, SerializableVersion clientLauncherVersion,
            string name)
        {
            Log.LogInfo($"Received nick name {name} and version {clientLauncherVersion} from {sender}");

            var ipAndName = sender.RemoteIP?.ToString() + "#" + name;
            Computer pc = null;
            // Both branches build a new Computer for this sender, and only the ID is reused. The
            // lookup and the insert happen under one write lock, so two handshakes with the same
            // key cannot both take new IDs.
            pc = _clientIdLock.ExecuteWithWriteLock(() =>
            {
                if (_clientIdByIpAndName.ContainsKey(ipAndName))
                {
                    pc = new Computer(sender, name, _clientIdByIpAndName[ipAndName]);
                }
                else
                {
                    var nextFreeClientId = GetNextFreeClientId();
                    pc = new Computer(sender, name, nextFreeClientId);
                    _clientIdByIpAndName.Add(ipAndName, nextFreeClientId);
                }

                return pc;
            });
            // A PC with another launcher version is marked before it is registered, so
            // AddComputer sees the wrong version.
            var hasExpectedVersion = clientLauncherVersion.Equals(MasterLauncherApp.ExpectedClientLauncherVersion);
            // On a version mismatch the PC is still registered below. However, no success message
            // is sent and the Bifrost handshake stays open here;
            // HandleClientLauncherDownloadSuccess completes it later with false.
            if (!hasExpectedVersion)
            {
                pc.MarkAsNotUpToDate();
            }
            // The PC is registered before any reply can be sent, so later handlers that look it
            // up on pool threads always find it.
            _computerManager.AddComputer(pc);
            if (hasExpectedVersion)
            {
                Log.LogInfo(
                    $"Received client version {clientLauncherVersion}, which matched the expected version" +
                    $" {MasterLauncherApp.ExpectedClientLauncherVersion}");
                // The success message carries the ID assigned above, and only after it is sent is
                // the handshake completed with true.
                _launcherConnector.SendHandshakeSuccessMessage(sender, pc.GetClientID());
                MasterLauncherApp.LauncherBifrostHandshaker.CompleteHandshake(sender, true);
            }
            else
            {
                Log.LogWarning(
                    $"Received client version {clientLauncherVersion}, which did not match the expected version " +
                    $"{MasterLauncherApp.ExpectedClientLauncherVersion}");
            }


        }

        /// <summary>
        /// Continues the handshake by updating the information of a PC.
        /// </summary>
        public void HandleGameVersionInformation(BifrostClient sender, GameType game, SerializableVersion version)
        {
            // This runs after the handshake has registered the computer, so the lookup finds it.
            ThreadPool.QueueUserWorkItem(callback =>
            {
                _computerManager.GetComputerByClient(sender).SetGameVersionInformation(game, version);
            });
        }

        /// <summary>
        /// Asks the client for the current version of Wanderer or Jormungandr.
        /// </summary>
        public void RequestGameVersion(Computer pc, GameType game)
        {
            Log.LogInfo($"[LauncherBifrost] Requesting version information for game {game} from "
                        + $" {pc.ComputerName}");
            _launcherConnector.SendGameVersionRequest(pc.Client, game);
        }

        ///<summary>
        /// Instructs a client to download the newest version of Wanderer or Jormungandr
        /// </summary>
        public void SendDownloadRequest(BifrostClient client, GameType game, SerializableVersion versionOfDownload)
        {
            try
            {
                Log.LogInfo($"[LauncherBifrost] Sending download request for {game} to {client}.");
                // The client launcher update request carries no version, so versionOfDownload is
                // used only for games. Errors while sending are logged and not rethrown, so the
                // caller never sees them.
                if (game == GameType.ClientLauncher)
                {
                    _launcherConnector.SendClientLauncherUpdateRequest(client);
                }
                else
                {
                    _launcherConnector.SendStartDownloadRequest(client, game, versionOfDownload);
                }
            }
            catch (Exception e)
            {
                Log.LogError($"[LauncherBifrost] There was an error when trying to start the download " +
                             $"of {game} on {client}: {e}");
            }
        }

        private void OnInstallationFailureReceived(BifrostClient sender, GameType game, string errorMessage)
        {
            Log.LogInfo($"[LauncherBifrost.cs] Received installation failed message from {sender} " +
                        $"for {game}: {errorMessage}");
            // This method and the other download and installation handlers log the message and
            // re-raise it with the same arguments through BeginInvoke.
            InstallationFailedAction.BeginInvoke(sender, game, errorMessage);
        }

        private void HandleInstallationProgress(BifrostClient sender, GameType game, float percentInstalled)
        {
            Log.LogInfo($"[LauncherBifrost] Received installation update message from {sender} " +
                        $"with {percentInstalled} % progress");
            InstallationProgressUpdateReceivedAction.BeginInvoke(sender, game, percentInstalled);
        }

        private void HandleDownloadFailure(BifrostClient sender, GameType game)
        {
            Log.LogInfo($"[LauncherBifrost] Download of {game} failed on {sender}");
            DownloadFailedOnClientAction.BeginInvoke(sender, game);
        }

        private void HandleClientLauncherDownloadSuccess(BifrostClient sender)
        {
            Log.LogInfo($"[LauncherBifrost] Downloading new client version successfully finished on {sender}");
            // On a pool thread, the finished-download action is invoked directly with
            // ClientLauncher, and only after it returns is the handshake completed with false.
            ThreadPool.QueueUserWorkItem(callBack =>
            {
                DownloadFinishedOnClientAction.Invoke(sender, GameType.ClientLauncher);
                MasterLauncherApp.LauncherBifrostHandshaker.CompleteHandshake(sender, false);
            });
        }

        private void HandleDownloadSuccess(BifrostClient sender, GameType downloadedGame)
        {
            Log.LogInfo($"{sender.RemoteIP}:{sender.ReliableChannelServerPort} " +
                        $"finished downloading {downloadedGame}");
            DownloadFinishedOnClientAction.BeginInvoke(sender, downloadedGame);
        }

        private void HandleDownloadProgress(BifrostClient sender, GameType downloadingGame, int progress)
        {
            Log.LogInfo($"[LauncherBifrost] Received download update from {sender} for game {downloadingGame}: " +
                        $"progress is now {progress} %");
            DownloadProgressUpdateReceivedAction.BeginInvoke(sender, downloadingGame, progress);
        }

        private void HandleGameCrash(BifrostClient sender, GameType crashedGame)
        {
            // The state is set to Crashed before the action is raised, so listeners that read the
            // computer's state see Crashed. StopGameOn then treats that PC as already stopped.
            ThreadPool.QueueUserWorkItem(callback =>
            {
                var computer = _computerManager.GetComputerByClient(sender);
                computer.UpdateGameState(Computer.GameStates.Crashed);
                GameCrashedOnPcAction.Invoke(computer);
            });
        }

        private void HandleGameStopped(BifrostClient sender, GameType stoppedGame)
        {
            // The callback is looked up under the read lock on the receiving thread, before the
            // pool work runs. The Stopped state is set before the callback is called, so the
            // callback sees the updated state.
            Action<GameType> callOnGameStopped = null;
            _gameStopActionLock.ExecuteWithReadLock(() =>
                _gameStopActionByClient.TryGetValue(sender, out callOnGameStopped));

            ThreadPool.QueueUserWorkItem(callback =>
            {
                _computerManager.GetComputerByClient(sender).UpdateGameState(Computer.GameStates.Stopped);
                callOnGameStopped?.Invoke(stoppedGame);
            });
        }

        private void HandleClientError(BifrostClient sender, string errorMessage)
        {
            ThreadPool.QueueUserWorkItem(callback =>
            {
                // The message is added under the lock, and the event is raised after the lock is
                // released, so listeners may call GetErrorLog.
                _errorLock.ExecuteWithWriteLock(() =>
                {
                    _errorLog.Add(errorMessage);
                });
                ClientErrorReceivedAction.Invoke();
            });
        }

        /// <summary>
        /// Returns a copy of the error log and clears it afterwards.
        /// </summary>
        public List<string> GetErrorLog()
        {
            // A write lock is taken because the list is also cleared, so each message goes to only
            // one caller. Example: after two errors, the first call returns both and the next call
            // returns an empty list.
            return _errorLock.ExecuteWithWriteLock(() =>
            {
                var copy = new List<string>(_errorLog);
                _errorLog.Clear();
                return copy;
            });
        }

        private void HandleGameStarting(BifrostClient sender, GameType startingGame)
        {
            ThreadPool.QueueUserWorkItem(callback =>
            {
                // Only the state is updated here, and no public action is raised for a starting
                // game.
                _computerManager.GetComputerByClient(sender).UpdateGameState(Computer.GameStates.Starting);
            });
        }

        public void StartGameOn(Computer pcToStartTheGameOn, GameType gameToStart, ushort gmPort,
            bool useTeleportVersion, List<string> settings)
        {
            // The player offset is taken from the Computer for the chosen game. Unlike
            // RestoreGameOn, this method does not catch exceptions from sending, so they reach the
            // caller.
            _launcherConnector.SendStartGameRequest(pcToStartTheGameOn.Client, gameToStart, gmPort, useTeleportVersion, settings, pcToStartTheGameOn.CalculatePlayerOffset(gameToStart));
        }

        public void StopGameOn(Computer pc, GameType gameToStop, Action<GameType> callOnGameStopped)
        {
            // The request is skipped if the client connection failed or was closed, or if its game
            // is already stopped or crashed. In those cases the callback runs at once on the
            // caller's thread with gameToStop.
            if (pc.Client.ConnectionState == BifrostClient.ConnectionStatus.ConnectionFailed ||
                pc.Client.ConnectionState == BifrostClient.ConnectionStatus.Disconnected ||
                pc.CurrentGameState == Computer.GameStates.Stopped ||
                pc.CurrentGameState == Computer.GameStates.Crashed)
            {
                callOnGameStopped?.Invoke(gameToStop);
            }
            else
            {
                // The callback is stored and the request is sent under one write lock. Because of
                // this, a stop reply handled in HandleGameStopped waits on its read lock until the
                // callback is in place.
                _gameStopActionLock.ExecuteWithWriteLock(() =>
                {
                    var client = pc.Client;
                    _gameStopActionByClient[client] = callOnGameStopped;

                    Log.LogInfo($"Sending stop message for {pc.ComputerIp}");
                    _launcherConnector.SendStopGameRequest(pc.Client, gameToStop);
                });
            }
        }

        public void RestoreGameOn(Computer pcToRestoreGame, GameType gameToRestore, ulong playerId,
            ushort gameServerPort, bool useTeleportVersion, List<string> settings)
        {
            try
            {
                // A failure to send is logged and not rethrown. The player offset is worked out
                // the same way as in StartGameOn.
                _launcherConnector.SendRestoreGameRequest(pcToRestoreGame.Client, gameToRestore, playerId,
                    gameServerPort, useTeleportVersion, settings, pcToRestoreGame.CalculatePlayerOffset(gameToRestore));
            }
            catch (Exception e)
            {
                Log.LogError($"[LauncherBifrost] There was an error when trying to send the restore game message " +
                             $"to a client: {e}");
            }
        }

        public ushort GetNextFreeClientId()
        {
            // The current value is returned and the counter moves on. Example: if the counter is
            // 0xfffd, the method returns 0xfffd and the counter becomes 0xfffe. On the next call
            // the counter becomes 0xffff, which equals the limit, so it throws instead of
            // returning 0xfffe.
            return _clientIdLock.ExecuteWithWriteLock(() =>
            {
                var currentFreeClientId = _nextFreeClientId;
                ++_nextFreeClientId;
                var serverClientId = 0xffff;
                if (_nextFreeClientId == serverClientId)
                {
                    throw new ArgumentOutOfRangeException(
                        $"{nameof(GetNextFreeClientId)} exceeds limit of {serverClientId}");
                }

                return currentFreeClientId;
            });
        }

        public void SendSessionToClient(Computer pc, byte[] serializedSessionData)
        {
            _launcherConnector.SendSessionToClient(pc.Client, serializedSessionData);
        }

        public void SendCurrentUtcTime(Computer pc)
        {
            // ToLongTimeString formats with the thread's current culture, so the culture is
            // switched to invariant to get "HH:mm:ss", e.g. "14:05:09". The original culture is
            // put back after sending, and only the time of day is sent, not the date.
            var originalCulture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            var now = DateTime.UtcNow.ToLongTimeString();
            Log.LogInfo($"[LauncherBifrost] Informing {pc.ComputerName} ({pc.ComputerIp})"
                        + " about the master launcher's utc time: " + now);
            _launcherConnector.SendMasterLauncherUtcTime(pc.Client, now);

            CultureInfo.CurrentCulture = originalCulture;
        }
    }
}
