/*
 * Fires multicast callbacks with six, seven or eight arguments, and passes the first argument to
 * the containers a second time to fetch a further set of listeners tied to it. Each class pairs
 * two containers built on one shared lock. Listeners in Listener run synchronously on the calling
 * thread. Those in ListenerOnMainThread are combined and handed to RegistrableActionDispatcher,
 * which passes them to the RegistrableActionDelegates.EnqueueOnMainThread hook. The three classes
 * differ only in arity, so a change to one usually needs the same change in the other two.
 */
using System;
using System.Threading.Tasks;

namespace ZalvaNor.Util
{
    public class RegistrableAction<T1, T2, T3, T4, T5, T6>
    {
        /// <summary>
        /// Callbacks run directly on whichever thread calls Invoke, or on a pool thread for
        /// BeginInvoke.
        /// </summary>
        public RegistrableActionContainer<T1, T2, T3, T4, T5, T6> Listener { get; }
        /// <summary>
        /// Callbacks from here are not run by Invoke itself; they are queued through
        /// RegistrableActionDispatcher.
        /// </summary>
        public RegistrableActionContainer<T1, T2, T3, T4, T5, T6> ListenerOnMainThread { get; }

        /// <summary>
        /// Both containers receive this same instance, so any locking they do through it covers
        /// registrations and fetches on either side.
        /// </summary>
        private SmartLock _lock = new SmartLock();

        public RegistrableAction()
        {
            Listener = new RegistrableActionContainer<T1, T2, T3, T4, T5, T6>(_lock);
            ListenerOnMainThread = new RegistrableActionContainer<T1, T2, T3, T4, T5, T6>(_lock);
        }

        /// <summary>
        /// Runs the keyless listeners, then those fetched for type, then queues the main-thread
        /// ones. A null type returns before any fetch, so no single-use listener is consumed.
        /// </summary>
        public virtual void Invoke(T1 type, T2 val1, T3 val2, T4 val3, T5 val4, T6 val5)
        {
            if (type == null)
                return;

            // All four delegates are fetched before any runs; since delegates are immutable
            // snapshots, listeners added by a callback during this call first fire on the next
            // Invoke.
            Action listener = Listener.GetActionsAndDeleteSingleUseActions();
            Action<T1, T2, T3, T4, T5, T6> listenerWithValue = Listener.GetActionsWithValueAndDeleteSingleUseActions();

            Action listenerOfType = Listener.GetActionsAndDeleteSingleUseActions(type);
            Action<T1, T2, T3, T4, T5, T6> listenerWithValueOfType = Listener.GetActionsWithValueAndDeleteSingleUseActions(type);

            // Run order: keyless no-argument, keyless with values, keyed no-argument, keyed with
            // values. An exception from one propagates out and skips the rest, including the
            // main-thread dispatch below.
            listener?.Invoke();
            listenerWithValue?.Invoke(type, val1, val2, val3, val4, val5);
            listenerOfType?.Invoke();
            listenerWithValueOfType?.Invoke(type, val1, val2, val3, val4, val5);

            // Delegate += on null yields just the right operand and null plus null stays null, so
            // the check below skips dispatch when neither fetch returned listeners.
            Action listenersOnMainThread = null;
            listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions();
            listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions(type);

            if (listenersOnMainThread != null)
                RegistrableActionDispatcher.InvokeOnMainThread(listenersOnMainThread);

            Action<T1, T2, T3, T4, T5, T6> listenersWithValueOnMainThread = null;
            listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions();
            listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions(type);

            // The argument values are captured by the lambda and applied when the main thread runs
            // it; the no-argument batch is queued first as a separate item.
            if (listenersWithValueOnMainThread != null)
                RegistrableActionDispatcher.InvokeOnMainThread(() => listenersWithValueOnMainThread(type, val1, val2, val3, val4, val5));
        }

        /// <summary>
        /// Returns at once and runs Invoke on a thread-pool thread; no Task is returned, so callers
        /// can neither wait for the listeners nor see their exceptions.
        /// </summary>
        public void BeginInvoke(T1 type, T2 val1, T3 val2, T4 val3, T5 val4, T6 val5)
        {
            Task.Run(() =>
            {
                Invoke(type, val1, val2, val3, val4, val5);
            });
        }
    }

    /// <summary>
    /// Same scheme as the six-argument class with one more value.
    /// </summary>
    public class RegistrableAction<T1, T2, T3, T4, T5, T6, T7>
    {
        public RegistrableActionContainer<T1, T2, T3, T4, T5, T6, T7> Listener { get; }
        public RegistrableActionContainer<T1, T2, T3, T4, T5, T6, T7> ListenerOnMainThread { get; }

        private SmartLock _lock = new SmartLock();

        public RegistrableAction()
        {
            Listener = new RegistrableActionContainer<T1, T2, T3, T4, T5, T6, T7>(_lock);
            ListenerOnMainThread = new RegistrableActionContainer<T1, T2, T3, T4, T5, T6, T7>(_lock);
        }

        /// <summary>
        /// Identical flow to the six-argument Invoke: null check, fetch, run synchronously, then
        /// queue the main-thread batches.
        /// </summary>
        public virtual void Invoke(T1 type, T2 val1, T3 val2, T4 val3, T5 val4, T6 val5, T7 val6)
        {
            if (type == null)
                return;

            Action listener = Listener.GetActionsAndDeleteSingleUseActions();
            Action<T1, T2, T3, T4, T5, T6, T7> listenerWithValue = Listener.GetActionsWithValueAndDeleteSingleUseActions();

            Action listenerOfType = Listener.GetActionsAndDeleteSingleUseActions(type);
            Action<T1, T2, T3, T4, T5, T6, T7> listenerWithValueOfType = Listener.GetActionsWithValueAndDeleteSingleUseActions(type);

            listener?.Invoke();
            listenerWithValue?.Invoke(type, val1, val2, val3, val4, val5, val6);
            listenerOfType?.Invoke();
            listenerWithValueOfType?.Invoke(type, val1, val2, val3, val4, val5, val6);

            Action listenersOnMainThread = null;
            listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions();
            listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions(type);

            if (listenersOnMainThread != null)
                RegistrableActionDispatcher.InvokeOnMainThread(listenersOnMainThread);

            Action<T1, T2, T3, T4, T5, T6, T7> listenersWithValueOnMainThread = null;
            listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions();
            listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions(type);

            if (listenersWithValueOnMainThread != null)
                RegistrableActionDispatcher.InvokeOnMainThread(() => listenersWithValueOnMainThread(type, val1, val2, val3, val4, val5, val6));
        }

        public void BeginInvoke(T1 type, T2 val1, T3 val2, T4 val3, T5 val4, T6 val5, T7 val6)
        {
            Task.Run(() =>
            {
                Invoke(type, val1, val2, val3, val4, val5, val6);
            });
        }
    }

    /// <summary>
    /// Same scheme as the six-argument class with two more values.
    /// </summary>
    public class RegistrableAction<T1, T2, T3, T4, T5, T6, T7, T8>
    {
        public RegistrableActionContainer<T1, T2, T3, T4, T5, T6, T7, T8> Listener { get; }
        public RegistrableActionContainer<T1, T2, T3, T4, T5, T6, T7, T8> ListenerOnMainThread { get; }

        private SmartLock _lock = new SmartLock();

        public RegistrableAction()
        {
            Listener = new RegistrableActionContainer<T1, T2, T3, T4, T5, T6, T7, T8>(_lock);
            ListenerOnMainThread = new RegistrableActionContainer<T1, T2, T3, T4, T5, T6, T7, T8>(_lock);
        }

        /// <summary>
        /// Identical flow to the six-argument Invoke, passing seven values after type.
        /// </summary>
        public virtual void Invoke(T1 type, T2 val1, T3 val2, T4 val3, T5 val4, T6 val5, T7 val6, T8 val7)
        {
            if (type == null)
                return;

            Action listener = Listener.GetActionsAndDeleteSingleUseActions();
            Action<T1, T2, T3, T4, T5, T6, T7, T8> listenerWithValue = Listener.GetActionsWithValueAndDeleteSingleUseActions();

            Action listenerOfType = Listener.GetActionsAndDeleteSingleUseActions(type);
            Action<T1, T2, T3, T4, T5, T6, T7, T8> listenerWithValueOfType = Listener.GetActionsWithValueAndDeleteSingleUseActions(type);

            listener?.Invoke();
            listenerWithValue?.Invoke(type, val1, val2, val3, val4, val5, val6, val7);
            listenerOfType?.Invoke();
            listenerWithValueOfType?.Invoke(type, val1, val2, val3, val4, val5, val6, val7);

            Action listenersOnMainThread = null;
            listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions();
            listenersOnMainThread += ListenerOnMainThread.GetActionsAndDeleteSingleUseActions(type);

            if (listenersOnMainThread != null)
                RegistrableActionDispatcher.InvokeOnMainThread(listenersOnMainThread);

            Action<T1, T2, T3, T4, T5, T6, T7, T8> listenersWithValueOnMainThread = null;
            listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions();
            listenersWithValueOnMainThread += ListenerOnMainThread.GetActionsWithValueAndDeleteSingleUseActions(type);

            if (listenersWithValueOnMainThread != null)
                RegistrableActionDispatcher.InvokeOnMainThread(() => listenersWithValueOnMainThread(type, val1, val2, val3, val4, val5, val6, val7));
        }

        public void BeginInvoke(T1 type, T2 val1, T3 val2, T4 val3, T5 val4, T6 val5, T7 val6, T8 val7)
        {
            Task.Run(() =>
            {
                Invoke(type, val1, val2, val3, val4, val5, val6, val7);
            });
        }
    }
}
