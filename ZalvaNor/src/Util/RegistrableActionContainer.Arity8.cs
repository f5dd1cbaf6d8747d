/*
 * Stores eight-argument listeners for one event and hands them out as combined delegates.
 * Listeners are kept either as master listeners, which have no key, or under a key of type T1,
 * each kind in a persistent set and a single-use set. Every register, deregister and get runs its
 * body through _Lock.ExecuteWithLock. The getters combine persistent then single-use delegates and
 * remove the single-use ones in the same call that reads them.
 */
using System;
using System.Collections.Generic;

namespace ZalvaNor.Util {
   public class RegistrableActionContainer<T1,T2,T3,T4,T5,T6,T7,T8> : RegistrableActionContainer {
      private Action<T1,T2,T3,T4,T5,T6,T7,T8> _masterListenersWithValue;
      private Action<T1,T2,T3,T4,T5,T6,T7,T8> _masterListenersWithValueSingleUse;

      /// <summary>
      /// Each key maps to one multicast delegate; when deregistration leaves a key with no
      /// listeners, the entry is removed, not kept as null.
      /// </summary>
      private readonly Dictionary<T1, Action> _listenersByType = new Dictionary<T1, Action>();
      private readonly Dictionary<T1, Action> _listenersByTypeSingleUse = new Dictionary<T1, Action>();

      private readonly Dictionary<T1, Action<T1,T2,T3,T4,T5,T6,T7,T8>> _listenersByTypeWithValue = new Dictionary<T1, Action<T1,T2,T3,T4,T5,T6,T7,T8>>();
      private readonly Dictionary<T1, Action<T1,T2,T3,T4,T5,T6,T7,T8>> _listenersByTypeWithValueSingleUse = new Dictionary<T1, Action<T1,T2,T3,T4,T5,T6,T7,T8>>();

      public RegistrableActionContainer(SmartLock smartLock) : base(smartLock) { }

      public void RegisterMasterListener(Action<T1,T2,T3,T4,T5,T6,T7,T8> call) {
         if(call == null) return;
         // Registering the same delegate twice adds it twice, so it then runs twice per
         // invocation.
         _Lock.ExecuteWithLock(() => _masterListenersWithValue += call);
      }

      public void RegisterSingleUseMasterListener(Action<T1,T2,T3,T4,T5,T6,T7,T8> call) {
         if(call == null) return;
         _Lock.ExecuteWithLock(() => _masterListenersWithValueSingleUse += call);
      }

      public void RegisterListener(T1 type, Action call) {
         if(call == null) return;
         // If T1 is a reference type, a null type makes the Dictionary throw ArgumentNullException
         // inside this call.
         _Lock.ExecuteWithLock(() => {
            // Delegates are immutable, so += builds a new delegate in the local; writing it back
            // to the dictionary is what makes the registration stick.
            if(_listenersByType.TryGetValue(type, out Action listenerForType)) {
               listenerForType += call;
               _listenersByType[type] = listenerForType;
            } else {
               _listenersByType[type] = call;
            }
         });
      }

      public void RegisterSingleUseListener(T1 type, Action call) {
         if(call == null) return;
         _Lock.ExecuteWithLock(() => {
            if(_listenersByTypeSingleUse.TryGetValue(type, out Action listenerForType)) {
               listenerForType += call;
               _listenersByTypeSingleUse[type] = listenerForType;
            } else {
               _listenersByTypeSingleUse[type] = call;
            }
         });
      }

      public void RegisterListener(T1 type, Action<T1,T2,T3,T4,T5,T6,T7,T8> call) {
         if(call == null) return;
         _Lock.ExecuteWithLock(() => {
            if(_listenersByTypeWithValue.TryGetValue(type, out Action<T1,T2,T3,T4,T5,T6,T7,T8> listenerForType)) {
               listenerForType += call;
               _listenersByTypeWithValue[type] = listenerForType;
            } else {
               _listenersByTypeWithValue[type] = call;
            }
         });
      }

      public void RegisterSingleUseListener(T1 type, Action<T1,T2,T3,T4,T5,T6,T7,T8> call) {
         if(call == null) return;
         _Lock.ExecuteWithLock(() => {
            if(_listenersByTypeWithValueSingleUse.TryGetValue(type, out Action<T1,T2,T3,T4,T5,T6,T7,T8> listenerForType)) {
               listenerForType += call;
               _listenersByTypeWithValueSingleUse[type] = listenerForType;
            } else {
               _listenersByTypeWithValueSingleUse[type] = call;
            }
         });
      }

      public void DeregisterMasterListener(Action<T1,T2,T3,T4,T5,T6,T7,T8> call) {
         if(call == null) return;
         // -= removes the last occurrence of call from the invocation list and leaves the set
         // unchanged if call is absent; a delegate registered twice needs two deregistrations.
         _Lock.ExecuteWithLock(() => _masterListenersWithValue -= call);
      }

      public void DeregisterSingleUseMasterListener(Action<T1,T2,T3,T4,T5,T6,T7,T8> call) {
         if(call == null) return;
         _Lock.ExecuteWithLock(() => _masterListenersWithValueSingleUse -= call);
      }

      public void DeregisterListener(T1 type, Action call) {
         if(call == null) return;
         _Lock.ExecuteWithLock(() => {
            if(_listenersByType.TryGetValue(type, out Action listenerForType)) {
               listenerForType -= call;
               // The entry is dropped once its last listener is gone; a key that was never
               // registered is left untouched.
               if(listenerForType == null) {
                  _listenersByType.Remove(type);
               } else {
                  _listenersByType[type] = listenerForType;
               }
            }
         });
      }

      public void DeregisterSingleUseListener(T1 type, Action call) {
         if(call == null) return;
         _Lock.ExecuteWithLock(() => {
            if(_listenersByTypeSingleUse.TryGetValue(type, out Action listenerForType)) {
               listenerForType -= call;
               if(listenerForType == null) {
                  _listenersByTypeSingleUse.Remove(type);
               } else {
                  _listenersByTypeSingleUse[type] = listenerForType;
               }
            }
         });
      }

      public void DeregisterListener(T1 type, Action<T1,T2,T3,T4,T5,T6,T7,T8> call) {
         if(call == null) return;
         _Lock.ExecuteWithLock(() => {
            if(_listenersByTypeWithValue.TryGetValue(type, out Action<T1,T2,T3,T4,T5,T6,T7,T8> listenerForType)) {
               listenerForType -= call;
               if(listenerForType == null) {
                  _listenersByTypeWithValue.Remove(type);
               } else {
                  _listenersByTypeWithValue[type] = listenerForType;
               }
            }
         });
      }

      public void DeregisterSingleUseListener(T1 type, Action<T1,T2,T3,T4,T5,T6,T7,T8> call) {
         if(call == null) return;
         _Lock.ExecuteWithLock(() => {
            if(_listenersByTypeWithValueSingleUse.TryGetValue(type, out Action<T1,T2,T3,T4,T5,T6,T7,T8> listenerForType)) {
               listenerForType -= call;
               if(listenerForType == null) {
                  _listenersByTypeWithValueSingleUse.Remove(type);
               } else {
                  _listenersByTypeWithValueSingleUse[type] = listenerForType;
               }
            }
         });
      }

      public Action<T1,T2,T3,T4,T5,T6,T7,T8> GetActionsWithValueAndDeleteSingleUseActions() {
         return _Lock.ExecuteWithLock(() => {
            // Persistent master listeners come first in the result, single-use ones after.
            Action<T1,T2,T3,T4,T5,T6,T7,T8> listeners = _masterListenersWithValue + _masterListenersWithValueSingleUse;

            // Cleared in the same locked call that read it, so the next get returns only the
            // persistent set; the delegate already returned is not affected, since delegates are
            // immutable.
            _masterListenersWithValueSingleUse = null;

            return listeners;
         });
      }

      /// <summary>
      /// With persistent P and single-use S registered for key K, the first call returns P then S
      /// and removes S; the next call returns just P, and a key with no entries returns null.
      /// </summary>
      public Action GetActionsAndDeleteSingleUseActions(T1 value) {
         return _Lock.ExecuteWithLock(() => {
            Action result = null;

            if(_listenersByType.TryGetValue(value, out Action simpleListenersForType)) {
               result += simpleListenersForType;
            }

            if(_listenersByTypeSingleUse.TryGetValue(value, out Action simpleListenersForTypeSingleUse)) {
               result += simpleListenersForTypeSingleUse;

               _listenersByTypeSingleUse.Remove(value);
            }

            return result;
         });
      }

      /// <summary>
      /// Same scheme as the plain getter, over the value-listener maps for the key; the master
      /// value listeners come from the parameterless overload instead.
      /// </summary>
      public Action<T1,T2,T3,T4,T5,T6,T7,T8> GetActionsWithValueAndDeleteSingleUseActions(T1 value) {
         return _Lock.ExecuteWithLock(() => {
            Action<T1,T2,T3,T4,T5,T6,T7,T8> result = null;

            if(_listenersByTypeWithValue.TryGetValue(value, out Action<T1,T2,T3,T4,T5,T6,T7,T8> listenersForType)) {
               result += listenersForType;
            }

            if(_listenersByTypeWithValueSingleUse.TryGetValue(value, out Action<T1,T2,T3,T4,T5,T6,T7,T8> listenersForTypeSingleUse)) {
               result += listenersForTypeSingleUse;

               _listenersByTypeWithValueSingleUse.Remove(value);
            }

            return result;
         });
      }
   }
}
