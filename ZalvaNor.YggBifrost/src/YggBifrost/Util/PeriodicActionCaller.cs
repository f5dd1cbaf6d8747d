/*
 * Calls one action repeatedly on its own background thread, sleeping a fixed number of
 * milliseconds before each call. StartPeriodicCallThread creates and starts that thread.
 * StopPeriodicCallThread only sets a flag, which the loop checks after its next sleep. The loop
 * then ends without calling the action again.
 */
using System;
using System.Threading;
using ZalvaNor.Util;

namespace YggBifrost.Util {
    public class PeriodicActionCaller {
        private Thread _periodicCallThread;
        private Action _periodicCallAction;
        private bool _isPeriodicCallStopping;

        private SmartReadWriteLock _periodicCallLock = new SmartReadWriteLock(System.Threading.LockRecursionPolicy.NoRecursion);
        private int _waitTime = 60000;

        public PeriodicActionCaller(Action actionToCall, int waitTimeBetweenCalls) {
            _periodicCallAction = actionToCall;
            _waitTime = waitTimeBetweenCalls;
        }

        public void StartPeriodicCallThread() {
            _periodicCallLock.ExecuteWithWriteLock(() => {
                if (_periodicCallThread != null)
                {
                    Log.LogWarning("[SessionSave] Periodic save thread is already running!");
                    return;
                }
                // The flag is cleared before the thread starts, so a stop requested earlier cannot
                // end the new loop at once.
                _isPeriodicCallStopping = false;
                _periodicCallThread = new Thread(PeriodicCallLoop);
                _periodicCallThread.Start();
            });
        }

        public void StopPeriodicCallThread() {
            _periodicCallLock.ExecuteWithWriteLock(() => _isPeriodicCallStopping = true);
        }

        void PeriodicCallLoop() {
            bool runThread = true;
            while (runThread)
            {
                // Because the sleep comes first, a wait of 60000 delays the first call by 60
                // seconds, and a stop can also take up to one full wait to end the loop.
                Thread.Sleep(_waitTime);
                _periodicCallLock.ExecuteWithReadLock(() => {
                    if (_isPeriodicCallStopping)
                    {
                        runThread = false;
                        return;
                    }
                    _periodicCallAction();
                });
            }
        }
    }
}
