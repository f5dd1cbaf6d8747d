/*
 * Runs one game session across a GM game and several client PCs, then stops it everywhere.
 * Starting or restoring builds a fresh UkiyoBifrostHandler and starts its server. Once the server
 * runs, the GM game is launched. Once the GM reports MasterClientReadyForClientGames, the client
 * games are launched, either all at once or one per client connect. Connect events mark each
 * Computer as ConnectedToMasterClient; during a restore, the restored session starts once every PC
 * is marked. StopGame stops the clients first and then the GM game, and
 * GameStoppedOnAllClientsAction fires at most once per stop, guarded by a flag under _clientLock
 * and backed by a ten-second timeout.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Bifrost;
using ZalvaNor.Belvora;
using ZalvaNor.Belvora.Client;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.User;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;
using LauncherApp.Network;
using ZalvaNor.LauncherCore.Networking;
using System.Threading;
using ZalvaNor.Serialization;
using ZalvaNor.LauncherCore.Util;
using MasterLauncher.Logic;

namespace LauncherApp.Logic
{
    public class RunningGamesManager
    {
        /// <summary>
        /// Replaced by every StartProgram and RestoreGameOnAllPcs call; most public methods forward
        /// to whichever handler is current.
        /// </summary>
        private UkiyoBifrostHandler _connectionToGmGame;
        /// <summary>
        /// Holds the caller's list itself, not a copy, so AddClientToStart also changes the list
        /// the caller passed in.
        /// </summary>
        private List<Computer> _clientsToStart;
        /// <summary>
        /// A copy of the registered clients plus any added through StartGameOnClient; StopGame
        /// empties it once it has taken its own copy to stop.
        /// </summary>
        private List<Computer> _potentiallyRunningClients;
        private bool _useTeleportMode;
        private PathFinder _pathFinder;
        private UploadManager _uploadManager;
        private GameHandler _gameHandler;
        private LicenseHandler _licenseHandler;
        private SettingsManager _gameSettingsManager;
        private ClientLauncherConnectionManager _connectionToLauncherClients;
        private GameType _currentGame;
        private ushort _gameServerPort;
        private List<string> _errorLog = new List<string>();
        /// <summary>
        /// Guards _errorLog only. LogError writes to it and GetErrorLog drains it.
        /// </summary>
        private SmartReadWriteLock _errorLock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Guards the stop bookkeeping: the fire-once flag, _gameToStop and the per-stop counting
        /// list. It is non-recursive, which is why InvokeAllGamesStoppedAction checks
        /// IsWriteLockHeld before taking it.
        /// </summary>
        private SmartReadWriteLock _clientLock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);
        private ComputerManager _computerManager;
        private string _gameServerIp = "";
        private bool _isRestoring = false;
        /// <summary>
        /// Decides whether stopping all clients must still send a stop to the GM game or can fire
        /// the all-stopped signal at once. It is set by the GameStartedAction listener and by the
        /// restore path, and cleared when the GM connection closes or the GM confirms a stop.
        /// </summary>
        private bool _isGmGameRunning = false;

        private bool _isBelvoraAnalyticsSession = false;

        /// <summary>
        /// Set by StopGame and cleared by the first InvokeAllGamesStoppedAction that runs, so the
        /// GM stop response, the all-clients path and the timeout together raise the signal only
        /// once.
        /// </summary>
        private bool _needsToFireAllGamesStoppedSignal = false;
        private GameType _gameToStop;
        /// <summary>
        /// StopGame arms this with a ten-second timeout; reaching the soft timeout fires the
        /// all-stopped signal for _gameToStop.
        /// </summary>
        private TimeoutManager _gameStopTimeoutManager = new TimeoutManager(TimeSpan.FromHours(1), 1000);

        public bool IsBelvoraAnalyticsSessionRunning
        {
            get
            {
                return this._isBelvoraAnalyticsSession;
            }
        }

        /// <summary>
        /// Raised with ClientConnectedToGame when a connect matches a known PC, and with
        /// AnErrorOccurred from LogError.
        /// </summary>
        public RegistrableAction<GameStartEvents> GameStartEventDistributor = new RegistrableAction<GameStartEvents>();
        public RegistrableAction<GameType> GameStoppedOnAllClientsAction = new RegistrableAction<GameType>();
        /// <summary>
        /// Raised when a sequential restore cannot reach a client or ends without every PC
        /// connected.
        /// </summary>
        public RegistrableAction<GameType, string> FailedToRestoreGame = new RegistrableAction<GameType, string>();
        public RegistrableAction RestoringCompleteAction = new RegistrableAction();

        public RunningGamesManager(PathFinder pathFinder, UploadManager uploadManager, GameHandler gameHandler,
                                    LicenseHandler licenseHandler, SettingsManager gameSettingsManager,
                                    ClientLauncherConnectionManager connectionToLauncherClients, ComputerManager computerManager)
        {
            this._pathFinder = pathFinder;
            this._uploadManager = uploadManager;
            this._gameHandler = gameHandler;
            this._licenseHandler = licenseHandler;
            this._gameSettingsManager = gameSettingsManager;
            this._connectionToLauncherClients = connectionToLauncherClients;
            this._computerManager = computerManager;

            // Fallback path: if no GM stop response arrives in time, callers still get
            // GameStoppedOnAllClientsAction, because InvokeAllGamesStoppedAction takes the lock
            // itself.
            this._gameStopTimeoutManager.SoftTimeoutReachedAction.Listener.RegisterMasterListener(() =>
            {
                this.InvokeAllGamesStoppedAction(_gameToStop);
            });

            // Listens on the static MasterLauncherApp.GameHandler rather than the injected
            // _gameHandler; any started game marks the GM as running.
            MasterLauncherApp.GameHandler.GameStartedAction.Listener.RegisterMasterListener((GameType startedGame) =>
            {
                this._isGmGameRunning = true;
            });
        }

        /// <summary>
        /// Starts a new session. It resets the restore flag and stores the game, client list and
        /// teleport mode that the later callbacks read, then begins the server chain.
        /// </summary>
        public void StartProgram(GameType game, List<Computer> registeredClients, bool isTeleportNeeded)
        {
            _isRestoring = false;
            this._currentGame = game;
            this._clientsToStart = registeredClients;
            this._useTeleportMode = isTeleportNeeded;

            // Copied so that StopGame can clear it without changing the caller's list.
            _potentiallyRunningClients = new List<Computer>(registeredClients);

            this._connectionToGmGame?.DeregisterListeners();

            UkiyoBifrostHandler handler = new UkiyoBifrostHandler("StartWorld", this._pathFinder, this._uploadManager, game, SerializableVersion.STANDARD_VERSION, _gameHandler, _licenseHandler, _gameSettingsManager, this._computerManager);
            _connectionToGmGame = handler;

            _connectionToGmGame.StopGameResponseReceivedAction.Listener.RegisterMasterListener(HandleGmGameStopResponse);
            // Only the normal start path registers this, so a closed GM connection marks the GM as
            // no longer running.
            _connectionToGmGame.GameNetworkStateChangedAction.Listener.RegisterListener(UkiyoBifrostHandlerCore.GameNetworkState.ConnectionToGameClosed, HandleClosedConnectionToGmGame);

            // Order matters: the server starts first, the GM game is launched once it runs, and
            // the clients are launched only after the GM handshake (MasterClientReadyForClientGames ->
            // StartClientGames).
            handler.StartServer(OnUkiyoBifrostRunning);
        }

        /// <summary>
        /// Clearing the flag makes HandleGameStoppedOnPc fire the all-stopped signal directly
        /// instead of waiting for a GM that cannot answer.
        /// </summary>
        private void HandleClosedConnectionToGmGame()
        {
            Log.LogInfo("The GM game crashed!");
            this._isGmGameRunning = false;
        }

        /// <summary>
        /// Callback passed to StartServer, receiving the game and the port the server listens on.
        /// It wires handshake failure to LogError and GM readiness to StartClientGames, and only
        /// then launches the GM game.
        /// </summary>
        private void OnUkiyoBifrostRunning(GameType game, ushort serverPort)
        {
            Log.LogInfo($"Started Server to samsara at {serverPort}");

            _connectionToGmGame.GameNetworkStateChangedAction.Listener.RegisterListener(UkiyoBifrostHandlerCore.GameNetworkState.HandshakeFailed, () =>
            {
                this.LogError(game, $"[RunningGamesManager] Handshake to gm Game {game} failed!");
            });
            _connectionToGmGame.GameNetworkStateChangedAction.Listener.RegisterListener(UkiyoBifrostHandlerCore.GameNetworkState.MasterClientReadyForClientGames, StartClientGames);

            Log.LogInfo("Starting GM game");

            // LogError matches the error callback signature, so launch errors end up in _errorLog
            // and on GameStartEventDistributor.
            MasterLauncherApp.GameHandler.StartGMGame(game, serverPort, MasterLauncherApp.GmClientId, _useTeleportMode, LogError);
        }

        /// <summary>
        /// Runs when the GM signals it is ready for client games. It takes the GM's IP and port
        /// from the handler and launches the clients in one of two modes chosen per game by the
        /// settings manager.
        /// </summary>
        private void StartClientGames()
        {
            Log.LogInfo("Starting the games on the clients!");

            _gameServerIp = _connectionToGmGame.GmGameIp;
            _gameServerPort = _connectionToGmGame.GmGamePort;

            if(_gameSettingsManager.DoWeNeedToStartClientsSequentially(_currentGame))
            {
                // The single-use listener is registered before the first launch so that the first
                // client's connect cannot be missed. StartNextPlayerSequentially re-arms it for
                // each following PC.
                _connectionToGmGame.ClientConnectedToGameAction.Listener.RegisterSingleUseMasterListener(StartNextPlayerSequentially);

                try
                {
                    // With an empty _clientsToStart, indexing throws ArgumentOutOfRangeException.
                    // The catch then logs it and removes the listener, so no chain starts.
                    Computer pc = _clientsToStart[0];
                    _connectionToLauncherClients.StartGameOn(pc, _currentGame, _gameServerPort, _useTeleportMode, MasterLauncherApp.GameSettingsHandler.ReadSettingsFromFile());
                }
                catch (Exception e)
                {
                    Log.LogError($"[RunningGamesManager] An error occurred when starting {_currentGame}: {e}");
                    _connectionToGmGame.ClientConnectedToGameAction.Listener.DeregisterSingleUseMasterListener(StartNextPlayerSequentially);
                }
            } else
            {
                // In parallel mode one master listener handles every connect, including later
                // ones.
                _connectionToGmGame.ClientConnectedToGameAction.Listener.RegisterMasterListener(HandleNewClient);

                foreach(Computer pc in _clientsToStart)
                {
                    _connectionToLauncherClients.StartGameOn(pc, _currentGame, _gameServerPort, _useTeleportMode, MasterLauncherApp.GameSettingsHandler.ReadSettingsFromFile());
                }
            }
        }

        /// <summary>
        /// Launches the current game on one more PC with the stored port and teleport mode. Adding
        /// the PC to _potentiallyRunningClients makes the next StopGame stop it too; a PC already
        /// listed is not added twice.
        /// </summary>
        public void StartGameOnClient(Computer pc)
        {
            if(!_potentiallyRunningClients.Contains(pc))
            {
                _potentiallyRunningClients.Add(pc);
            }

            _connectionToLauncherClients.StartGameOn(pc, _currentGame, this._gameServerPort, _useTeleportMode, MasterLauncherApp.GameSettingsHandler.ReadSettingsFromFile());
        }

        /// <summary>
        /// Matches a connected game client ID to a PC in _clientsToStart and marks that PC as
        /// ConnectedToMasterClient. PCs whose launcher link is Disconnected or ConnectionFailed are
        /// skipped even if their ID matches.
        /// </summary>
        private void HandleNewClient(ushort clientID)
        {
            Log.LogInfo($"[RunningGamesManager] HandleNewClient with ID {clientID}. restoring {_isRestoring}");

            bool wasAlreadyConnected = false;
            foreach (Computer pc in _clientsToStart)
            {
                if(pc.Client.ConnectionState == BifrostClient.ConnectionStatus.Disconnected 
                    || pc.Client.ConnectionState == BifrostClient.ConnectionStatus.ConnectionFailed)
                {
                    Log.LogInfo("[RunningGamesManager] computer " + pc.ComputerName + " no longer connected");
                    continue;
                }

                if (pc.GetClientID() == clientID)
                {
                    pc.UpdateGameState(Computer.GameStates.ConnectedToMasterClient);
                    Log.LogInfo("[RunningGamesManager] host name found!");
                    wasAlreadyConnected = true;
                    break;
                }
            }
            // An unmatched ID changes no state and raises no event.
            if (wasAlreadyConnected)
            {
                GameStartEventDistributor.Invoke(GameStartEvents.ClientConnectedToGame);
            }

            // Restore completion check. For example, with three PCs of which two are already
            // marked, it logs and waits; the third matching connect makes all three ready and
            // starts the restored session.
            if (_isRestoring)
            {
                Log.LogInfo("[RunningGamesManager] Can we start the restored game?");

                bool pcsAllReadyAndConnected = true;
                // No break here, so every PC still missing is logged.
                foreach (Computer pc in _clientsToStart) {
                    if (!(pc.CurrentGameState == Computer.GameStates.ConnectedToMasterClient))
                    {
                        Log.LogInfo("[RunningGamesManager] No, we need to wait for " + pc.ComputerName);
                        pcsAllReadyAndConnected = false;
                    }
                }

                if (pcsAllReadyAndConnected)
                {
                    Log.LogInfo("[RunningGamesManager] restoring complete: sending SendRestoreSessionMessage");

                    // Cleared before starting the session so a later connect, or
                    // RestoreNextPlayerSequentially, cannot start it a second time.
                    _isRestoring = false;
                    _connectionToGmGame.StartRestoredSession();
                    RestoringCompleteAction.BeginInvoke();
                }
            }
        }

        /// <summary>
        /// One link in the sequential start chain, called through a single-use listener. It marks
        /// the connected PC, then launches the first PC in list order that is not yet
        /// ConnectedToMasterClient, re-arming itself first. With PCs A, B and C, A's connect
        /// launches B and B's connect launches C.
        /// </summary>
        private void StartNextPlayerSequentially(ushort clientID)
        {
            HandleNewClient( clientID);

            Computer notStartedPc = null;

            foreach (Computer pc in _clientsToStart)
            {
                if (!(pc.CurrentGameState == Computer.GameStates.ConnectedToMasterClient))
                {
                    notStartedPc = pc;
                    break;
                }
            }

            if (notStartedPc != null)
            {
                _connectionToGmGame.ClientConnectedToGameAction.Listener.RegisterSingleUseMasterListener(StartNextPlayerSequentially);
  
                try
                {
                    _connectionToLauncherClients.StartGameOn(notStartedPc, _currentGame, _gameServerPort, _useTeleportMode, MasterLauncherApp.GameSettingsHandler.ReadSettingsFromFile());
                } catch(Exception e)
                {
                    Log.LogError($"[RunningGamesManager] There was an error, when starting {_currentGame} on a subsequent client: {e}");
                    _connectionToGmGame.ClientConnectedToGameAction.Listener.DeregisterSingleUseMasterListener(StartNextPlayerSequentially);
                }
            } else
            {
                // When no PC is left, later connects such as reconnects are handled by
                // HandleNewClient like in parallel mode.
                _connectionToGmGame.ClientConnectedToGameAction.Listener.RegisterMasterListener(HandleNewClient);
            }
        }

        /// <summary>
        /// Appends under the write lock. The event is raised after the lock is released, so a
        /// listener calling GetErrorLog does not try to take the non-recursive lock again.
        /// </summary>
        private void LogError(GameType game, string errorString)
        {
            _errorLock.ExecuteWithWriteLock(() =>
            {
                Log.LogInfo("[RunningGamesManager] An error occured " + errorString);
                this._errorLog.Add(errorString);
            });

            this.GameStartEventDistributor.Invoke(GameStartEvents.AnErrorOccurred);
        }

        /// <summary>
        /// Stops the clients first and the GM game afterwards. The fire-once flag and the target
        /// game are set under _clientLock before any stop is sent, so early responses already see
        /// them.
        /// </summary>
        public void StopGame(GameType gameToStop)
        {
            _isRestoring = false;
            _isBelvoraAnalyticsSession = false;

            _clientLock.ExecuteWithWriteLock(() =>
            {
                _needsToFireAllGamesStoppedSignal = true;
                _gameToStop = gameToStop;
            });

            // A mismatch only logs a warning. The stop goes on with gameToStop, and responses for
            // any other game are ignored in HandleGameStoppedOnPc.
            if (gameToStop != _currentGame)
            {
                Log.LogWarning($"[RunningGamesManager] StopGame was called with {gameToStop} which is not the currently running game {_currentGame}!");
            }

            // Removed so connects arriving during shutdown no longer change PC states.
            _connectionToGmGame.ClientConnectedToGameAction.Listener.DeregisterMasterListener(HandleNewClient);

            Log.LogInfo($"Stopping games on all {_potentiallyRunningClients.Count} clients");

            // With no clients, the GM is stopped directly; the signal then comes from
            // HandleGmGameStopResponse or the timeout.
            if(_potentiallyRunningClients.Count == 0)
            {
                this._connectionToGmGame.SendStopMessage(gameToStop);
            } else
            {
                // Each lambda captures the same clientsToStop and stoppedClients lists, which
                // together count the responses for this one stop.
                List<Computer> clientsToStop = new List<Computer>(_potentiallyRunningClients);
                this._potentiallyRunningClients.Clear();

                List<Computer> stoppedClients = new List<Computer>();
                foreach (Computer computer in clientsToStop)
                {
                    _connectionToLauncherClients.StopGameOn(computer, gameToStop, (GameType stoppedGame) =>
                    {
                        HandleGameStoppedOnPc(stoppedGame, stoppedClients, computer, clientsToStop);
                    });
                }
            }

            // The timeout is set with or without clients, so the all-stopped signal fires even if
            // no GM stop response arrives.
            _gameStopTimeoutManager.SetTimeout(new TimeSpan(0, 0, 10));
        }

        /// <summary>
        /// Callback for one PC's stop response. It counts distinct PCs under _clientLock. When the
        /// count reaches the number of PCs being stopped, it either asks the GM to stop or, if the
        /// GM is not running, fires the signal at once.
        /// </summary>
        private void HandleGameStoppedOnPc(GameType stoppedGame, List<Computer> stoppedClients, Computer computer, List<Computer> clientsToStop)
        {
            if (_gameToStop != stoppedGame)
            {
                Log.LogError($"[RunningGamesManager] Received stop game response for {stoppedGame} while stopping {_gameToStop}!");
                return;
            }

            this._clientLock.ExecuteWithWriteLock(() =>
            {
                // A repeated response from the same PC is not counted twice. For example, with 3
                // PCs, only the third distinct response makes 3/3.
                if (!stoppedClients.Contains(computer))
                {
                    stoppedClients.Add(computer);
                }

                Log.LogInfo($"[RunningGamesManager] stopped {stoppedClients.Count}/{clientsToStop.Count} client games");

                if (clientsToStop.Count == stoppedClients.Count)
                {
                    // everyone has stopped
                    // => stop the GM game now
                    Log.LogInfo("[RunningGamesManager] All clients stopped -> stopping the GM game");
                    if (_isGmGameRunning)
                    {
                        Log.LogInfo("The GM game should still be running -> stopping");
                        // Removed before the stop so the expected close of the GM connection is
                        // not logged as a crash. The signal then comes from
                        // HandleGmGameStopResponse or the timeout.
                        this._connectionToGmGame.GameNetworkStateChangedAction.Listener.DeregisterListener(UkiyoBifrostHandlerCore.GameNetworkState.ConnectionToGameClosed, HandleClosedConnectionToGmGame);
                        this._connectionToGmGame.SendStopMessage(_currentGame);
                    } else
                    {
                        Log.LogInfo("The GM is already dead, nothing to stop");
                        // The write lock is already held here, so InvokeAllGamesStoppedAction
                        // skips straight to the flag check.
                        InvokeAllGamesStoppedAction(stoppedGame);
                    }
                }
            });

        }

        /// <summary>
        /// Must run under _clientLock's write lock. Callers that already hold it pass straight
        /// through; others, such as the timeout callback, take it and re-enter once with
        /// recursionDepth 1. If the lock is still not held at depth 1, it logs and gives up rather
        /// than loop.
        /// </summary>
        private void InvokeAllGamesStoppedAction(GameType stoppedGame, int recursionDepth = 0)
        {
            if (!this._clientLock.IsWriteLockHeld)
            {
                if(recursionDepth > 0)
                {
                    Log.LogError("[RunningGameManager] InvokeAllGamesStoppedAction: Thread is unable to acquirewrite lock for _clientLock. Aborting!");
                    return;
                }
                
                this._clientLock.ExecuteWithWriteLock(() =>
                {
                    this.InvokeAllGamesStoppedAction(stoppedGame, recursionDepth + 1);
                });
                return;
            }

            // Later calls after the first find the flag false and do nothing, which keeps the
            // signal to once per StopGame.
            if(!this._needsToFireAllGamesStoppedSignal)
            {
                return;
            }

            this._needsToFireAllGamesStoppedSignal = false;
            // Clearing the timeout stops the soft-timeout path from calling back after the signal
            // has been raised.
            _gameStopTimeoutManager.ClearTimeout();
            GameStoppedOnAllClientsAction.BeginInvoke(stoppedGame);
        }

        /// <summary>
        /// Handles the GM's answer to a stop message, which carries a timeout that is passed to
        /// _gameHandler.StopGame. On failure, the error is logged and the listener and flag stay in
        /// place, so the ten-second timeout still raises the signal.
        /// </summary>
        private void HandleGmGameStopResponse(GameType gameToStop, ushort stopTimeout)
        {
            this._clientLock.ExecuteWithWriteLock(() =>
            {
                if(!_gameHandler.StopGame(gameToStop, stopTimeout, out string error))
                {
                    LogError(gameToStop, error);
                    return;
                }

                Log.LogInfo("GM game stopped!");
                _isGmGameRunning = false;
                _connectionToGmGame.StopGameResponseReceivedAction.Listener.DeregisterMasterListener(HandleGmGameStopResponse);

                InvokeAllGamesStoppedAction(gameToStop);
            });
        }

        public List<string> GetErrorLog()
        {
            // A write lock is needed because reading also clears the log. Callers get a copy, and
            // each error is returned only once.
            return _errorLock.ExecuteWithWriteLock(() =>
            {
                List<String> copy = new List<string>(_errorLog);
                _errorLog.Clear();
                return copy;
            });
        }

        /// <summary>
        /// Sends the session to the GM game and to every PC in _clientsToStart, and records whether
        /// it is an analytics session.
        /// </summary>
        public void StartSession(BelvoraSession session, bool isBelvoraGameAnalysisSession)
        {
            Log.LogInfo($"Sending session to game: {session}");

            this._isBelvoraAnalyticsSession = isBelvoraGameAnalysisSession;

            // The GM game gets the given session object, while the clients get whatever
            // BelvoraTracker.Instance serializes, which may be a different object.
            this._connectionToGmGame.SendStartSessionMessage(session, false);

            //Send the session data to all client machines

            foreach(Computer client in _clientsToStart)
            {
                this._connectionToLauncherClients.SendSessionToClient(client, BelvoraTracker.Instance.SerializeBelvoraSession());
            }
        }

        /// <summary>
        /// Forwards the update to the GM game only, not to the client PCs.
        /// </summary>
        public void SendPlayerDataUpdate(BelvoraUser player)
        {
            this._connectionToGmGame.SendPlayerDataUpdate(player);
        }

        public void HandleLanguageChange(Language changedLanguage)
        {
            this._connectionToGmGame.SendLanguageUpdate(changedLanguage);
        }

        /// <summary>
        /// Restore version of StartProgram. An empty client list returns before any state changes.
        /// Otherwise _isRestoring is set, which makes connect handling start the restored session
        /// once every PC is connected.
        /// </summary>
        public void RestoreGameOnAllPcs(GameType gameToRestore, List<Computer> registeredClients, bool isTeleportNeeded, bool isBelvoraAnalyticsSession)
        {
            if(registeredClients.Count == 0)
            {
                Log.LogError("Trying to restore a game without clients! Aborting");
                return;
            }

            _isRestoring = true;
            this._isBelvoraAnalyticsSession = isBelvoraAnalyticsSession;
            this._currentGame = gameToRestore;
            this._clientsToStart = registeredClients;
            this._useTeleportMode = isTeleportNeeded;

            _potentiallyRunningClients = new List<Computer>(registeredClients);

            this._connectionToGmGame?.DeregisterListeners();

            UkiyoBifrostHandler handler = new UkiyoBifrostHandler("RestoreWorld", this._pathFinder, this._uploadManager, gameToRestore, SerializableVersion.STANDARD_VERSION, _gameHandler, _licenseHandler, _gameSettingsManager, this._computerManager);
            _connectionToGmGame = handler;

            // Unlike StartProgram, no ConnectionToGameClosed listener is registered on this path.
            _connectionToGmGame.StopGameResponseReceivedAction.Listener.RegisterMasterListener(HandleGmGameStopResponse);

            handler.StartServer(OnUkiyoRunningForRestore);

        }

        /// <summary>
        /// Server-running callback for restore. It wires handshake failure, the pre-restore
        /// handshake and GM readiness to their handlers, then launches the GM game in restore mode.
        /// </summary>
        private void OnUkiyoRunningForRestore(GameType game, ushort serverPort)
        {
            Log.LogInfo($"Started Server to samsara at {serverPort}");

            _connectionToGmGame.GameNetworkStateChangedAction.Listener.RegisterListener(UkiyoBifrostHandlerCore.GameNetworkState.HandshakeFailed, () =>
            {
                this.LogError(game, $"[RunningGamesManager] Handshake to gm Game {game} failed!");
            });
            // HandshakeSuccess is the step after the pre-restore handshake. The handler removes
            // itself so the session data is sent only once.
            _connectionToGmGame.GameNetworkStateChangedAction.Listener.RegisterListener(UkiyoBifrostHandlerCore.GameNetworkState.HandshakeSuccess, OnHandshakeBeforeRestoreSuccessful);
            _connectionToGmGame.GameNetworkStateChangedAction.Listener.RegisterListener(UkiyoBifrostHandlerCore.GameNetworkState.MasterClientReadyForClientGames, RestoreClientGames);

            Log.LogInfo("Starting GM game");

            // Set only when the GM launch succeeds. RestoreClientGames sets it anyway on
            // MasterClientReadyForClientGames.
            if (MasterLauncherApp.GameHandler.RestoreGMGame(game, serverPort, MasterLauncherApp.GmClientId, _useTeleportMode, LogError))
            {
                _isGmGameRunning = true;
            }
        }

        /// <summary>
        /// Registers each PC with the tracker under its launcher client ID and remote host name,
        /// skipping clients already present. It then sends the tracker's restore session to the GM
        /// game.
        /// </summary>
        private void OnHandshakeBeforeRestoreSuccessful()
        {
            Log.LogInfo("Handshake before restore successful -> sending the session data");

            _connectionToGmGame.GameNetworkStateChangedAction.Listener.DeregisterListener(UkiyoBifrostHandlerCore.GameNetworkState.HandshakeSuccess, OnHandshakeBeforeRestoreSuccessful);

            BelvoraTracker tracker = MasterLauncherApp.BelvoraTracker;
            foreach (Computer pc in _clientsToStart)
            {
                string clientHostName = pc.Client.RemoteComputerName;
                BelvoraClient client = new BelvoraClient()
                {
                    ClientId = pc.GetClientID(),
                    ComputerHostName = clientHostName
                };

                tracker.AddBelvoraClientIfAbsent(client);
            }

            BelvoraSession session = tracker.GetSessionForRestoring();
            Log.LogInfo($"Sending session data for restore, waiting for the GM IP and port information. Session: {session}");

            _connectionToGmGame.SendSessionDataForRestoring(session);
        }

        /// <summary>
        /// Runs when the restored GM is ready for clients. Only the port is taken from the GM
        /// handler here, not the IP. Any exception while launching is logged and ends the restore
        /// attempt without raising FailedToRestoreGame.
        /// </summary>
        private void RestoreClientGames()
        {
            _isGmGameRunning = true;

            // Both listeners are removed first so a repeated MasterClientReadyForClientGames does not register a
            // second HandleNewClient or relaunch the clients.
            _connectionToGmGame.GameNetworkStateChangedAction.Listener.DeregisterListener(UkiyoBifrostHandlerCore.GameNetworkState.MasterClientReadyForClientGames, RestoreClientGames);
            _connectionToGmGame.ClientConnectedToGameAction.Listener.DeregisterMasterListener(HandleNewClient);

            Log.LogInfo("Restoring the games on the clients!");

            try
            {
                _gameServerPort = _connectionToGmGame.GmGamePort;

                if (_gameSettingsManager.DoWeNeedToStartClientsSequentially(_currentGame))
                {
                    // Sequential restore stops right away if the first client has no live link,
                    // raises FailedToRestoreGame and switches to the HandleNewClient listener.
                    if (_clientsToStart.Count == 0 || _clientsToStart[0].Client == null || _clientsToStart[0].Client.ConnectionState != BifrostClient.ConnectionStatus.Connected)
                    {
                        Log.LogError("Could not restore the game on all clients because there was a problem with the connection to one of the clients for which the game should be started!");
                        AbortSequentialRestore();
                        return;
                    }

                    // A master listener rather than a single-use one;
                    // RestoreNextPlayerSequentially removes it on entry and re-adds it before each
                    // further launch.
                    _connectionToGmGame.ClientConnectedToGameAction.Listener.RegisterMasterListener(RestoreNextPlayerSequentially);

                    Computer pc = _clientsToStart[0];
                    _connectionToLauncherClients.RestoreGameOn(pc, _currentGame, pc.Player.UserID, _gameServerPort, _useTeleportMode, MasterLauncherApp.GameSettingsHandler.ReadSettingsFromFile());
                }
                else
                {
                    // With _isRestoring set, HandleNewClient itself starts the restored session
                    // once every PC is connected.
                    _connectionToGmGame.ClientConnectedToGameAction.Listener.RegisterMasterListener(HandleNewClient);

                    foreach (Computer pc in _clientsToStart)
                    {
                        _connectionToLauncherClients.RestoreGameOn(pc, _currentGame, pc.Player.UserID, _gameServerPort, _useTeleportMode, MasterLauncherApp.GameSettingsHandler.ReadSettingsFromFile());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"There was an exception when trying to restore the game: {ex}");
            }
        }

        /// <summary>
        /// Ends a sequential restore that cannot go on: raises FailedToRestoreGame and switches to
        /// the HandleNewClient listener.
        /// </summary>
        private void AbortSequentialRestore()
        {
            // Cleared so that later connects handled by HandleNewClient do not start the restored
            // session.
            _isRestoring = false;
            FailedToRestoreGame.Invoke(_currentGame, $"[RunningGamesManager] Failed to restore the game {_currentGame}, because at least one client could not be connected to the game!");
            _connectionToGmGame.ClientConnectedToGameAction.Listener.RegisterMasterListener(HandleNewClient);
        }

        /// <summary>
        /// Runs on each client connect during sequential restore. A client with a dead link stops
        /// the chain, raises FailedToRestoreGame and switches to the HandleNewClient listener.
        /// </summary>
        private void RestoreNextPlayerSequentially(ushort clientID)
        {
            Log.LogInfo($"[RGM] RestoreNextPlayerSequentially ID {clientID}");

            try
            {
                // Removed on entry and re-added just before the next launch, so each launch is
                // followed by exactly one handling of a connect.
                _connectionToGmGame.ClientConnectedToGameAction.Listener.DeregisterMasterListener(RestoreNextPlayerSequentially);

                // While _isRestoring is true, this may already have started the restored session
                // if the connect completed the set.
                HandleNewClient(clientID);

                Computer notStartedPc = null;

                foreach (Computer pc in _clientsToStart)
                {
                    if (pc.CurrentGameState != Computer.GameStates.ConnectedToMasterClient)
                    {
                        notStartedPc = pc;
                        break;
                    }
                }

                if (notStartedPc != null)
                {
                    // Only a PC whose launcher link is Connected gets a launch; any other state
                    // ends the chain through AbortSequentialRestore.
                    if (notStartedPc.Client == null || notStartedPc.Client.ConnectionState != BifrostClient.ConnectionStatus.Connected)
                    {
                        Log.LogError("Could not restore the game on all clients because there was a problem with the connection to one of the clients for which the game should be started!");
                        AbortSequentialRestore();
                        return;
                    }

                    _connectionToGmGame.ClientConnectedToGameAction.Listener.RegisterMasterListener(RestoreNextPlayerSequentially);
                    _connectionToLauncherClients.RestoreGameOn(notStartedPc, _currentGame, notStartedPc.Player.UserID, _gameServerPort, _useTeleportMode, MasterLauncherApp.GameSettingsHandler.ReadSettingsFromFile());
                }
                else
                {
                    bool pcsAllReadyAndConnected = true;
                    foreach (Computer pc in _clientsToStart)
                    {
                        if (pc.CurrentGameState != Computer.GameStates.ConnectedToMasterClient)
                        {
                            pcsAllReadyAndConnected = false;
                            break;
                        }
                    }

                    if (pcsAllReadyAndConnected)
                    {
                        // Guard against starting the restored session twice, since HandleNewClient
                        // above may already have done it and cleared the flag.
                        if (_isRestoring)
                        {
                            _isRestoring = false;
                            _connectionToGmGame.StartRestoredSession();
                            RestoringCompleteAction.BeginInvoke();
                        }
                    }
                    else
                    {
                        _isRestoring = false;

                        string errorMessage = $"[RunningGamesManager] Failed to restore the game {_currentGame}, because at least one client could not be connected to the game!";
                        Log.LogInfo(errorMessage);
                        FailedToRestoreGame.Invoke(_currentGame, errorMessage);
                    }

                    // After the chain ends, later connects are handled by HandleNewClient.
                    _connectionToGmGame.ClientConnectedToGameAction.Listener.RegisterMasterListener(HandleNewClient);
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"There was an exception when trying to restore the next player: {ex}");
            }
        }

        /// <summary>
        /// Adds to the same list object given to the last start or restore, ignoring duplicates. It
        /// does not add to _potentiallyRunningClients, so StopGame only stops this PC if it was
        /// also started through StartGameOnClient.
        /// </summary>
        public void AddClientToStart(Computer pc)
        {
            if(!_clientsToStart.Contains(pc))
            {
                _clientsToStart.Add(pc);
            }
        }

        /// <summary>
        /// Sends the same already serialized bytes to each PC in _clientsToStart and nothing to the
        /// GM game.
        /// </summary>
        public void SendSessionToClients(byte[] serializedSessionData)
        {
            foreach (Computer client in _clientsToStart)
            {
                this._connectionToLauncherClients.SendSessionToClient(client, serializedSessionData);
            }
        }

        /// <summary>
        /// Values raised on GameStartEventDistributor.
        /// </summary>
        public enum GameStartEvents
        {
            AnErrorOccurred,
            ClientConnectedToGame
        }
    }
}
