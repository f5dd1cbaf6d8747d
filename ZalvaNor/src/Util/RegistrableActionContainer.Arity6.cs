/*
 * Keeps callbacks for a six-argument event in three groups: master listeners for every event,
 * listeners keyed by a T1 value that get the full argument list, and keyed listeners that take no
 * arguments. Each group has a persistent form and a single-use form. The Register and Deregister
 * methods only edit these multicast delegates, each edit running inside the inherited
 * _Lock.ExecuteWithLock. The Get...AndDeleteSingleUseActions methods merge a group's persistent
 * and single-use delegates into one delegate and clear the single-use part in the same locked
 * call. They return that delegate for the caller to invoke, so a single-use listener is handed out
 * once.
 */
using System;
using System.Collections.Generic;

namespace ZalvaNor.Util {
    /// <summary>
    /// Master listeners and keyed listeners are fetched by separate methods, so a caller wanting
    /// both must call both getters.
    /// </summary>
    public class RegistrableActionContainer<T1, T2, T3, T4, T5, T6> : RegistrableActionContainer {
        /// <summary>
        /// A key stays in this map only while its delegate is non-null, because deregistration
        /// deletes entries whose invocation list becomes empty.
        /// </summary>
        private readonly Dictionary<T1, Action> _listenersByType = new Dictionary<T1, Action>();
        /// <summary>
        /// Entries here are removed wholesale by GetActionsAndDeleteSingleUseActions(T1) once they
        /// have been fetched.
        /// </summary>
        private readonly Dictionary<T1, Action> _listenersByTypeSingleUse = new Dictionary<T1, Action>();
        private readonly Dictionary<T1, System.Action<T1, T2, T3, T4, T5, T6>> _listenersByTypeWithValue = new Dictionary<T1, System.Action<T1, T2, T3, T4, T5, T6>>();
        private readonly Dictionary<T1, System.Action<T1, T2, T3, T4, T5, T6>> _listenersByTypeWithValueSingleUse = new Dictionary<T1, System.Action<T1, T2, T3, T4, T5, T6>>();
        /// <summary>
        /// Null means no master listeners; += and -= work on a null field because delegate combine
        /// and remove treat null as an empty list.
        /// </summary>
        private System.Action<T1, T2, T3, T4, T5, T6> _masterListenersWithValue;
        private System.Action<T1, T2, T3, T4, T5, T6> _masterListenersWithValueSingleUse;

        public RegistrableActionContainer(SmartLock smartLock)
            : base(smartLock) {
        }

        public void RegisterMasterListener(System.Action<T1, T2, T3, T4, T5, T6> call) {
            // Null callbacks are ignored rather than stored, so a null never enters any invocation
            // list.
            if (call == null) {
                return;
            }

            // Registering the same delegate twice adds it twice, and it then runs twice per event.
            _Lock.ExecuteWithLock(() => _masterListenersWithValue += call);
        }

        public void RegisterSingleUseMasterListener(System.Action<T1, T2, T3, T4, T5, T6> call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => _masterListenersWithValueSingleUse += call);
        }

        public void RegisterListener(T1 type, Action call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => {
                Action action;
                // Delegates are immutable, so += builds a new invocation list; storing it back
                // into the dictionary is what makes the registration stick.
                if (_listenersByType.TryGetValue(type, out action)) {
                    action += call;
                    _listenersByType[type] = action;
                }
                else
                    _listenersByType[type] = call;
            });
        }

        public void RegisterSingleUseListener(T1 type, Action call) {
            if (call == null) {
                return;
            }

            // Same scheme as the persistent map, but these listeners are dropped after the next
            // per-key fetch for this key.
            _Lock.ExecuteWithLock(() => {
                Action action;
                if (_listenersByTypeSingleUse.TryGetValue(type, out action)) {
                    action += call;
                    _listenersByTypeSingleUse[type] = action;
                }
                else
                    _listenersByTypeSingleUse[type] = call;
            });
        }

        public void RegisterListener(T1 type, System.Action<T1, T2, T3, T4, T5, T6> call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => {
                System.Action<T1, T2, T3, T4, T5, T6> action;
                if (_listenersByTypeWithValue.TryGetValue(type, out action)) {
                    action += call;
                    _listenersByTypeWithValue[type] = action;
                }
                else
                    _listenersByTypeWithValue[type] = call;
            });
        }

        public void RegisterSingleUseListener(T1 type, System.Action<T1, T2, T3, T4, T5, T6> call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => {
                System.Action<T1, T2, T3, T4, T5, T6> action;
                if (_listenersByTypeWithValueSingleUse.TryGetValue(type, out action)) {
                    action += call;
                    _listenersByTypeWithValueSingleUse[type] = action;
                }
                else
                    _listenersByTypeWithValueSingleUse[type] = call;
            });
        }

        public void DeregisterMasterListener(System.Action<T1, T2, T3, T4, T5, T6> call) {
            if (call == null) {
                return;
            }

            // -= removes the last occurrence of call; if call was never registered, the field
            // keeps its old value.
            _Lock.ExecuteWithLock(() => _masterListenersWithValue -= call);
        }

        public void DeregisterSingleUseMasterListener(System.Action<T1, T2, T3, T4, T5, T6> call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => _masterListenersWithValueSingleUse -= call);
        }

        public void DeregisterListener(T1 type, Action call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => {
                Action action;
                if (_listenersByType.TryGetValue(type, out action)) {
                    // Example: with A+B stored, removing B leaves A, which is written back;
                    // removing A then gives null and the key is deleted, so lookups never find a
                    // null delegate.
                    action -= call;
                    if (action == null)
                        _listenersByType.Remove(type);
                    else
                        _listenersByType[type] = action;
                }
            });
        }

        /// <summary>
        /// Lets a pending one-shot listener be cancelled before it is fetched; unknown keys or
        /// callbacks leave the map unchanged.
        /// </summary>
        public void DeregisterSingleUseListener(T1 type, Action call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => {
                Action action;
                if (_listenersByTypeSingleUse.TryGetValue(type, out action)) {
                    action -= call;
                    if (action == null)
                        _listenersByTypeSingleUse.Remove(type);
                    else
                        _listenersByTypeSingleUse[type] = action;
                }
            });
        }

        public void DeregisterListener(T1 type, System.Action<T1, T2, T3, T4, T5, T6> call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock((System.Action) (() => {
                System.Action<T1, T2, T3, T4, T5, T6> action;
                if (_listenersByTypeWithValue.TryGetValue(type, out action)) {
                    action -= call;
                    if (action == null)
                        _listenersByTypeWithValue.Remove(type);
                    else
                        _listenersByTypeWithValue[type] = action;
                }
            }));
        }

        public void DeregisterSingleUseListener(T1 type, System.Action<T1, T2, T3, T4, T5, T6> call) {
            if (call == null) {
                return;
            }

            _Lock.ExecuteWithLock(() => {
                System.Action<T1, T2, T3, T4, T5, T6> action;
                if (_listenersByTypeWithValueSingleUse.TryGetValue(type, out action)) {
                    action -= call;
                    if (action == null)
                        _listenersByTypeWithValueSingleUse.Remove(type);
                    else
                        _listenersByTypeWithValueSingleUse[type] = action;
                }
            });
        }

        public System.Action<T1, T2, T3, T4, T5, T6> GetActionsWithValueAndDeleteSingleUseActions() {
            return _Lock.ExecuteWithLock(() => {
                // Example: master A and single-use master S give A+S, with A running first; if one
                // side is null, the other is returned as is, and if both are null the result is
                // null, so the caller must check before invoking.
                System.Action<T1, T2, T3, T4, T5, T6> result = _masterListenersWithValue + _masterListenersWithValueSingleUse;
                // Clearing in the same locked call as the read means a second call right after
                // returns only A.
                _masterListenersWithValueSingleUse = null;
                return result;
            });
        }

        /// <summary>
        /// Returns only the no-argument listeners registered for value, with no master listeners.
        /// Example: persistent A+B and single-use C under key k give A+B+C now and A+B on the next
        /// call.
        /// </summary>
        public Action GetActionsAndDeleteSingleUseActions(T1 value) {
            return _Lock.ExecuteWithLock(() => {
                Action result = null;
                Action typeAction;
                // For a reference-type T1, a null value makes TryGetValue throw
                // ArgumentNullException.
                if (_listenersByType.TryGetValue(value, out typeAction))
                    result += typeAction;

                Action singleUseTypeAction;
                if (_listenersByTypeSingleUse.TryGetValue(value, out singleUseTypeAction)) {
                    result += singleUseTypeAction;
                    // Only this key's single-use entry is removed; other keys keep theirs.
                    _listenersByTypeSingleUse.Remove(value);
                }

                return result;
            });
        }

        /// <summary>
        /// Same merge as the no-argument overload, drawn from the maps of listeners that take the
        /// full argument list.
        /// </summary>
        public System.Action<T1, T2, T3, T4, T5, T6> GetActionsWithValueAndDeleteSingleUseActions(T1 value) {
            return _Lock.ExecuteWithLock(() => {
                System.Action<T1, T2, T3, T4, T5, T6> result = null;
                System.Action<T1, T2, T3, T4, T5, T6> typeAction;
                if (_listenersByTypeWithValue.TryGetValue(value, out typeAction))
                    result += typeAction;

                System.Action<T1, T2, T3, T4, T5, T6> singleUseTypeAction;
                if (_listenersByTypeWithValueSingleUse.TryGetValue(value, out singleUseTypeAction)) {
                    result += singleUseTypeAction;
                    // Removing after adding the entry to result keeps these listeners in the
                    // returned delegate while making sure later calls no longer see them.
                    _listenersByTypeWithValueSingleUse.Remove(value);
                }

                return result;
            });
        }
    }
}
