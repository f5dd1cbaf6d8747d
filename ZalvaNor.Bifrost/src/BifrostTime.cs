/*
 * Keeps a shared millisecond clock for a BifrostWorld, counted from the master client's start-up.
 * The master client stamps TimeOnStartUp in InitializeOnMasterClient and answers each ping with
 * its current GetTime value. A client starts a background thread that pings the master every five
 * seconds. Each pong re-bases the client's TimeOnStartUp on the master's clock and adds a one-way
 * latency sample, and GetTime on a client adds the middle of the last five samples. RegisterRPC
 * has to run before that thread sends its first ping, since the send goes through _rpcPing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZalvaNor.Util;

namespace ZalvaNor.Bifrost
{

    public class BifrostTime : IFixedBifrostWorld
    {

        public BifrostWorld BifrostWorld { get; }

        /// <summary>
        /// Zero on the master client, whose own clock is the reference; otherwise the latency last
        /// chosen in OnPong.
        /// </summary>
        public uint Latency
        {
            get
            {
                if (BifrostWorld.Network.IsMasterClient)
                {
                    return 0;
                }
                return _lock.ExecuteWithReadLock(() => _latencyToMasterClient);
            }
        }

        /// <summary>
        /// DateTime.MinValue means not yet set; until InitializeOnMasterClient or a first pong sets
        /// it, GetTime logs a warning and returns 0.
        /// </summary>
        public DateTime TimeOnStartUp { get; private set; } = DateTime.MinValue;
        private uint _latencyToMasterClient;
        /// <summary>
        /// Time the pending ping went out; OnPong resets it to MinValue, so a non-MinValue value at
        /// the next send means the previous ping got no answer.
        /// </summary>
        private DateTime _latencySendTime = DateTime.MinValue;
        /// <summary>
        /// Up to five pairs of one-way latency and receive time, re-sorted by latency after each
        /// insert.
        /// </summary>
        private List<Tuple<uint, DateTime>> _latencies = new List<Tuple<uint, DateTime>>();
        private readonly SmartReadWriteLock _lock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);
        private BifrostRPC _rpcPing;
        private BifrostRPC<uint> _rpcPong;
        /// <summary>
        /// Loop flag for the measurement thread, changed only under the write lock, so a repeated
        /// InitializeOnClient returns without starting a second thread.
        /// </summary>
        private bool _isMeasuringLatency;
        private const int LATENCY_MEASUREMENT_INTERVAL = 5000;

        public BifrostTime(BifrostWorld bifrostWorld)
        {
            BifrostWorld = bifrostWorld ?? throw new ArgumentNullException();
        }

        public void InitializeOnMasterClient()
        {
            if (BifrostWorld.Network == null)
            {
                throw new NullReferenceException("[BifrostTime] (" + BifrostWorld.WorldName + ") BifrostWorld.Network has to exist before calling InitializeOnMasterClient!");
            }
            if (!BifrostWorld.Network.IsMasterClient)
            {
                throw new MethodAccessException("[BifrostTime] (" + BifrostWorld.WorldName + ") InitializeOnMasterClient can only be called from a master client!");
            }
            TimeOnStartUp = DateTime.UtcNow;
        }

        public void InitializeOnClient()
        {
            if (BifrostWorld.Network.Mode != BifrostNetwork.NetworkMode.Client)
            {
                throw new MethodAccessException("[BifrostTime] (" + BifrostWorld.WorldName + ") InitializeOnClient can only be called from a client! Not a master client.");
            }

            _lock.ExecuteWithWriteLock(() =>
            {
                if (_isMeasuringLatency)
                {
                    return;
                }
                // The thread rereads this flag each round, so StopTimeMeasurement ends it after at
                // most one more sleep of LATENCY_MEASUREMENT_INTERVAL.
                _isMeasuringLatency = true;
                new Thread(MeasureLatency).Start();
            });
        }

        public void StopTimeMeasurement() => _lock.ExecuteWithWriteLock(() => _isMeasuringLatency = false);

        public uint GetTime()
        {
            return _lock.ExecuteWithReadLock(() =>
            {
                if (TimeOnStartUp == DateTime.MinValue)
                {
                    Log.LogWarning("[BifrostTime] (" + BifrostWorld.WorldName + ") TimeOnStartup has not been set.");
                    return 0u;
                }
                // Elapsed wall time since start-up, truncated to whole milliseconds.
                var time = (uint)(DateTime.UtcNow - TimeOnStartUp).TotalMilliseconds;
                if (BifrostWorld.Network.IsMasterClient)
                {
                    return time;
                }
                // TimeOnStartUp was set so that elapsed time equals the master's timestamp at the
                // moment the pong arrived; adding the one-way latency accounts for its travel.
                // Example: master sent 10000, latency 40 ms, 100 ms since the pong gives 10140.
                return time + _latencyToMasterClient;
            });

        }

        private void MeasureLatency()
        {
            while (_lock.ExecuteWithReadLock(() => _isMeasuringLatency))
            {
                SendMeasurementPing();

                Thread.Sleep(LATENCY_MEASUREMENT_INTERVAL);
            }
        }

        private void SendMeasurementPing()
        {
            _lock.ExecuteWithReadLock(() =>
            {
                if (_latencySendTime != DateTime.MinValue)
                {
                    Log.LogError($"[BifrostTime] ({BifrostWorld.WorldName}) SendMeasurementPing: _latencySendTime was not reset," +
                                $" therefore a message was not received within {LATENCY_MEASUREMENT_INTERVAL}ms!");
                }
                _latencySendTime = DateTime.UtcNow;
            });

            _rpcPing.SendToMasterClient();
        }

        public void RegisterRPC()
        {
            _rpcPing = new BifrostRPC(BifrostWorld.Network, OnPing);
            _rpcPong = new BifrostRPC<uint>(BifrostWorld.Network, OnPong);
        }

        [RPC]
        private void OnPing(BifrostClient sender)
        {
            if (!BifrostWorld.Network.IsMasterClient)
            {
                Log.LogWarning("[BifrostTime] (" + BifrostWorld.WorldName + ") OnPing should only be called from a master client!");
                return;
            }

            // Replies only to the sender, carrying the master's current GetTime value.
            _rpcPong.SendToClient(sender, GetTime());
        }

        [RPC]
        private void OnPong(BifrostClient sender, uint milliseconds)
        {
            if (BifrostWorld.Network.Mode != BifrostNetwork.NetworkMode.Client)
            {
                Log.LogWarning("[BifrostTime] (" + BifrostWorld.WorldName + ") OnPing should only be called on a client!");
                return;
            }

            _lock.ExecuteWithWriteLock(() =>
            {
                var timeNow = DateTime.UtcNow;

                // recalculate _timeOnStartUp
                TimeOnStartUp = timeNow - TimeSpan.FromMilliseconds(milliseconds);

                // recalculate _latencyToMasterClient
                var latencySendTime = _latencySendTime;
                _latencySendTime = DateTime.MinValue;
                // Round trip from ping to pong; halving gives the one-way estimate. Example: pong
                // arriving 80 ms after the ping gives latency 80 and latencyOneWay 40.
                var latency = timeNow - latencySendTime;
                var latencyOneWay = (uint)latency.TotalMilliseconds / 2;

                // Keeps the window at five samples by dropping the earliest-received one before
                // adding the new one.
                if (_latencies.Count >= 5)
                {
                    RemoveOldestLatency();
                }

                _latencies.Add(new Tuple<uint, DateTime>(latencyOneWay, timeNow));
                _latencies.Sort((tuple1, tuple2) => tuple1.Item1.CompareTo(tuple2.Item1));
                // Picks the middle of the sorted samples: [30, 40, 45, 50, 60] gives index 2, so
                // 45; four samples [30, 40, 50, 60] also give index 2, the upper middle, 50.
                _latencyToMasterClient = _latencies[_latencies.Count / 2].Item1;
            });
        }

        /// <summary>
        /// The list is ordered by latency, not by time, so the oldest sample is found by its
        /// receive time rather than by position.
        /// </summary>
        private void RemoveOldestLatency()
        {
            if (_latencies.Count <= 0)
            {
                return;
            }
            if (_latencies.Count == 1)
            {
                _latencies.RemoveAt(0);
            }
            else
            {
                // On a non-empty list OrderBy yields the earliest-received tuple, and Remove
                // deletes that same instance.
                _latencies.Remove(_latencies.OrderBy(tuple => tuple.Item2).FirstOrDefault());
            }
        }
    }
}
