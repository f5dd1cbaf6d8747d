/*
 * Keeps callback registries and hands them out as combined delegates. Master listeners are meant
 * for every event. The generic subclass adds listeners keyed by a T1 value, and each kind comes in
 * a permanent and a single-use variant, with or without receiving the value. Register and
 * Deregister methods combine or remove delegates with += and -= inside _Lock.ExecuteWithLock. The
 * Get...AndDeleteSingleUseActions methods return one delegate of permanent plus single-use
 * callbacks and drop the single-use ones, so those are handed out by one fetch only; the caller
 * invokes the result itself.
 */
using System;
using System.Collections.Generic;

namespace ZalvaNor.Util
{
    public class RegistrableActionContainer
    {
        /// <summary>
        /// Protected so the subclass guards its own fields with this same lock, keeping base and
        /// derived state under one lock.
        /// </summary>
        protected readonly SmartLock _Lock;
        /// <summary>
        /// Multicast delegate fields, where null means no listeners; += on null yields just the
        /// added delegate, and removing the last callback gives null again.
        /// </summary>
        private Action _masterListeners;
        private Action _masterListenersSingleUse;

        public RegistrableActionContainer(SmartLock smartLock)
        {
            // Throws ArgumentNullException when smartLock is null, since every other method relies
            // on _Lock being set.
            _Lock = smartLock ?? throw new ArgumentNullException();
        }

        public void RegisterMasterListener(Action call)
        {
            // Null callbacks are ignored rather than combined.
            if (call == null) { return; }
            // Delegates are immutable, so += builds a new delegate and assigns the field; doing it
            // inside the lock keeps concurrent registrations from overwriting each other.
            _Lock.ExecuteWithLock(() => { return _masterListeners += call; });
        }

        public void RegisterSingleUseMasterListener(Action call)
        {
            if (call == null) { return; }
            _Lock.ExecuteWithLock(() => { return _masterListenersSingleUse += call; });
        }

        public void DeregisterMasterListener(Action call)
        {
            if (call == null) { return; }
            // Delegate removal takes out the last occurrence of call, so a callback registered
            // twice needs two deregistrations; removing one never registered changes nothing.
            _Lock.ExecuteWithLock(() => { return _masterListeners -= call; });
        }

        public void DeregisterSingleUseMasterListener(Action call)
        {
            if (call == null) { return; }
            _Lock.ExecuteWithLock(() => { return _masterListenersSingleUse -= call; });
        }

        public virtual Action GetActionsAndDeleteSingleUseActions()
        {
            return _Lock.ExecuteWithLock(() =>
            {
                // Permanent listeners come before single-use ones in the result. Example:
                // permanent A and single-use B give A+B now, and only A on the next fetch. The
                // returned delegate is unaffected by later registrations.
                var action = _masterListeners + _masterListenersSingleUse;
                _masterListenersSingleUse = null;
                return action;
            });
        }
    }

    /// <summary>
    /// Parameterless master listeners stay in the base class; this subclass keeps separate
    /// with-value masters and per-key dictionaries, all guarded by the inherited _Lock.
    /// </summary>
    public class RegistrableActionContainer<T1> : RegistrableActionContainer
    {
        private Action<T1> _masterListenersWithValue;
        private Action<T1> _masterListenersWithValueSingleUse;
        /// <summary>
        /// Keys use the dictionary's default equality for T1, and Dictionary rejects a null key
        /// with ArgumentNullException.
        /// </summary>
        private readonly Dictionary<T1, Action> _listenersByType = new Dictionary<T1, Action>();
        private readonly Dictionary<T1, Action> _listenersByTypeSingleUse = new Dictionary<T1, Action>();
        private readonly Dictionary<T1, Action<T1>> _listenersByTypeWithValue = new Dictionary<T1, Action<T1>>();
        private readonly Dictionary<T1, Action<T1>> _listenersByTypeWithValueSingleUse = new Dictionary<T1, Action<T1>>();

        public RegistrableActionContainer(SmartLock smartLock) : base(smartLock) { }

        public void RegisterMasterListener(Action<T1> call)
        {
            if (call == null) { return; }
            _Lock.ExecuteWithLock(() => { return _masterListenersWithValue += call; });
        }

        public void RegisterSingleUseMasterListener(Action<T1> call)
        {
            if (call == null) { return; }
            _Lock.ExecuteWithLock(() => { return _masterListenersWithValueSingleUse += call; });
        }

        public void RegisterListener(T1 type, Action call)
        {
            if (call == null) { return; }
            _Lock.ExecuteWithLock(() =>
            {
                // The combined delegate is a new object, so it must be written back into the
                // dictionary; without the write-back the registration would be lost.
                if (_listenersByType.TryGetValue(type, out Action eventAction))
                {
                    eventAction += call;
                    _listenersByType[type] = eventAction;
                }
                else
                    _listenersByType[type] = call;
            });
        }

        public void RegisterSingleUseListener(T1 type, Action call)
        {
            if (call == null) { return; }
            _Lock.ExecuteWithLock(() =>
            {
                if (_listenersByTypeSingleUse.TryGetValue(type, out Action eventAction))
                {
                    eventAction += call;
                    _listenersByTypeSingleUse[type] = eventAction;
                }
                else
                    _listenersByTypeSingleUse[type] = call;
            });
        }

        public void RegisterListener(T1 type, Action<T1> call)
        {
            if (call == null) { return; }
            _Lock.ExecuteWithLock(() =>
            {
                if (_listenersByTypeWithValue.TryGetValue(type, out Action<T1> eventAction))
                {
                    eventAction += call;
                    _listenersByTypeWithValue[type] = eventAction;
                }
                else
                    _listenersByTypeWithValue[type] = call;
            });
        }

        public void RegisterSingleUseListener(T1 type, Action<T1> call)
        {
            if (call == null) { return; }
            _Lock.ExecuteWithLock(() =>
            {
                if (_listenersByTypeWithValueSingleUse.TryGetValue(type, out Action<T1> eventAction))
                {
                    eventAction += call;
                    _listenersByTypeWithValueSingleUse[type] = eventAction;
                }
                else
                    _listenersByTypeWithValueSingleUse[type] = call;
            });
        }

        public void DeregisterMasterListener(Action<T1> call)
        {
            if (call == null) { return; }
            _Lock.ExecuteWithLock(() => { return _masterListenersWithValue -= call; });
        }

        public void DeregisterSingleUseMasterListener(Action<T1> call)
        {
            if (call == null) { return; }
            _Lock.ExecuteWithLock(() => { return _masterListenersWithValueSingleUse -= call; });
        }

        public void DeregisterListener(T1 type, Action call)
        {
            if (call == null) { return; }
            _Lock.ExecuteWithLock(() =>
            {
                if (_listenersByType.TryGetValue(type, out Action eventAction))
                {
                    eventAction -= call;
                    // When the last callback for a key is removed the entry is deleted, so no null
                    // delegates remain and a later fetch for that key finds nothing.
                    if (eventAction == null)
                        _listenersByType.Remove(type);
                    else
                        _listenersByType[type] = eventAction;
                }
            });
        }

        public void DeregisterSingleUseListener(T1 type, Action call)
        {
            if (call == null) { return; }
            _Lock.ExecuteWithLock(() =>
            {
                if (_listenersByTypeSingleUse.TryGetValue(type, out Action eventAction))
                {
                    eventAction -= call;
                    if (eventAction == null)
                        _listenersByTypeSingleUse.Remove(type);
                    else
                        _listenersByTypeSingleUse[type] = eventAction;
                }
            });
        }

        public void DeregisterListener(T1 type, Action<T1> call)
        {
            if (call == null) { return; }
            _Lock.ExecuteWithLock(() =>
            {
                if (_listenersByTypeWithValue.TryGetValue(type, out Action<T1> eventAction))
                {
                    eventAction -= call;
                    if (eventAction == null)
                        _listenersByTypeWithValue.Remove(type);
                    else
                        _listenersByTypeWithValue[type] = eventAction;
                }
            });
        }

        public void DeregisterSingleUseListener(T1 type, Action<T1> call)
        {
            if (call == null) { return; }
            _Lock.ExecuteWithLock(() =>
            {
                if (_listenersByTypeWithValueSingleUse.TryGetValue(type, out Action<T1> eventAction))
                {
                    eventAction -= call;
                    if (eventAction == null)
                        _listenersByTypeWithValueSingleUse.Remove(type);
                    else
                        _listenersByTypeWithValueSingleUse[type] = eventAction;
                }
            });
        }

        /// <summary>
        /// Returns only the with-value masters; parameterless masters come from the base
        /// GetActionsAndDeleteSingleUseActions and keyed listeners from the keyed overloads, so a
        /// caller must fetch each to reach every listener.
        /// </summary>
        public Action<T1> GetActionsWithValueAndDeleteSingleUseActions()
        {
            return _Lock.ExecuteWithLock(() =>
            {
                var action = _masterListenersWithValue + _masterListenersWithValueSingleUse;
                _masterListenersWithValueSingleUse = null;
                return action;
            });
        }

        /// <summary>
        /// Keyed listeners only, without any master listeners. Example: key K with permanent P and
        /// single-use S returns P+S and removes K's single-use entry, and the next call returns
        /// only P.
        /// </summary>
        public Action GetActionsAndDeleteSingleUseActions(T1 value)
        {
            return _Lock.ExecuteWithLock(() =>
            {
                // Starts at null so that with no listeners for the key the method returns null,
                // which the caller has to check before invoking.
                Action eventAction = null;
                if (_listenersByType.TryGetValue(value, out Action permanentListeners))
                    eventAction += permanentListeners;
                if (_listenersByTypeSingleUse.TryGetValue(value, out Action singleUseListeners))
                {
                    eventAction += singleUseListeners;
                    // Only this key's single-use entry is removed; single-use listeners of other
                    // keys and the permanent entry stay.
                    _listenersByTypeSingleUse.Remove(value);
                }
                return eventAction;
            });
        }

        public Action<T1> GetActionsWithValueAndDeleteSingleUseActions(T1 value)
        {
            return _Lock.ExecuteWithLock(() =>
            {
                Action<T1> eventAction = null;
                if (_listenersByTypeWithValue.TryGetValue(value, out Action<T1> permanentListeners))
                    eventAction += permanentListeners;
                if (_listenersByTypeWithValueSingleUse.TryGetValue(value, out Action<T1> singleUseListeners))
                {
                    eventAction += singleUseListeners;
                    // Same as the parameterless keyed fetch, but for callbacks that receive the T1
                    // value when invoked.
                    _listenersByTypeWithValueSingleUse.Remove(value);
                }
                return eventAction;
            });
        }
    }
}
