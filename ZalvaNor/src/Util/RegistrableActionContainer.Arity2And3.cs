/*
 * Two generic containers keep callbacks registered either for every event or for one key of type
 * T1, each in a permanent set and a single-use set. Register and Deregister methods change these
 * sets inside _Lock.ExecuteWithLock, and the Get methods return one combined delegate under that
 * lock while clearing the single-use part they read. A caller first registers, then for each event
 * asks a Get method for the delegate to invoke. Single-use callbacks therefore fire at most once
 * per registration, since the first Get that collects them also drops them.
 */
using System;
using System.Collections.Generic;

namespace ZalvaNor.Util
{
	/// <summary>
	/// Two-argument container: the first argument is the key, and with-value callbacks receive both
	/// the key and a second value of type T2.
	/// </summary>
	public class RegistrableActionContainer<T1,T2> : RegistrableActionContainer
	{
		/// <summary>
		/// Permanent master callbacks, which are returned for every key; this stays null until the
		/// first registration.
		/// </summary>
		Action<T1, T2> _masterListenersWithValue;
		/// <summary>
		/// One-shot master callbacks, set back to null by the parameterless Get method each time it
		/// runs.
		/// </summary>
		Action<T1, T2> _masterListenersWithValueSingleUse;

		/// <summary>
		/// Maps a key to a combined parameterless delegate; a key with no callbacks left is removed
		/// rather than kept with a null value.
		/// </summary>
		readonly Dictionary<T1, Action> _listenersByType = new Dictionary<T1, Action>();
		readonly Dictionary<T1, Action> _listenersByTypeSingleUse = new Dictionary<T1, Action>();

		/// <summary>
		/// Same mapping for callbacks that also receive the key and the value, kept apart so each
		/// Get overload returns one delegate type.
		/// </summary>
		readonly Dictionary<T1, Action<T1, T2>> _listenersByTypeWithValue = new Dictionary<T1, Action<T1, T2>>();
		readonly Dictionary<T1, Action<T1, T2>> _listenersByTypeWithValueSingleUse = new Dictionary<T1, Action<T1, T2>>();

		/// <summary>
		/// The SmartLock goes to the base class, which exposes it as _Lock; every read and write of
		/// the fields above runs inside it.
		/// </summary>
		public RegistrableActionContainer(SmartLock smartLock) : base(smartLock)
		{ }


		/// <summary>
		/// Adding the same delegate twice puts it in the invocation list twice, so it fires twice
		/// until it is deregistered twice.
		/// </summary>
		public void RegisterMasterListener(Action<T1, T2> call)
		{
			// A null call is ignored without taking the lock.
			if (call == null) return;

			_Lock.ExecuteWithLock(() => _masterListenersWithValue += call);
		}

		public void RegisterSingleUseMasterListener(Action<T1, T2> call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() => _masterListenersWithValueSingleUse += call);
		}

		/// <summary>
		/// Delegates are immutable, so += builds a new combined delegate; writing it back to the
		/// dictionary is what makes the new callback stick. A null key makes the Dictionary lookup
		/// throw ArgumentNullException.
		/// </summary>
		public void RegisterListener(T1 type, Action call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			 {
				 Action existingListeners;
				 if (_listenersByType.TryGetValue(type, out existingListeners))
				 {
					 existingListeners += call;
					 _listenersByType[type] = existingListeners;
				 }
				 else _listenersByType[type] = call;
			 });
		}

		/// <summary>
		/// Same flow as RegisterListener, but in the dictionary that
		/// GetActionsAndDeleteSingleUseActions empties for the key.
		/// </summary>
		public void RegisterSingleUseListener(T1 type, Action call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			{
				Action existingListeners;
				if (_listenersByTypeSingleUse.TryGetValue(type, out existingListeners))
				{
					existingListeners += call;
					_listenersByTypeSingleUse[type] = existingListeners;
				}
				else _listenersByTypeSingleUse[type] = call;
			});
		}

		public void RegisterListener(T1 type, Action<T1, T2> call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			{
				Action<T1, T2> existingListeners;
				if (_listenersByTypeWithValue.TryGetValue(type, out existingListeners))
				{
					existingListeners += call;
					_listenersByTypeWithValue[type] = existingListeners;
				}
				else _listenersByTypeWithValue[type] = call;
			});
		}

		public void RegisterSingleUseListener(T1 type, Action<T1, T2> call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			{
				Action<T1, T2> existingListeners;
				if (_listenersByTypeWithValueSingleUse.TryGetValue(type, out existingListeners))
				{
					existingListeners += call;
					_listenersByTypeWithValueSingleUse[type] = existingListeners;
				}
				else _listenersByTypeWithValueSingleUse[type] = call;
			});
		}


		/// <summary>
		/// -= removes the last occurrence of call from the invocation list; a delegate that is not
		/// registered leaves the field unchanged.
		/// </summary>
		public void DeregisterMasterListener(Action<T1, T2> call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() => _masterListenersWithValue -= call);
		}

		public void DeregisterSingleUseMasterListener(Action<T1, T2> call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() => _masterListenersWithValueSingleUse -= call);
		}

		/// <summary>
		/// A key that is not registered is a no-op.
		/// </summary>
		public void DeregisterListener(T1 type, Action call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			 {
				 Action existingListeners;
				 if (_listenersByType.TryGetValue(type, out existingListeners))
				 {
					 existingListeners -= call;
					 // Once the last callback is gone, -= yields null, and the key is removed so
					 // no null entries remain. For example, with A then B registered, removing A
					 // stores B, and removing B then deletes the key.
					 if (existingListeners == null) _listenersByType.Remove(type);
					 else _listenersByType[type] = existingListeners;
				 }
			 });
		}

		public void DeregisterSingleUseListener(T1 type, Action call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			{
				Action existingListeners;
				if (_listenersByTypeSingleUse.TryGetValue(type, out existingListeners))
				{
					existingListeners -= call;
					if (existingListeners == null) _listenersByTypeSingleUse.Remove(type);
					else _listenersByTypeSingleUse[type] = existingListeners;
				}
			});
		}

		public void DeregisterListener(T1 type, Action<T1,T2> call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			{
				Action<T1, T2> existingListeners;
				if (_listenersByTypeWithValue.TryGetValue(type, out existingListeners))
				{
					existingListeners -= call;
					if (existingListeners == null) _listenersByTypeWithValue.Remove(type);
					else _listenersByTypeWithValue[type] = existingListeners;
				}
			});
		}

		public void DeregisterSingleUseListener(T1 type, Action<T1, T2> call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			{
				Action<T1, T2> existingListeners;
				if (_listenersByTypeWithValueSingleUse.TryGetValue(type, out existingListeners))
				{
					existingListeners -= call;
					if (existingListeners == null) _listenersByTypeWithValueSingleUse.Remove(type);
					else _listenersByTypeWithValueSingleUse[type] = existingListeners;
				}
			});
		}


		/// <summary>
		/// Returns permanent plus single-use master callbacks, or null if both are empty, and
		/// clears the single-use ones. The returned delegate is an immutable snapshot, so
		/// registrations made later do not change it.
		/// </summary>
		public Action<T1, T2> GetActionsWithValueAndDeleteSingleUseActions()
		{
			return _Lock.ExecuteWithLock(() =>
			{
				// Adding a null delegate yields the other operand, so either field may be null
				// here; permanent callbacks come first in invocation order.
				var result = _masterListenersWithValue + _masterListenersWithValueSingleUse;
				// Cleared under the same lock as the read, so two concurrent callers cannot both
				// receive the same one-shot callbacks.
				_masterListenersWithValueSingleUse = null;
				return result;
			});
		}

		/// <summary>
		/// Collects the parameterless callbacks for one key. With permanent P and single-use S on
		/// key k, the first call returns P+S and removes S, and a second call returns only P. It
		/// returns null if neither dictionary has k.
		/// </summary>
		public Action GetActionsAndDeleteSingleUseActions(T1 value)
		{
			return _Lock.ExecuteWithLock(() =>
			{
				Action result = null;

				Action permanentListeners;
				// result starts as null, so += here just takes the permanent delegate.
				if (_listenersByType.TryGetValue(value, out permanentListeners)) result += permanentListeners;

				Action singleUseListeners;
				if(_listenersByTypeSingleUse.TryGetValue(value, out singleUseListeners))
				{
					result += singleUseListeners;
					// Only the single-use entry is removed; the permanent one stays for later
					// calls.
					_listenersByTypeSingleUse.Remove(value);
				}

				return result;
			});
		}

		/// <summary>
		/// Same as the overload above, but for callbacks that take the key and a value; master
		/// callbacks are not included and come only from the parameterless overload.
		/// </summary>
		public Action<T1, T2> GetActionsWithValueAndDeleteSingleUseActions(T1 value)
		{
			return _Lock.ExecuteWithLock(() =>
			{
				Action<T1, T2> result = null;

				Action<T1, T2> permanentListeners;
				if (_listenersByTypeWithValue.TryGetValue(value, out permanentListeners)) result += permanentListeners;

				Action<T1, T2> singleUseListeners;
				if (_listenersByTypeWithValueSingleUse.TryGetValue(value, out singleUseListeners))
				{
					result += singleUseListeners;
					_listenersByTypeWithValueSingleUse.Remove(value);
				}

				return result;
			});
		}
	}

	/// <summary>
	/// Three-argument form of the container above, with the same fields and rules; with-value
	/// callbacks receive the key plus values of types T2 and T3.
	/// </summary>
	public class RegistrableActionContainer<T1, T2, T3> : RegistrableActionContainer
	{
		Action<T1, T2, T3> _masterListenersWithValue;
		Action<T1, T2, T3> _masterListenersWithValueSingleUse;

		/// <summary>
		/// Parameterless callbacks per key are the same type as in the two-argument class; only the
		/// with-value delegates gain a third parameter.
		/// </summary>
		readonly Dictionary<T1, Action> _listenersByType = new Dictionary<T1, Action>();
		readonly Dictionary<T1, Action> _listenersByTypeSingleUse = new Dictionary<T1, Action>();

		readonly Dictionary<T1, Action<T1, T2, T3>> _listenersByTypeWithValue = new Dictionary<T1, Action<T1, T2, T3>>();
		readonly Dictionary<T1, Action<T1, T2, T3>> _listenersByTypeWithValueSingleUse = new Dictionary<T1, Action<T1, T2, T3>>();

		public RegistrableActionContainer(SmartLock smartLock) : base(smartLock)
		{ }


		/// <summary>
		/// Like the two-argument version, a delegate registered twice is invoked twice.
		/// </summary>
		public void RegisterMasterListener(Action<T1, T2, T3> call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() => _masterListenersWithValue += call);
		}

		public void RegisterSingleUseMasterListener(Action<T1, T2, T3> call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() => _masterListenersWithValueSingleUse += call);
		}

		public void RegisterListener(T1 type, Action call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			{
				Action existingListeners;
				if (_listenersByType.TryGetValue(type, out existingListeners))
				{
					existingListeners += call;
					_listenersByType[type] = existingListeners;
				}
				else _listenersByType[type] = call;
			});
		}

		public void RegisterSingleUseListener(T1 type, Action call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			{
				Action existingListeners;
				if (_listenersByTypeSingleUse.TryGetValue(type, out existingListeners))
				{
					existingListeners += call;
					_listenersByTypeSingleUse[type] = existingListeners;
				}
				else _listenersByTypeSingleUse[type] = call;
			});
		}

		public void RegisterListener(T1 type, Action<T1, T2, T3> call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			{
				Action<T1, T2, T3> existingListeners;
				if (_listenersByTypeWithValue.TryGetValue(type, out existingListeners))
				{
					existingListeners += call;
					_listenersByTypeWithValue[type] = existingListeners;
				}
				else _listenersByTypeWithValue[type] = call;
			});
		}

		public void RegisterSingleUseListener(T1 type, Action<T1, T2, T3> call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			{
				Action<T1, T2, T3> existingListeners;
				if (_listenersByTypeWithValueSingleUse.TryGetValue(type, out existingListeners))
				{
					existingListeners += call;
					_listenersByTypeWithValueSingleUse[type] = existingListeners;
				}
				else _listenersByTypeWithValueSingleUse[type] = call;
			});
		}


		public void DeregisterMasterListener(Action<T1, T2, T3> call)
		{
			if (call == null) return;
			// -= removes only the last matching entry and leaves the field null once it is empty.
			_Lock.ExecuteWithLock(() => _masterListenersWithValue -= call);
		}

		public void DeregisterSingleUseMasterListener(Action<T1, T2, T3> call)
		{
			if (call == null) return;
			_Lock.ExecuteWithLock(() => _masterListenersWithValueSingleUse -= call);
		}

		public void DeregisterListener(T1 type, Action call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			{
				Action existingListeners;
				if (_listenersByType.TryGetValue(type, out existingListeners))
				{
					existingListeners -= call;
					// Removing the key when the list becomes null keeps every stored value
					// non-null, which the Get methods rely on to return null for unknown keys.
					if (existingListeners == null) _listenersByType.Remove(type);
					else _listenersByType[type] = existingListeners;
				}
			});
		}

		public void DeregisterSingleUseListener(T1 type, Action call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			{
				Action existingListeners;
				if (_listenersByTypeSingleUse.TryGetValue(type, out existingListeners))
				{
					existingListeners -= call;
					if (existingListeners == null) _listenersByTypeSingleUse.Remove(type);
					else _listenersByTypeSingleUse[type] = existingListeners;
				}
			});
		}

		public void DeregisterListener(T1 type, Action<T1,T2,T3> call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			{
				Action<T1, T2, T3> existingListeners;
				if (_listenersByTypeWithValue.TryGetValue(type, out existingListeners))
				{
					existingListeners -= call;
					if (existingListeners == null) _listenersByTypeWithValue.Remove(type);
					else _listenersByTypeWithValue[type] = existingListeners;
				}
			});
		}

		public void DeregisterSingleUseListener(T1 type, Action<T1, T2, T3> call)
		{
			if (call == null) return;

			_Lock.ExecuteWithLock(() =>
			{
				Action<T1, T2, T3> existingListeners;
				if (_listenersByTypeWithValueSingleUse.TryGetValue(type, out existingListeners))
				{
					existingListeners -= call;
					if (existingListeners == null) _listenersByTypeWithValueSingleUse.Remove(type);
					else _listenersByTypeWithValueSingleUse[type] = existingListeners;
				}
			});
		}


		/// <summary>
		/// The single-use master field is read and set to null inside one lock call, so each
		/// one-shot callback is handed out to only one caller.
		/// </summary>
		public Action<T1, T2, T3> GetActionsWithValueAndDeleteSingleUseActions()
		{
			return _Lock.ExecuteWithLock(() =>
			{
				var result = _masterListenersWithValue + _masterListenersWithValueSingleUse;
				_masterListenersWithValueSingleUse = null;
				return result;
			});
		}

		/// <summary>
		/// Permanent callbacks for the key come first, then the single-use ones, which are removed;
		/// the result is null when the key has neither.
		/// </summary>
		public Action GetActionsAndDeleteSingleUseActions(T1 value)
		{
			return _Lock.ExecuteWithLock(() =>
			{
				Action result = null;

				Action permanentListeners;
				if (_listenersByType.TryGetValue(value, out permanentListeners)) result += permanentListeners;

				Action singleUseListeners;
				if (_listenersByTypeSingleUse.TryGetValue(value, out singleUseListeners))
				{
					result += singleUseListeners;
					_listenersByTypeSingleUse.Remove(value);
				}

				return result;
			});
		}

		/// <summary>
		/// Follows the same order and removal rule as the parameterless overload, applied to the
		/// dictionaries of three-argument delegates.
		/// </summary>
		public Action<T1,T2,T3> GetActionsWithValueAndDeleteSingleUseActions(T1 value)
		{
			return _Lock.ExecuteWithLock(() =>
			{
				Action<T1,T2,T3> result = null;

				Action<T1, T2, T3> permanentListeners;
				if (_listenersByTypeWithValue.TryGetValue(value, out permanentListeners)) result += permanentListeners;

				Action<T1, T2, T3> singleUseListeners;
				if (_listenersByTypeWithValueSingleUse.TryGetValue(value, out singleUseListeners))
				{
					result += singleUseListeners;
					// Removing the key after combining means a later call for the same key finds
					// only the permanent callbacks.
					_listenersByTypeWithValueSingleUse.Remove(value);
				}

				return result;
			});
		}
	}
}
