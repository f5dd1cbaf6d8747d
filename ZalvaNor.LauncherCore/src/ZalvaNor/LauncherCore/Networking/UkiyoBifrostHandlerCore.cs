/*
 * Hosts the launcher's side of a UkiyoBifrost network world that a game connects to, relaying
 * handshake results, disconnects and stop-game responses to listeners through RegistrableAction
 * events. The constructor gives each instance a unique ID from a locked static counter, builds a
 * world named after it, and registers the handshake, stop-response and Belvora stream listeners.
 * StartServer opens the fixed port; once the server runs, OnServerRunning adds the
 * handshake-result and disconnect listeners and reports the local TCP port. SendStopMessage
 * records a deadline that a background thread polls, so a stop request that gets no answer still
 * produces a StopGameResponseReceivedAction. DeregisterListeners undoes the registrations made by
 * the constructor and OnServerRunning.
 */
using ZalvaNor.Bifrost;
using ZalvaNor.Bifrost.Util;
using ZalvaNor.Belvora;
using ZalvaNor.Belvora.Serialization;
using ZalvaNor.Belvora.Session;
using ZalvaNor.LauncherCore.Util;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;
using System;
using System.Collections.Generic;
using System.Threading;
using UkiyoBifrost;
using UkiyoBifrost.Components;

namespace ZalvaNor.LauncherCore.Networking
{
    public class UkiyoBifrostHandlerCore : IFixedBifrostWorld
    {
        #region fields

        /// <summary>
        /// Counter shared by all instances; it is incremented only under _idLock, so instances
        /// created concurrently still get distinct IDs.
        /// </summary>
        private static int _nextID = 0;
        private static SmartReadWriteLock _idLock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// Port passed to the world's StartServer; the port reported to callers is read back from
        /// the server's LocalTcpPort.
        /// </summary>
        public const int UKIYO_BIFROST_LAUNCHER_PORT = 49197;

        #endregion

        #region variables

        protected UkiyoBifrostWorld _UkiyoBifrostWorld;

        protected SettingsManager _SettingsManager;
        protected PathFinder _PathFinder;

        protected int _ObjectID;
        /// <summary>
        /// Stored by StartServer and invoked from OnServerRunning, so StartServer must run before
        /// OnServerRunning is triggered.
        /// </summary>
        private Action<GameType, ushort> _callOnServerRunning;

        protected GameType _Game;

        private BelvoraStreamConnector _belvoraStreamConnector;
        private Thread _responseTimeoutThread;

        #region properties

        public BifrostWorld BifrostWorld
        {
            get
            {
                return _UkiyoBifrostWorld;
            }
        }

        public RegistrableAction<GameNetworkState> GameNetworkStateChangedAction { get; } = new RegistrableAction<GameNetworkState>();

        public RegistrableAction<GameType, ushort> StopGameResponseReceivedAction { get; } = new RegistrableAction<GameType, ushort>();

        /// <summary>
        /// Milliseconds a stop request may wait for a response before the timeout thread reports
        /// one itself.
        /// </summary>
        private float _stopResponseWaitTime = 10000;
        /// <summary>
        /// Deadline per game for an outstanding stop request; an entry is removed when a response
        /// arrives or its deadline passes, always under _responseTimeoutLock.
        /// </summary>
        private Dictionary<GameType, DateTime> _stopResponseTimeoutByGame = new Dictionary<GameType, DateTime>();
        private SmartReadWriteLock _responseTimeoutLock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);

        public enum GameNetworkState
        {
            HandshakeSuccess,
            HandshakeFailed,
            MasterClientReadyForClientGames,
            ConnectionToGameClosed
        }

        #endregion
        #endregion

        #region constructors

        public UkiyoBifrostHandlerCore(string worldName, PathFinder pathFinder, GameType game, SerializableVersion gameVersion, SettingsManager settingsManager, BelvoraTracker belvoraTracker)
        {
            // Example: after two earlier instances, this one gets ID 2 and the counter moves to 3.
            _ObjectID = _idLock.ExecuteWithWriteLock(() =>
            {
                var toReturn = _nextID;
                _nextID++;
                return toReturn;
            });

            BifrostLog.LogInfo(this, string.Format("[UkiyoBifrostHandler] Created object with ID {0}", _ObjectID));

            _PathFinder = pathFinder;
            _Game = game;
            _SettingsManager = settingsManager;
            // The ID suffix keeps world names distinct, e.g. worldName "W" with ID 2 gives "W_2".
            _UkiyoBifrostWorld = new UkiyoBifrostWorld(string.Format("{0}_{1}", worldName, _ObjectID), game, gameVersion);

            _UkiyoBifrostWorld.HandShaker.ClientGameHandShakeAction.Listener.RegisterMasterListener(HandleGamesHandshakeStartMessage);
            _UkiyoBifrostWorld.SessionAndGame.StopGameResponseAction.Listener.RegisterMasterListener(HandleStopGameResponse);

            _belvoraStreamConnector = new BelvoraStreamConnector(_UkiyoBifrostWorld, belvoraTracker);
            _belvoraStreamConnector.RegisterListeners();

            BelvoraSerializer.HookupSerializers(_UkiyoBifrostWorld.SerializerManager);
        }

        /// <summary>
        /// Clears the deadline before notifying so the timeout thread does not also report this
        /// game; the game's own timeout value is forwarded unchanged.
        /// </summary>
        private void HandleStopGameResponse(GameType gameToStop, ushort stopGameTimeout)
        {
            ClearResponseTimeout(gameToStop);
            StopGameResponseReceivedAction.Invoke(gameToStop, stopGameTimeout);
        }

        #endregion

        #region network handling

        /// <summary>
        /// Answers a game's handshake start by sending the current client settings and player
        /// offset.
        /// </summary>
        private void HandleGamesHandshakeStartMessage()
        {
            _UkiyoBifrostWorld.HandShaker.ClientGameSettingsAndOffset(_SettingsManager.GetClientSettings(),
                _SettingsManager.GetPlayerOffset());
        }

        /// <summary>
        /// Invokes callOnServerRunning once the server reaches Running: immediately if it is
        /// already running after StartServer, otherwise later through a state-change listener.
        /// </summary>
        public void StartServer(Action<GameType, ushort> callOnServerRunning)
        {
            _callOnServerRunning = callOnServerRunning;

            _UkiyoBifrostWorld.StartServer(UKIYO_BIFROST_LAUNCHER_PORT);

            if (_UkiyoBifrostWorld.Network.Server.CurrentState != BifrostServer.ServerState.Running)
            {
                _UkiyoBifrostWorld.Network.Server.ServerStateChange.Listener.RegisterListener(BifrostServer.ServerState.Running,
                    OnServerRunning);
            }
            else
            {
                OnServerRunning();
            }
        }

        /// <summary>
        /// Virtual so derived handlers can extend it; an override that skips the base call loses
        /// these listeners and the port callback.
        /// </summary>
        public virtual void OnServerRunning()
        {
            _UkiyoBifrostWorld.HandShaker.HandShakeResultAction.Listener.RegisterMasterListener(HandleHandshakeFinished);
            _UkiyoBifrostWorld.Network.ClientDisconnectedAction.Listener.RegisterMasterListener(HandleGameDisconnected);
            _callOnServerRunning.Invoke(_Game, _UkiyoBifrostWorld.Network.Server.LocalTcpPort);
        }

        private void HandleGameDisconnected(BifrostClient disconnectedClient)
        {
            GameNetworkStateChangedAction.Invoke(GameNetworkState.ConnectionToGameClosed);
        }

        private void HandleHandshakeFinished(HandShaker.HandShakeResult result)
        {
            if (result != HandShaker.HandShakeResult.Success)
            {
                GameNetworkStateChangedAction.Invoke(GameNetworkState.HandshakeFailed);
                return;
            }

            GameNetworkStateChangedAction.Invoke(GameNetworkState.HandshakeSuccess);
        }

        /// <summary>
        /// gameToStop only keys the deadline, which is set to the current time plus 10000 ms before
        /// the message is sent; StopGame itself is called without a game.
        /// </summary>
        public void SendStopMessage(GameType gameToStop)
        {
            SetResponseTimeout(gameToStop, DateTime.Now.AddMilliseconds(_stopResponseWaitTime));
            _UkiyoBifrostWorld.SessionAndGame.StopGame();
        }

        public void Close()
        {
            _UkiyoBifrostWorld.CloseWorld();
        }

        #endregion

        #region Belvora handling

        public void SendBelvoraSessionToGame(BelvoraSession session)
        {
            _UkiyoBifrostWorld.BelvoraStream.UpdateBelvoraSession(session);
        }

        #endregion

        #region response timeout

        /// <summary>
        /// Adds or replaces the game's deadline and starts the polling thread if none is running;
        /// doing both under the lock keeps at most one poller alive.
        /// </summary>
        private void SetResponseTimeout(GameType gameToStop, DateTime timeout)
        {
            _responseTimeoutLock.ExecuteWithWriteLock(() =>
            {
                if (!_stopResponseTimeoutByGame.ContainsKey(gameToStop))
                {
                    _stopResponseTimeoutByGame.Add(gameToStop, timeout);
                }
                else
                {
                    _stopResponseTimeoutByGame[gameToStop] = timeout;
                }

                if (_responseTimeoutThread == null)
                {
                    _responseTimeoutThread = new Thread(CheckResponseTimeout);
                    _responseTimeoutThread.Start();
                }
            });
            
        }

        private void ClearResponseTimeout(GameType responsiveGame)
        {
            _responseTimeoutLock.ExecuteWithWriteLock(() =>
            {
                if (_stopResponseTimeoutByGame.ContainsKey(responsiveGame))
                {
                    _stopResponseTimeoutByGame.Remove(responsiveGame);
                }
            });
        }

        /// <summary>
        /// Polls once a second, so a timeout is reported up to about a second late, with a timeout
        /// value of 1, and then removed. The thread ends when every checked deadline has expired;
        /// e.g. three pending games with one expired keep it polling, while an empty map ends it at
        /// once.
        /// </summary>
        private void CheckResponseTimeout()
        {
            bool threadShouldExit = false;

            while (!threadShouldExit)
            {
                Thread.Sleep(1000);
                threadShouldExit = _responseTimeoutLock.ExecuteWithWriteLock(() =>
                {
                    List<GameType> gamesToRemove = new List<GameType>();
                    int checkedGameCount = 0;
                    foreach (var game in _stopResponseTimeoutByGame.Keys)
                    {
                        if (DateTime.Now > _stopResponseTimeoutByGame[game])
                        {
                            // Invoked on the thread pool so listeners do not run while the lock is
                            // held.
                            ThreadPool.QueueUserWorkItem((object callback) =>
                            {
                                StopGameResponseReceivedAction.Invoke(game, 1);
                            });
                            gamesToRemove.Add(game);
                        }
                        checkedGameCount++;
                    }
                    // Removed after the loop because the dictionary cannot change while its keys
                    // are being enumerated.
                    foreach (var game in gamesToRemove)
                    {
                        _stopResponseTimeoutByGame.Remove(game);
                    }

                    if (checkedGameCount == gamesToRemove.Count)
                    {
                        // Reset under the same lock that SetResponseTimeout uses, so a later stop
                        // request starts a new thread.
                        _responseTimeoutThread = null;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                });
            }
        }

        #endregion

        /// <summary>
        /// The null-conditional calls let this run without throwing when the world, its network or
        /// the stream connector is null.
        /// </summary>
        public virtual void DeregisterListeners()
        {
            BifrostLog.LogInfo(this, string.Format("[UkiyoBifrostHandler] Object with ID {0} deregisters its listeners!", _ObjectID));
            _belvoraStreamConnector?.DeregisterListeners();
            _UkiyoBifrostWorld?.HandShaker.ClientGameHandShakeAction.Listener.DeregisterMasterListener(HandleGamesHandshakeStartMessage);
            _UkiyoBifrostWorld?.SessionAndGame.StopGameResponseAction.Listener.DeregisterMasterListener(HandleStopGameResponse);
            _UkiyoBifrostWorld?.HandShaker.HandShakeResultAction.Listener.DeregisterMasterListener(HandleHandshakeFinished);
            _UkiyoBifrostWorld?.Network?.ClientDisconnectedAction.Listener.DeregisterMasterListener(HandleGameDisconnected);
        }
    }
}
