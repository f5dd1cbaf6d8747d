/*
 * Tracks per-client, per-game deadlines for stopping a game and runs a callback when a deadline
 * passes without being cleared. SetGameStopTimeout records a deadline 20 seconds ahead, replacing
 * any earlier one for the same client and game. If no checker is running, it starts CheckTimeouts
 * on the thread pool. ClearGameStopTimeout removes the deadline once the stop is confirmed.
 * CheckTimeouts polls once a second, queues callbacks for expired entries and removes them, and it
 * ends and resets the running flag once nothing is left. The flag is read and set only under
 * _lock, so SetGameStopTimeout starts at most one checker at a time.
 */
using ZalvaNor.Bifrost;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Util;
using LauncherApp;
using LauncherApp.Logic;
using System;
using System.Collections.Generic;
using System.Threading;

namespace MasterLauncher.Network
{
    public class StopGameTimeoutHandler
    {
        
        /// <summary>
        /// Inner dictionaries can be left empty by ClearGameStopTimeout; CheckTimeouts counts them
        /// as having no deadlines and removes them.
        /// </summary>
        private readonly Dictionary<BifrostClient, Dictionary<GameType, TimeoutInformation>> _timeoutByClientAndGame = new Dictionary<BifrostClient, Dictionary<GameType, TimeoutInformation>>();
        private readonly SmartReadWriteLock _lock = new SmartReadWriteLock(System.Threading.LockRecursionPolicy.NoRecursion);
        private float _stopGameTimeoutSeconds = 20.0f;
        /// <summary>
        /// Read and changed only under _lock. It is true from the moment a checker is queued until
        /// that checker finds no deadlines left.
        /// </summary>
        private bool _timeoutThreadRunning = false;

        public void SetGameStopTimeout(Computer pc, GameType gameToStop, Action<GameType> callOnStopGameTimeoutAction)
        {
            // The deadline is taken in UTC before the lock, so waiting for the lock does not push
            // it back.
            DateTime timeout = DateTime.UtcNow.AddSeconds(_stopGameTimeoutSeconds);
            TimeoutInformation timeoutInformation = new TimeoutInformation { Timeout = timeout, CallOnTimeoutAction = callOnStopGameTimeoutAction };
            _lock.ExecuteWithWriteLock(() =>
            {
                if (_timeoutByClientAndGame.TryGetValue(pc.Client, out Dictionary<GameType, TimeoutInformation> timeoutsForClient))
                {
                    // Replaces the deadline and callback for this game, restarting the full 20
                    // seconds.
                    timeoutsForClient[gameToStop] = timeoutInformation;
                }
                else
                {
                    _timeoutByClientAndGame.Add(pc.Client, new Dictionary<GameType, TimeoutInformation> { { gameToStop, timeoutInformation } });
                }

                if (!_timeoutThreadRunning)
                {
                    // The flag is set in the same locked step that queues the checker, so a
                    // concurrent call cannot queue a second one.
                    ThreadPool.QueueUserWorkItem((callback) => CheckTimeouts());
                    _timeoutThreadRunning = true;
                }
            });
        }

        public void ClearGameStopTimeout(BifrostClient sender, GameType stoppedGame)
        {
            _lock.ExecuteWithWriteLock(() =>
            {
                // Clearing an unknown client or game does nothing.
                if (_timeoutByClientAndGame.TryGetValue(sender, out Dictionary<GameType, TimeoutInformation> timeoutsForClient))
                {
                    if (timeoutsForClient.ContainsKey(stoppedGame))
                        timeoutsForClient.Remove(stoppedGame);
                }
            });
        }

        public void CheckTimeouts()
        {
            while (true)
            {
                // The lambda returns true only when no deadlines remain, and that ends the loop.
                if (_lock.ExecuteWithWriteLock(() =>
                {
                    List<(BifrostClient, GameType)> gamesHadTimedOut = new List<(BifrostClient, GameType)>();

                    foreach (BifrostClient client in _timeoutByClientAndGame.Keys)
                    {
                        foreach (KeyValuePair<GameType, TimeoutInformation> timeoutAndGame in _timeoutByClientAndGame[client])
                        {
                            // A deadline set at t = 0 expires on the first check after t = 20 s.
                            // With one-second polling, the callback is queued roughly up to a
                            // second after the deadline.
                            if (timeoutAndGame.Value.Timeout < DateTime.UtcNow)
                            {
                                // Don't block the writing thread, because callback could send another message with it's own lock
                                Action<GameType> callOnTimeout = timeoutAndGame.Value.CallOnTimeoutAction;
                                if (callOnTimeout != null)
                                {
                                    ThreadPool.QueueUserWorkItem((callback) => callOnTimeout.Invoke(timeoutAndGame.Key));
                                }
                                // Expired entries are collected and removed after the loops,
                                // because changing a dictionary while it is being enumerated
                                // throws.
                                gamesHadTimedOut.Add((client, timeoutAndGame.Key));
                            }
                        }
                    }

                    foreach ((BifrostClient, GameType) clientAndGame in gamesHadTimedOut)
                    {
                        BifrostClient client = clientAndGame.Item1;
                        GameType game = clientAndGame.Item2;

                        if (_timeoutByClientAndGame.TryGetValue(client, out var gamesToTimeouts))
                        {
                            if (gamesToTimeouts.ContainsKey(game))
                                gamesToTimeouts.Remove(game);

                            // A client with no remaining deadlines is removed, so the map only
                            // keeps clients that still have pending stops.
                            if (gamesToTimeouts.Count == 0) _timeoutByClientAndGame.Remove(client);
                        }
                    }

                    // True means no deadlines remain. The loop then stops and
                    // clears the running flag.
                    bool noTimeoutsLeft = true;

                    foreach (KeyValuePair<BifrostClient, Dictionary<GameType, TimeoutInformation>> keyValuePair in _timeoutByClientAndGame)
                    {
                        if (keyValuePair.Value.Count > 0)
                        {
                            noTimeoutsLeft = false;
                            break;
                        }
                    }

                    if (noTimeoutsLeft)
                    {
                        // Clear also drops clients whose inner dictionaries were emptied by
                        // ClearGameStopTimeout, leaving the map empty for the next checker.
                        _timeoutByClientAndGame.Clear();
                        _timeoutThreadRunning = false;
                        return true;
                    }
                    return false;
                }))
                {
                    break;
                }

                // The sleep happens outside the lock, so set and clear calls can proceed between
                // checks.
                Thread.Sleep(1000);
            }
            
        }

        /// <summary>
        /// A value type, so each dictionary entry holds its own copy of the deadline and the
        /// callback.
        /// </summary>
        private struct TimeoutInformation
        {
            public DateTime Timeout;
            public Action<GameType> CallOnTimeoutAction;
        }
    }

}
