/*
 * Provides two locks whose Execute helpers enter the lock, run a delegate, and release it in
 * finally, so an exception thrown by the delegate does not leave the lock held. SmartLock wraps
 * Monitor on a private object. SmartReadWriteLock extends ReaderWriterLockSlim. A null delegate
 * runs nothing, and the Func forms return default(T) for it.
 */
using System;
using System.Threading.Tasks;

namespace ZalvaNor.Util
{
    public class SmartLock
    {
        private object _lock = new object();

        /// <summary>
        /// Lock and Unlock must be paired on the same thread; Monitor.Exit throws
        /// SynchronizationLockException when the caller does not hold the lock. Monitor is
        /// reentrant, so each nested Lock needs its own Unlock.
        /// </summary>
        public void Lock()
        {
            System.Threading.Monitor.Enter(_lock);
        }

        public void Unlock()
        {
            System.Threading.Monitor.Exit(_lock);
        }

        /// <summary>
        /// Monitor.IsEntered reports only whether the current thread holds the lock, not whether
        /// any other thread does.
        /// </summary>
        public bool IsLocked()
        {
            return System.Threading.Monitor.IsEntered(_lock);
        }

        public void ExecuteWithLock(Action action)
        {
            System.Threading.Monitor.Enter(_lock);

            try
            {
                action?.Invoke();
            }
            finally
            {
                System.Threading.Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Runs inline if TryEnter succeeds, which includes the case where this thread already
        /// holds the lock. Otherwise it queues a pool task that blocks for the lock, so the caller
        /// never waits but the action runs later, on another thread, with exceptions unseen by the
        /// caller.
        /// </summary>
        public void ExecuteWithLockConcurrent(Action action)
        {
            if (System.Threading.Monitor.TryEnter(_lock))
            {
                try
                {
                    action?.Invoke();
                }
                finally
                {
                    System.Threading.Monitor.Exit(_lock);
                }
            }
            else
                Task.Run(() => ExecuteWithLock(action));
        }

        public T ExecuteWithLock<T>(Func<T> func)
        {
            System.Threading.Monitor.Enter(_lock);

            try
            {
                return func != null ? func() : default(T);
            }
            finally
            {
                System.Threading.Monitor.Exit(_lock);
            }
        }
    }

    public class SmartReadWriteLock : System.Threading.ReaderWriterLockSlim
    {
        /// <summary>
        /// With the default NoRecursion, nested enters on the same thread, such as a read inside a
        /// read, throw LockRecursionException. An action passed to these helpers must therefore not
        /// re-enter the same lock; taking the write lock from inside an upgradeable read is the
        /// allowed case.
        /// </summary>
        public SmartReadWriteLock(System.Threading.LockRecursionPolicy lockRecursionPolicy = System.Threading.LockRecursionPolicy.NoRecursion) :
            base(lockRecursionPolicy)
        {}

        public void ExecuteWithReadLock(Action action)
        {
            EnterReadLock();

            try
            {
                action?.Invoke();
            }
            finally
            {
                ExitReadLock();
            }
        }

        /// <summary>
        /// Only one thread at a time may hold the upgradeable read lock, though plain readers can
        /// run alongside it.
        /// </summary>
        public void ExecuteWithUpgradeableReadLock(Action action)
        {
            EnterUpgradeableReadLock();

            try
            {
                action?.Invoke();
            }
            finally
            {
                ExitUpgradeableReadLock();
            }
        }

        public void ExecuteWithWriteLock(Action action)
        {
            EnterWriteLock();
            
            try
            {
                action?.Invoke();
            }
            finally
            {
                ExitWriteLock();
            }
        }

        public T ExecuteWithReadLock<T>(Func<T> func)
        {
            EnterWriteLock();
            
            try
            {
                return func != null ? func() : default(T);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        public T ExecuteWithUpgradeableReadLock<T>(Func<T> func)
        {
            EnterUpgradeableReadLock();

            try
            {
                return func != null ? func() : default(T);
            }
            finally
            {
                ExitUpgradeableReadLock();
            }
        }

        public T ExecuteWithWriteLock<T>(Func<T> func)
        {
            EnterWriteLock();
            
            try
            {
                return func != null ? func() : default(T);
            }
            finally
            {
                ExitWriteLock();
            }
        }
    }
}
