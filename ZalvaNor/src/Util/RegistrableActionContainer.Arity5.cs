/*
 * Stores and hands out listener delegates for events carrying five values, with T1 also acting as
 * the lookup key for keyed listeners. Master listeners sit in two unkeyed fields, persistent and
 * single-use. Keyed listeners sit in four dictionaries that separate plain Action from
 * five-argument Action and persistent from single-use. Register methods append to the matching
 * multicast delegate, and Deregister methods take out one occurrence and prune empty keys. Each
 * Get method merges persistent with single-use delegates, clears the single-use part in the same
 * locked call, and returns a delegate, possibly null, for the caller to invoke.
 */
using System;
using System.Collections.Generic;

namespace ZalvaNor.Util
{
    /// <summary>
    /// Each listener kind lives in its own store, so a delegate must be deregistered through the
    /// same kind of method it was registered with; removing it from another store has no effect.
    /// </summary>
    public class RegistrableActionContainer<T1, T2, T3, T4, T5> : RegistrableActionContainer
    {
        #region Variables

        /// <summary>
        /// Plain Action listeners for a key receive no arguments; the key only chooses which ones
        /// run.
        /// </summary>
        private readonly Dictionary<T1, Action> _listenersByType = new Dictionary<T1, Action>();
        private readonly Dictionary<T1, Action> _listenersByTypeSingleUse = new Dictionary<T1, Action>();
        /// <summary>
        /// Value listeners for a key receive all five values, including the key again as T1.
        /// </summary>
        private readonly Dictionary<T1, Action<T1, T2, T3, T4, T5>> _listenersByTypeWithValue = new Dictionary<T1, Action<T1, T2, T3, T4, T5>>();
        private readonly Dictionary<T1, Action<T1, T2, T3, T4, T5>> _listenersByTypeWithValueSingleUse = new Dictionary<T1, Action<T1, T2, T3, T4, T5>>();

        private Action<T1, T2, T3, T4, T5> _masterListenersWithValue;
        /// <summary>
        /// Cleared to null by the parameterless getter each time it runs.
        /// </summary>
        private Action<T1, T2, T3, T4, T5> _masterListenersWithValueSingleUse;

        #endregion

        #region Constructors

        /// <summary>
        /// All state below is read and written only inside an ExecuteWithLock call on the SmartLock
        /// given here.
        /// </summary>
        public RegistrableActionContainer(SmartLock smartLock) : base(smartLock) { }

        #endregion

        #region Registration Listeners

        public void RegisterMasterListener(Action<T1, T2, T3, T4, T5> call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
                _masterListenersWithValue = (Action<T1, T2, T3, T4, T5>)Delegate.Combine(_masterListenersWithValue, call));
        }

        public void RegisterSingleUseMasterListener(Action<T1, T2, T3, T4, T5> call)
        {
            if (call == null) return;

            // Combining with the current field rather than assigning keeps earlier single-use
            // masters queued until the next parameterless fetch.
            _Lock.ExecuteWithLock(() =>
                _masterListenersWithValueSingleUse = (Action<T1, T2, T3, T4, T5>)Delegate.Combine(_masterListenersWithValueSingleUse, call));
        }

        public void RegisterListener(T1 type, Action call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
            {
                Action actionsForValue;
                // Delegates are immutable, so += builds a new list in the local variable; the
                // write back into the dictionary is what stores it.
                if (_listenersByType.TryGetValue(type, out actionsForValue))
                {
                    actionsForValue += call;
                    _listenersByType[type] = actionsForValue;
                }
                else
                    _listenersByType[type] = call;
            });
        }

        public void RegisterSingleUseListener(T1 type, Action call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
            {
                Action actionsForValue;
                if (_listenersByTypeSingleUse.TryGetValue(type, out actionsForValue))
                {
                    actionsForValue += call;
                    _listenersByTypeSingleUse[type] = actionsForValue;
                }
                else
                    _listenersByTypeSingleUse[type] = call;
            });
        }

        public void RegisterListener(T1 type, Action<T1, T2, T3, T4, T5> call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
            {
                Action<T1, T2, T3, T4, T5> actionsForValue;
                if (_listenersByTypeWithValue.TryGetValue(type, out actionsForValue))
                {
                    actionsForValue += call;
                    _listenersByTypeWithValue[type] = actionsForValue;
                }
                else
                    _listenersByTypeWithValue[type] = call;
            });
        }

        public void RegisterSingleUseListener(T1 type, Action<T1, T2, T3, T4, T5> call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
            {
                Action<T1, T2, T3, T4, T5> actionsForValue;
                if (_listenersByTypeWithValueSingleUse.TryGetValue(type, out actionsForValue))
                {
                    actionsForValue += call;
                    _listenersByTypeWithValueSingleUse[type] = actionsForValue;
                }
                else
                    _listenersByTypeWithValueSingleUse[type] = call;
            });
        }

        /// <summary>
        /// Removing a delegate that was never registered leaves the field as it was, because
        /// Delegate.Remove then returns its source unchanged.
        /// </summary>
        public void DeregisterMasterListener(Action<T1, T2, T3, T4, T5> call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
                _masterListenersWithValue = (Action<T1, T2, T3, T4, T5>)Delegate.Remove(_masterListenersWithValue, call));
        }

        public void DeregisterSingleUseMasterListener(Action<T1, T2, T3, T4, T5> call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
                _masterListenersWithValueSingleUse = (Action<T1, T2, T3, T4, T5>)Delegate.Remove(_masterListenersWithValueSingleUse, call));
        }

        public void DeregisterListener(T1 type, Action call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
            {
                Action actionsForValue;
                if (_listenersByType.TryGetValue(type, out actionsForValue))
                {
                    // Example: with A+B stored under k, removing A stores B; removing B as well
                    // leaves null, and the key is dropped.
                    actionsForValue -= call;
                    if (actionsForValue == null)
                        _listenersByType.Remove(type);
                    else
                        _listenersByType[type] = actionsForValue;
                }
            });
        }

        public void DeregisterSingleUseListener(T1 type, Action call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
            {
                Action actionsForValue;
                if (_listenersByTypeSingleUse.TryGetValue(type, out actionsForValue))
                {
                    actionsForValue -= call;
                    if (actionsForValue == null)
                        _listenersByTypeSingleUse.Remove(type);
                    else
                        _listenersByTypeSingleUse[type] = actionsForValue;
                }
            });
        }

        public void DeregisterListener(T1 type, Action<T1, T2, T3, T4, T5> call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
            {
                Action<T1, T2, T3, T4, T5> actionsForValue;
                if (_listenersByTypeWithValue.TryGetValue(type, out actionsForValue))
                {
                    actionsForValue -= call;
                    if (actionsForValue == null)
                        _listenersByTypeWithValue.Remove(type);
                    else
                        _listenersByTypeWithValue[type] = actionsForValue;
                }
            });
        }

        public void DeregisterSingleUseListener(T1 type, Action<T1, T2, T3, T4, T5> call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
            {
                Action<T1, T2, T3, T4, T5> actionsForValue;
                // Only the single-use store is searched, so a persistent registration of the same
                // delegate under the same key stays in place.
                if (_listenersByTypeWithValueSingleUse.TryGetValue(type, out actionsForValue))
                {
                    actionsForValue -= call;
                    if (actionsForValue == null)
                        _listenersByTypeWithValueSingleUse.Remove(type);
                    else
                        _listenersByTypeWithValueSingleUse[type] = actionsForValue;
                }
            });
        }

        #endregion

        #region Get Listeners

        /// <summary>
        /// Persistent masters come before single-use ones in the result, so they run in that order;
        /// nulling the single-use field right after means a second call with no new registrations
        /// returns only the persistent masters.
        /// </summary>
        public Action<T1, T2, T3, T4, T5> GetActionsWithValueAndDeleteSingleUseActions()
        {
            return _Lock.ExecuteWithLock(() =>
            {
                var result = _masterListenersWithValue + _masterListenersWithValueSingleUse;
                _masterListenersWithValueSingleUse = null;
                return result;
            });
        }

        /// <summary>
        /// Both plain stores for key value are read under the lock; the persistent part stays, and
        /// the single-use part is cut out of the dictionary before returning.
        /// </summary>
        public Action GetActionsAndDeleteSingleUseActions(T1 value)
        {
            return _Lock.ExecuteWithLock(() =>
            {
                Action result = null;

                Action actionsForValue;
                if (_listenersByType.TryGetValue(value, out actionsForValue))
                    result += actionsForValue;

                Action actionsForValueSingleUse;
                // If the key has only single-use listeners, result starts from null and becomes
                // exactly that delegate, and the key then has no plain listeners until registered
                // again.
                if (_listenersByTypeSingleUse.TryGetValue(value, out actionsForValueSingleUse))
                {
                    result += actionsForValueSingleUse;
                    _listenersByTypeSingleUse.Remove(value);
                }

                return result;
            });
        }

        /// <summary>
        /// Value counterpart of the keyed fetch; plain Action listeners and master listeners are
        /// left untouched. Example: persistent V1 and single-use V2 under k give V1+V2, which the
        /// caller invokes with k and the four other values; the next call gives V1.
        /// </summary>
        public Action<T1, T2, T3, T4, T5> GetActionsWithValueAndDeleteSingleUseActions(T1 value)
        {
            return _Lock.ExecuteWithLock(() =>
            {
                Action<T1, T2, T3, T4, T5> result = null;

                Action<T1, T2, T3, T4, T5> actionsForValue;
                if (_listenersByTypeWithValue.TryGetValue(value, out actionsForValue))
                    result += actionsForValue;

                Action<T1, T2, T3, T4, T5> actionsForValueSingleUse;
                if (_listenersByTypeWithValueSingleUse.TryGetValue(value, out actionsForValueSingleUse))
                {
                    result += actionsForValueSingleUse;
                    _listenersByTypeWithValueSingleUse.Remove(value);
                }

                // Null here means no value listener exists for the key, so callers need a null
                // check or ?.Invoke before running it.
                return result;
            });
        }

        #endregion
    }
}
