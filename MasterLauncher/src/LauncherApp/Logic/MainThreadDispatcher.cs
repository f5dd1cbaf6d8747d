/*
 * Collects actions from any thread in one static queue and runs them whenever DispatchOnMainThread
 * is called. The static constructor hands Enqueue to RegistrableActionDelegates, so work queued
 * through that delegate lands in this same queue.
 */
using ZalvaNor.LauncherCore.Util;
using ZalvaNor.Util;
using System;
using System.Collections.Generic;

namespace LauncherApp.Logic
{
    internal class MainThreadDispatcher
    {
        private static readonly Queue<Action> _executionQueue = new Queue<Action>();
        public static void Enqueue(Action action)
        {
            lock (_executionQueue)
            {
                _executionQueue.Enqueue(action);
            }
        }

        /// <summary>
        /// Keeps draining until the queue is empty, so actions that earlier actions queue during
        /// this call also run now. Null entries are skipped.
        /// </summary>
        public void DispatchOnMainThread()
        {
            // Actions run after the lock is released, so an action may wait on another thread
            // that calls Enqueue.
            while (true)
            {
                Action action;
                lock (_executionQueue)
                {
                    if (_executionQueue.Count == 0)
                    {
                        break;
                    }
                    action = _executionQueue.Dequeue();
                }
                action?.Invoke();
            }
        }

        private static MainThreadDispatcher _instance = null;
        private static bool _wasInstanceInitialized = false;

        static MainThreadDispatcher()
        {
            RegistrableActionDelegates.EnqueueOnMainThread = Enqueue;
        }

        private static void LogActionInfo(Delegate action)
        {
        }

        public static MainThreadDispatcher Instance
        {
            get
            {
                // Created on first access; later calls return the same instance.
                if(_wasInstanceInitialized)
                {
                    return _instance;
                }

                _instance = new MainThreadDispatcher();
                _wasInstanceInitialized = true;

                return _instance;
            }
        }
    }
}
