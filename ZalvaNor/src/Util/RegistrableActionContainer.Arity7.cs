/*
 * Holds listeners for a seven-argument event: master callbacks for every event, callbacks keyed by
 * a T1 value that receive all seven arguments, and keyed callbacks that take none. Each group has
 * a persistent and a single-use store. Register and Deregister methods change the stored multicast
 * delegates inside the inherited _Lock.ExecuteWithLock. The getters combine a group's persistent
 * and single-use delegates, drop the single-use part in the same locked call, and return the
 * merged delegate without invoking it, so each single-use listener is returned by one fetch only.
 */
using System;
using System.Collections.Generic;

namespace ZalvaNor.Util {
    /// <summary>
    /// Per-key getters never include master listeners, and the master getter never includes keyed
    /// ones.
    /// </summary>
    public class RegistrableActionContainer<T1, T2, T3, T4, T5, T6, T7> : RegistrableActionContainer {
        /// <summary>
        /// Persistent no-argument listeners per key; emptied entries are deleted on deregistration
        /// rather than left as null.
        /// </summary>
        private readonly Dictionary<T1, Action> _listenersByType = new Dictionary<T1, Action>();
        private readonly Dictionary<T1, Action> _listenersByTypeSingleUse = new Dictionary<T1, Action>();
        private readonly Dictionary<T1, Action<T1, T2, T3, T4, T5, T6, T7>> _listenersByTypeWithValue = new Dictionary<T1, Action<T1, T2, T3, T4, T5, T6, T7>>();
        private readonly Dictionary<T1, Action<T1, T2, T3, T4, T5, T6, T7>> _listenersByTypeWithValueSingleUse = new Dictionary<T1, Action<T1, T2, T3, T4, T5, T6, T7>>();

        /// <summary>
        /// Null means no master listeners; delegate += and -= treat a null field as an empty list.
        /// </summary>
        private Action<T1, T2, T3, T4, T5, T6, T7> _masterListenersWithValue;
        private Action<T1, T2, T3, T4, T5, T6, T7> _masterListenersWithValueSingleUse;

        public RegistrableActionContainer(SmartLock smartLock)
            : base(smartLock) {
        }

        public void RegisterMasterListener(Action<T1, T2, T3, T4, T5, T6, T7> call) {
            // A null callback returns early, so no null is combined into the lists.
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => _masterListenersWithValue += call);
        }

        public void RegisterSingleUseMasterListener(Action<T1, T2, T3, T4, T5, T6, T7> call) {
            if (call == null) {
                return;
            }

            // Single-use masters run once: the master getter clears this field when it hands them
            // out.
            _Lock.ExecuteWithLock(() => _masterListenersWithValueSingleUse += call);
        }

        public void RegisterListener(T1 type, System.Action call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => {
                System.Action action;
                // += produces a new delegate, so the result must be put back into the dictionary
                // or the added listener would be lost.
                if (_listenersByType.TryGetValue(type, out action)) {
                    action += call;
                    _listenersByType[type] = action;
                }
                else
                    _listenersByType[type] = call;
            });
        }

        public void RegisterSingleUseListener(T1 type, System.Action call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => {
                System.Action action;
                if (_listenersByTypeSingleUse.TryGetValue(type, out action)) {
                    action += call;
                    _listenersByTypeSingleUse[type] = action;
                }
                else
                    _listenersByTypeSingleUse[type] = call;
            });
        }

        /// <summary>
        /// Repeating a registration for the same key appends the callback again, so it runs once
        /// per copy.
        /// </summary>
        public void RegisterListener(T1 type, Action<T1, T2, T3, T4, T5, T6, T7> call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => {
                Action<T1, T2, T3, T4, T5, T6, T7> action;
                if (_listenersByTypeWithValue.TryGetValue(type, out action)) {
                    action += call;
                    _listenersByTypeWithValue[type] = action;
                }
                else
                    _listenersByTypeWithValue[type] = call;
            });
        }

        public void RegisterSingleUseListener(T1 type, Action<T1, T2, T3, T4, T5, T6, T7> call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => {
                Action<T1, T2, T3, T4, T5, T6, T7> action;
                if (_listenersByTypeWithValueSingleUse.TryGetValue(type, out action)) {
                    action += call;
                    _listenersByTypeWithValueSingleUse[type] = action;
                }
                else
                    _listenersByTypeWithValueSingleUse[type] = call;
            });
        }

        public void DeregisterMasterListener(Action<T1, T2, T3, T4, T5, T6, T7> call) {
            if (call == null) {
                return;
            }

            // Removes the last matching entry from the invocation list; an unregistered callback
            // changes nothing.
            _Lock.ExecuteWithLock(() => _masterListenersWithValue -= call);
        }

        public void DeregisterSingleUseMasterListener(Action<T1, T2, T3, T4, T5, T6, T7> call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => _masterListenersWithValueSingleUse -= call);
        }

        public void DeregisterListener(T1 type, System.Action call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => {
                System.Action action;
                if (_listenersByType.TryGetValue(type, out action)) {
                    // Example: list A+A minus A gives A, which is stored back; removing A again
                    // gives null, so the key is removed from the map.
                    action -= call;
                    if (action == null)
                        _listenersByType.Remove(type);
                    else
                        _listenersByType[type] = action;
                }
            });
        }

        public void DeregisterSingleUseListener(T1 type, System.Action call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => {
                System.Action action;
                if (_listenersByTypeSingleUse.TryGetValue(type, out action)) {
                    action -= call;
                    if (action == null)
                        _listenersByTypeSingleUse.Remove(type);
                    else
                        _listenersByTypeSingleUse[type] = action;
                }
            });
        }

        public void DeregisterListener(T1 type, Action<T1, T2, T3, T4, T5, T6, T7> call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => {
                Action<T1, T2, T3, T4, T5, T6, T7> action;
                if (_listenersByTypeWithValue.TryGetValue(type, out action)) {
                    action -= call;
                    if (action == null)
                        _listenersByTypeWithValue.Remove(type);
                    else
                        _listenersByTypeWithValue[type] = action;
                }
            });
        }

        /// <summary>
        /// Cancels a one-shot keyed listener before it fires; a missing key is ignored.
        /// </summary>
        public void DeregisterSingleUseListener(T1 type, Action<T1, T2, T3, T4, T5, T6, T7> call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => {
                Action<T1, T2, T3, T4, T5, T6, T7> action;
                if (_listenersByTypeWithValueSingleUse.TryGetValue(type, out action)) {
                    action -= call;
                    if (action == null)
                        _listenersByTypeWithValueSingleUse.Remove(type);
                    else
                        _listenersByTypeWithValueSingleUse[type] = action;
                }
            });
        }

        public Action<T1, T2, T3, T4, T5, T6, T7> GetActionsWithValueAndDeleteSingleUseActions() {
            return _Lock.ExecuteWithLock(() => {
                // Example: A plus single-use S gives A+S with A invoked first; null + null stays
                // null, so callers must check before invoking.
                Action<T1, T2, T3, T4, T5, T6, T7> result = _masterListenersWithValue + _masterListenersWithValueSingleUse;
                // Done inside the same locked call as the read, so a second fetch returns A only.
                _masterListenersWithValueSingleUse = null;
                return result;
            });
        }

        /// <summary>
        /// Example: persistent A and single-use B and C under key k give A+B+C now and A alone next
        /// time; null if the key has neither.
        /// </summary>
        public System.Action GetActionsAndDeleteSingleUseActions(T1 value) {
            return _Lock.ExecuteWithLock(() => {
                System.Action result = null;
                System.Action typeAction;
                // TryGetValue throws ArgumentNullException if T1 is a reference type and value is
                // null.
                if (_listenersByType.TryGetValue(value, out typeAction))
                    result += typeAction;

                System.Action singleUseTypeAction;
                if (_listenersByTypeSingleUse.TryGetValue(value, out singleUseTypeAction)) {
                    result += singleUseTypeAction;
                    // Only this key's single-use entry is deleted; single-use listeners of other
                    // keys remain.
                    _listenersByTypeSingleUse.Remove(value);
                }

                return result;
            });
        }

        /// <summary>
        /// Same persistent-plus-single-use merge for the keyed listeners that receive all seven
        /// arguments.
        /// </summary>
        public Action<T1, T2, T3, T4, T5, T6, T7> GetActionsWithValueAndDeleteSingleUseActions(T1 value) {
            return _Lock.ExecuteWithLock(() => {
                Action<T1, T2, T3, T4, T5, T6, T7> result = null;
                Action<T1, T2, T3, T4, T5, T6, T7> typeAction;
                if (_listenersByTypeWithValue.TryGetValue(value, out typeAction))
                    result += typeAction;

                Action<T1, T2, T3, T4, T5, T6, T7> singleUseTypeAction;
                if (_listenersByTypeWithValueSingleUse.TryGetValue(value, out singleUseTypeAction)) {
                    result += singleUseTypeAction;
                    // Removed after being combined, so they are returned this time and absent from
                    // later fetches.
                    _listenersByTypeWithValueSingleUse.Remove(value);
                }

                return result;
            });
        }
    }
}
