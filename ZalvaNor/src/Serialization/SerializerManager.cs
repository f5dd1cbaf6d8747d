/*
 * Keeps one serializer per type for each manager instance, stored in a static generic container
 * whose dictionary is keyed by the manager, so separate managers hold independent registrations.
 * The constructor registers built-in serializers in an order that lets later ones look up earlier
 * ones. Every registration of T also registers a list serializer for List<T>. Looking up an
 * unregistered Dictionary<K,V> builds and caches a dictionary serializer on first use, and any
 * other unregistered type throws.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Crypto;
using ZalvaNor.Math;

namespace ZalvaNor.Serialization
{
	public class SerializerManager
	{
		public SerializerManager()
		{
			/* Fixed-size types */
			SetSerializer(new BoolSerializer());
			SetSerializer(new Int8Serializer());
			SetSerializer(new Int16Serializer());
			SetSerializer(new Int32Serializer());
			SetSerializer(new Int64Serializer());
			SetSerializer(new UInt8Serializer());
			SetSerializer(new UInt16Serializer());
			SetSerializer(new UInt32Serializer());
			SetSerializer(new UInt64Serializer());
			SetSerializer(new FloatSerializer());
			SetSerializer(new DoubleSerializer());
			SetSerializer(new CharSerializer());

			/* Variable-size types */
			SetSerializer(new StringSerializer());

			/* System types */
			SetSerializer(new DateTimeSerializer());
			SetSerializer(new TimeSpanSerializer());

			/* Fixed/variable-size types */
			SetSerializer(new RawSerializer());
			// These lookups throw unless string and uint are already registered, which is why the
			// fixed-size and string serializers come first.
			SetSerializer(new VersionSerializer(GetSerializer<string>(), GetSerializer<uint>()));
			SetSerializer(new Vector3Serializer(GetSerializer<string>(), GetSerializer<uint>()));
			SetSerializer(new Vector4Serializer(GetSerializer<string>(), GetSerializer<uint>()));
			SetSerializer(new QuaternionSerializer(GetSerializer<string>(), GetSerializer<uint>()));
			SetSerializer(new Matrix4x4Serializer());
			SetSerializer(new TransformSerializer());
			SetSerializer(new SerializableListSerializer<int>(this));
			SetSerializer(new SerializableListSerializer<ushort>(this));
			SetSerializer(new ArraySegmentByteSerializer());

			/* Enum automatic converters */
			AddAutoConverter(
			(SerializedType type) => (byte)type,
			(byte b) => (SerializedType)b);
			AddAutoConverter(
			(EncryptionAlgorithmType type) => (byte)type,
			(byte b) => (EncryptionAlgorithmType)b);
			AddAutoConverter(
			(HashingAlgorithmType type) => (byte)type,
			(byte b) => (HashingAlgorithmType)b);
		}

		public Serializer<T> GetSerializer<T>()
		{
			return SerializerContainer<T>.GetSerializer(this);
		}

		public void SetSerializer<T>(Serializer<T> serializer)
		{
			SerializerContainer<T>.SetSerializer(this, serializer);
		}

		public bool HasSerializer<T>()
		{
			return SerializerContainer<T>.HasSerializer(this);
		}

		/// <summary>
		/// Registers T through an AutoConverterSerializer built from two functions, one mapping T
		/// to U and one mapping U back to T; the constructor uses it to write enums as byte values,
		/// so a value round-trips only when the second function inverts the first.
		/// </summary>
		public void AddAutoConverter<T, U>(
			Func<T, U> converterFunction1,
			Func<U, T> converterFunction2)
		{
			SetSerializer<T>(new AutoConverterSerializer<T, U>(this, converterFunction1, converterFunction2));
		}

		/// <summary>
		/// Static generic container for serializers.
		/// </summary>
		private static class SerializerContainer<T>
		{
			/// <summary>
			/// One dictionary exists per closed type T, so finding a manager's serializer takes two
			/// steps: the type argument picks the container, then the manager picks the entry.
			/// </summary>
			private static Dictionary<SerializerManager, Serializer<T>> _serializerDictionary
					= new Dictionary<SerializerManager, Serializer<T>>();

			public static Serializer<T> GetSerializer(SerializerManager serializerManager)
			{
				if (!_serializerDictionary.ContainsKey(serializerManager))
				{
					/* If no serializer is found: */
					/* attempt to autogenerate a serializer for supported automatable types */

					/* Dictionary */
					if (typeof(T).IsGenericType &&
						typeof(T).GetGenericTypeDefinition() == typeof(Dictionary<,>))
					{
						// For example, T = Dictionary<string, int> yields a
						// DictionarySerializer<string, int>, created through its constructor that
						// takes a SerializerManager and then cached so later lookups skip
						// reflection.
						Type[] types = typeof(T).GetGenericArguments();
						Type serializerType = typeof(DictionarySerializer<,>).MakeGenericType(types);
						object serializer = Activator.CreateInstance(serializerType, serializerManager);
						Serializer<T> serializerInstance = (Serializer<T>)serializer;
						_serializerDictionary.Add(serializerManager, serializerInstance);
						return serializerInstance;
					}
					// Only Dictionary<,> types are generated here; List<T> entries come from
					// SetSerializer instead.
					throw new ArgumentException(String.Format("Serializer of type <{0}> not found!", typeof(T)));
				}
				return _serializerDictionary[serializerManager];
			}

			public static void SetSerializer(SerializerManager serializerManager, Serializer<T> serializer)
			{
				if (serializerManager == null)
				{
					throw new ArgumentNullException();
				}
				if (serializer == null)
				{
					throw new ArgumentNullException();
				}
				// Dictionary.Add throws on a duplicate key, so setting T twice for one manager
				// fails, and so does setting List<T> after T has been set.
				_serializerDictionary.Add(serializerManager, serializer);
				/* Also attempt to create a serializer for lists of the same type as well */
				SerializerContainer<List<T>>._serializerDictionary.Add(serializerManager, new ListSerializer<T>(serializerManager));
			}

			public static bool HasSerializer(SerializerManager serializerManager)
			{
				return _serializerDictionary.ContainsKey(serializerManager);
			}
		}
	}
}
