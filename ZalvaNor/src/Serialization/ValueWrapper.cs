/*
 * Binds one field or property of an object of type T, whose value has type V, to the manager's
 * serializer for V. Getter and setter delegates are built once in the constructor. Serializing
 * reads the member through the getter and hands it to the serializer, and deserializing decodes a
 * V and writes it back through the setter. Each method returns the serializer's count unchanged so
 * the caller can advance its index.
 */
using System;
using System.Reflection;

namespace ZalvaNor.Serialization
{
	/// <summary>
	/// Implements a wrapper for a value.
	/// </summary>
	public abstract class ValueWrapper<T, V>
	{
		/// <summary>
		/// Function for accessing the object.
		/// </summary>
		protected Func<T, V> _GetFunction;
		/// <summary>
		/// Function for setting the object.
		/// </summary>
		protected Action<T, V> _SetFunction;

		public V GetValue(T obj)
		{
			return _GetFunction(obj);
		}
		public void SetValue(T obj, V value)
		{
			_SetFunction(obj, value);
		}

		#region Constructors

		protected ValueWrapper()
		{
		}
		#endregion
	}

	public class ValueSerializerWrapper<T, V> : ValueWrapper<T, V>, IValueSerializerWrapper<T>
	{
		/// <summary>
		/// Serializer for the wrapped object.
		/// </summary>
		protected Serializer<V> _Serializer;

		/// <summary>
		/// Constructor for wrapper of type <typeparamref name="T"/>, holding value of type <typeparamref name="V"/>.
		/// </summary>
		protected ValueSerializerWrapper(SerializerManager serializerManager)
		{
			if (serializerManager == null)
			{
				throw new ArgumentNullException();
			}
			// The serializer is looked up once here, so an unregistered V fails when the wrapper
			// is constructed rather than on first use.
			_Serializer = serializerManager.GetSerializer<V>() ?? throw new ArgumentNullException();
		}
		public ValueSerializerWrapper(SerializerManager serializerManager, PropertyInfo propertyInfo)
			: this(serializerManager)
		{
			// GetGetMethod and GetSetMethod return only public accessors, so a property without a
			// public getter or setter yields null and CreateDelegate throws. The delegates are
			// open instance delegates that take the object as their first argument.
			_GetFunction = (Func<T, V>)Delegate.CreateDelegate(
				typeof(Func<T, V>), propertyInfo.GetGetMethod());
			_SetFunction = (Action<T, V>)Delegate.CreateDelegate(
				typeof(Action<T, V>), propertyInfo.GetSetMethod());
		}
		public ValueSerializerWrapper(SerializerManager serializerManager, FieldInfo fieldInfo)
			: this(serializerManager)
		{
			_GetFunction = GetSetUtil.CreateGetter<T, V>(fieldInfo);
			_SetFunction = GetSetUtil.CreateSetter<T, V>(fieldInfo);
		}

		public int GetSerializedByteLength(T value)
		{
			return _Serializer.GetSerializedByteLength(_GetFunction(value));
		}

		public int SerializeValue(byte[] array, int index, T value)
		{
			return _Serializer.SerializeValue(array, index, _GetFunction(value));
		}
		/// <summary>
		/// The decoded value is written into the object passed in, so the caller sees it when T is
		/// a reference type; with a value type, only the delegate's copy changes.
		/// </summary>
		public int DeserializeValue(byte[] array, int index, T value)
		{
			V val;
			int indexIncrease = _Serializer.DeserializeValue(array, index, out val);
			_SetFunction(value, val);
			return indexIncrease;
		}

		public int GetSerializedByteLengthWithNames(T value)
		{
			return _Serializer.GetSerializedByteLengthWithNames(_GetFunction(value));
		}

		public int SerializeValueWithNames(byte[] array, int index, T value)
		{
			return _Serializer.SerializeValueWithNames(array, index, _GetFunction(value));
		}
		/// <summary>
		/// Follows the same flow as DeserializeValue, but uses the serializer's named variant.
		/// </summary>
		public int DeserializeValueWithNames(byte[] array, int index, T value)
		{
			V val;
			int indexIncrease = _Serializer.DeserializeValueWithNames(array, index, out val);
			_SetFunction(value, val);
			return indexIncrease;
		}
	}
}
