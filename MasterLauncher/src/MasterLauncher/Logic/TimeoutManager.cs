/*
 * Tracks a soft deadline and a hard deadline a fixed gap after it, and fires an action when each
 * one passes. SetTimeout stores both under a write lock and starts a polling thread on first use.
 * That thread checks the clock under a read lock every _timeBetweenChecks milliseconds, fires each
 * action at most once per deadline and then resets that deadline to DateTime.MaxValue.
 * ClearTimeout parks both deadlines at MaxValue, and DeactivateTimeoutManager ends the loop after
 * its current sleep.
 */
using ZalvaNor.Util;
using System;
using System.Threading;

namespace MasterLauncher.Logic
{
    public class TimeoutManager
    {
        public RegistrableAction SoftTimeoutReachedAction { get; } = new RegistrableAction();

        public RegistrableAction HardTimeoutReachedAction { get; } = new RegistrableAction();

        private double _timeBetweenSoftAndHardTimeout;

        private int _timeBetweenChecks = 60000;

        private Thread _timeoutThread;

        SmartReadWriteLock _threadLock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);

        DateTime _softTimeout = DateTime.MaxValue;

        DateTime _hardTimeout = DateTime.MaxValue;

        bool _isThreadStopped;

        public TimeoutManager(TimeSpan timeBetweenSoftAndHardTimeout, int timeBetweenChecks = 60000)
        {
            _timeBetweenSoftAndHardTimeout = timeBetweenSoftAndHardTimeout.TotalMilliseconds;
            _timeBetweenChecks = timeBetweenChecks;
        }

        public void SetTimeout(TimeSpan timeOffset)
        {
            // Relative form: with a 2-minute gap, SetTimeout of 5 minutes puts the soft timeout 5
            // minutes and the hard timeout 7 minutes from now, in UTC.
            SetTimeout(DateTime.UtcNow.AddMilliseconds(timeOffset.TotalMilliseconds));
        }

        /// <summary>
        /// Compared against DateTime.UtcNow, so the value must be UTC; calling again moves both
        /// deadlines and can re-arm actions that already fired.
        /// </summary>
        public void SetTimeout(DateTime softTimeout)
        {
            if (_isThreadStopped)
            {
                Log.LogError("[TimeoutManager] The timeout manager can no longer be used after calling DeactivateTimeoutManager!");
                return;
            }

            Log.LogInfo("[TimeoutManager] Setting the soft timeout to " + softTimeout.ToLongTimeString());

            _threadLock.ExecuteWithWriteLock(() =>
            {
                _softTimeout = softTimeout;
                _hardTimeout = softTimeout.AddMilliseconds(_timeBetweenSoftAndHardTimeout);

                // Start the thread if it does not exist already
                if (_timeoutThread == null)
                {
                    _timeoutThread = new Thread(WaitForTimeout);
                    _timeoutThread.Start();
                }
            });
        }

        public void ClearTimeout()
        {
            Log.LogInfo("[TimeoutManager] Hard and soft timeout cleared");

            _threadLock.ExecuteWithWriteLock(() =>
            {
                _hardTimeout = DateTime.MaxValue;
                _softTimeout = DateTime.MaxValue;
            });
        }

        public void DeactivateTimeoutManager()
        {
            Log.LogInfo("[TimeoutManager] Deactivating timeout manager");
            _isThreadStopped = true;
        }

        private void WaitForTimeout()
        {
            while (!_isThreadStopped)
            {
                _threadLock.ExecuteWithReadLock(() =>
                {
                    if (DateTime.UtcNow > _softTimeout)
                    {
                        Log.LogInfo("[TimeoutManager] Soft timeout reached");
                        SoftTimeoutReachedAction.BeginInvoke();

                        _softTimeout = DateTime.MaxValue;
                    }

                    if (DateTime.UtcNow > _hardTimeout)
                    {
                        Log.LogInfo("[TimeoutManager] Hard timeout reached");
                        HardTimeoutReachedAction.BeginInvoke();

                        _hardTimeout = DateTime.MaxValue;
                    }
                });

                // A deadline is noticed up to one check interval late (60 seconds by default), and
                // deactivation also takes effect only after this sleep.
                Thread.Sleep(_timeBetweenChecks);
            }

            Log.LogInfo("[TimeoutManager] Timeout thread stopped");
        }
    }
}
