/*
 * Keeps listener delegates for events that carry four values, where the first value also selects
 * which keyed listeners to run. Callers register master listeners, which only the parameterless
 * getter returns, or listeners tied to one T1 key. Each kind comes in a persistent and a
 * single-use form, and keyed listeners are either a plain Action or an Action taking all four
 * values. The Get methods merge the matching persistent and single-use delegates into one
 * multicast delegate and drop the single-use ones, and the caller invokes the returned delegate
 * after the lock call has finished. Every read and write of the stored delegates runs inside the
 * SmartLock passed to the constructor.
 */
using System;
using System.Collections.Generic;

namespace ZalvaNor.Util
{
    /// <summary>
    /// T1 serves twice: as the dictionary key that picks keyed listeners and as the first argument
    /// handed to value listeners.
    /// </summary>
    public class RegistrableActionContainer<T1, T2, T3, T4> : RegistrableActionContainer
    {
        #region Variables

        /// <summary>
        /// Keyed stores hold one multicast delegate per key; a key is present only while its
        /// delegate is non-null, because registration never stores null and deregistration removes
        /// entries that become empty.
        /// </summary>
        private readonly Dictionary<T1, Action> _listenersByType = new Dictionary<T1, Action>();
        private readonly Dictionary<T1, Action> _listenersByTypeSingleUse = new Dictionary<T1, Action>();
        private readonly Dictionary<T1, Action<T1, T2, T3, T4>> _listenersByTypeWithValue = new Dictionary<T1, Action<T1, T2, T3, T4>>();
        private readonly Dictionary<T1, Action<T1, T2, T3, T4>> _listenersByTypeWithValueSingleUse = new Dictionary<T1, Action<T1, T2, T3, T4>>();

        /// <summary>
        /// Master delegates are not keyed; null means no master listener of that kind is
        /// registered.
        /// </summary>
        private Action<T1, T2, T3, T4> _masterListenersWithValue;
        private Action<T1, T2, T3, T4> _masterListenersWithValueSingleUse;

        #endregion

        #region Constructors

        /// <summary>
        /// The SmartLock goes to the base constructor and is used through _Lock by every method
        /// here.
        /// </summary>
        public RegistrableActionContainer(SmartLock smartLock) : base(smartLock) { }

        #endregion

        #region Registration Listeners

        public void RegisterMasterListener(Action<T1, T2, T3, T4> call)
        {
            // A null call returns before the lock is taken, so nothing is stored and no error is
            // raised.
            if (call == null) return;

            // Delegate.Combine returns call itself while the field is still null; registering the
            // same delegate twice adds it twice, and it then runs twice per invocation.
            _Lock.ExecuteWithLock(() =>
                _masterListenersWithValue = (Action<T1, T2, T3, T4>)Delegate.Combine(_masterListenersWithValue, call));
        }

        public void RegisterSingleUseMasterListener(Action<T1, T2, T3, T4> call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
                _masterListenersWithValueSingleUse = (Action<T1, T2, T3, T4>)Delegate.Combine(_masterListenersWithValueSingleUse, call));
        }

        public void RegisterListener(T1 type, Action call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
            {
                Action actionsForValue;
                // A key already present gets call appended to its invocation list, which keeps
                // registration order; a new key starts with call alone. Example: registering A
                // then B under key k stores A+B, which runs A before B.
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

        public void RegisterListener(T1 type, Action<T1, T2, T3, T4> call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
            {
                Action<T1, T2, T3, T4> actionsForValue;
                if (_listenersByTypeWithValue.TryGetValue(type, out actionsForValue))
                {
                    actionsForValue += call;
                    _listenersByTypeWithValue[type] = actionsForValue;
                }
                else
                    _listenersByTypeWithValue[type] = call;
            });
        }

        public void RegisterSingleUseListener(T1 type, Action<T1, T2, T3, T4> call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
            {
                Action<T1, T2, T3, T4> actionsForValue;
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
        /// Delegate.Remove takes out the last occurrence of call, so if call was registered twice
        /// one copy stays; removing the last listener sets the field to null.
        /// </summary>
        public void DeregisterMasterListener(Action<T1, T2, T3, T4> call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
                _masterListenersWithValue = (Action<T1, T2, T3, T4>)Delegate.Remove(_masterListenersWithValue, call));
        }

        public void DeregisterSingleUseMasterListener(Action<T1, T2, T3, T4> call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
                _masterListenersWithValueSingleUse = (Action<T1, T2, T3, T4>)Delegate.Remove(_masterListenersWithValueSingleUse, call));
        }

        public void DeregisterListener(T1 type, Action call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
            {
                Action actionsForValue;
                // An unknown key is ignored, and removing a delegate that is not in the list
                // leaves the entry unchanged.
                if (_listenersByType.TryGetValue(type, out actionsForValue))
                {
                    actionsForValue -= call;
                    // An emptied list is removed from the dictionary instead of being stored as
                    // null, so the getters never read a null entry.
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

        public void DeregisterListener(T1 type, Action<T1, T2, T3, T4> call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
            {
                Action<T1, T2, T3, T4> actionsForValue;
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

        public void DeregisterSingleUseListener(T1 type, Action<T1, T2, T3, T4> call)
        {
            if (call == null) return;

            _Lock.ExecuteWithLock(() =>
            {
                Action<T1, T2, T3, T4> actionsForValue;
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
        /// Returns persistent masters followed by single-use masters in one delegate and clears the
        /// single-use ones even if the caller never invokes the result. Returns null when neither
        /// kind is registered.
        /// </summary>
        public Action<T1, T2, T3, T4> GetActionsWithValueAndDeleteSingleUseActions()
        {
            return _Lock.ExecuteWithLock(() =>
            {
                var result = _masterListenersWithValue + _masterListenersWithValueSingleUse;
                _masterListenersWithValueSingleUse = null;
                return result;
            });
        }

        /// <summary>
        /// Reads only the plain Action stores for key value; value listeners for the same key are
        /// fetched by the other overload and keep their single-use entries until it is called.
        /// Example: persistent A and B plus single-use C under k give A+B+C now and A+B on the next
        /// call. When T1 is a reference type, a null key makes Dictionary throw
        /// ArgumentNullException.
        /// </summary>
        public Action GetActionsAndDeleteSingleUseActions(T1 value)
        {
            return _Lock.ExecuteWithLock(() =>
            {
                // Adding to a null delegate yields the right-hand side, so result stays null when
                // neither store has the key.
                Action result = null;

                Action actionsForValue;
                if (_listenersByType.TryGetValue(value, out actionsForValue))
                    result += actionsForValue;

                Action actionsForValueSingleUse;
                if (_listenersByTypeSingleUse.TryGetValue(value, out actionsForValueSingleUse))
                {
                    result += actionsForValueSingleUse;
                    // Removing the key is what makes these listeners single-use; it happens before
                    // the caller runs them.
                    _listenersByTypeSingleUse.Remove(value);
                }

                return result;
            });
        }

        /// <summary>
        /// Same merging as the Action overload but over the value stores; master listeners are not
        /// included, since only the parameterless overload returns them.
        /// </summary>
        public Action<T1, T2, T3, T4> GetActionsWithValueAndDeleteSingleUseActions(T1 value)
        {
            return _Lock.ExecuteWithLock(() =>
            {
                Action<T1, T2, T3, T4> result = null;

                Action<T1, T2, T3, T4> actionsForValue;
                if (_listenersByTypeWithValue.TryGetValue(value, out actionsForValue))
                    result += actionsForValue;

                Action<T1, T2, T3, T4> actionsForValueSingleUse;
                if (_listenersByTypeWithValueSingleUse.TryGetValue(value, out actionsForValueSingleUse))
                {
                    result += actionsForValueSingleUse;
                    _listenersByTypeWithValueSingleUse.Remove(value);
                }

                return result;
            });
        }

        #endregion
    }
}
