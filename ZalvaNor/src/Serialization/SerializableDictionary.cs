/*
 * Makes a Dictionary itself serializable: its contents are written as a 4-byte entry count
 * followed by each key and then its value. Keys and values use the serializers the manager
 * supplies for T and U. Serialize sizes a fresh array with GetSerializedByteLength before writing.
 * Deserialize clears the dictionary before refilling it from the bytes.
 */
using System.Collections.Generic;

namespace ZalvaNor.Serialization
{
	public class SerializableDictionary<T, U> : Dictionary<T, U>, ISerializable<Dictionary<T, U>>
	{
		protected readonly Serializer<T> _SerializerValue1;
		protected readonly Serializer<U> _SerializerValue2;

		public SerializableDictionary(SerializerManager serializerManager)
		{
			_SerializerValue1 = serializerManager.GetSerializer<T>();
			_SerializerValue2 = serializerManager.GetSerializer<U>();
		}

		public SerializedType GetSerializedType() => SerializedType.CollectionStart;

		public int GetSerializedByteLength()
		{
			// Starts at 4 for the entry count, so an empty dictionary measures 4 bytes.
			int byteLength = 4;
			foreach (KeyValuePair<T, U> current in this)
			{
				byteLength += _SerializerValue1.GetSerializedByteLength(current.Key);
				byteLength += _SerializerValue2.GetSerializedByteLength(current.Value);
			}
			return byteLength;
		}

		public byte[] Serialize()
		{
			var array = new byte[GetSerializedByteLength()];
			Serialize(array, 0);
			return array;
		}

		public int Serialize(byte[] array) => Serialize(array, 0);

		public int Serialize(byte[] array, int index)
		{
			int startIndex = index;
			ByteConverter.WriteBytes(array, index, Count);
			index += 4;
			foreach (KeyValuePair<T, U> current in this)
			{
				index += _SerializerValue1.SerializeValue(array, index, current.Key);
				index += _SerializerValue2.SerializeValue(array, index, current.Value);
			}
			return index - startIndex;
		}

		public int Deserialize(byte[] array) => Deserialize(array, 0);

		public int Deserialize(byte[] array, int index)
		{
			int startIndex = index;
			int count = ByteConverter.ReadInt32(array, index);
			index += 4;
			// Clearing first leaves only the decoded entries; a key repeated in the data makes Add
			// throw.
			Clear();
			for (int i = 0; i < count; i++)
			{
				index += _SerializerValue1.DeserializeValue(array, index, out T key);
				index += _SerializerValue2.DeserializeValue(array, index, out U value);
				Add(key, value);
			}
			return index - startIndex;
		}

		/// <summary>
		/// Returns this instance, not a copy, so changes to the result change the dictionary.
		/// </summary>
		public Dictionary<T, U> GetValue() => this;

		public void SetValue(Dictionary<T, U> value)
		{
			Clear();
			foreach (KeyValuePair<T, U> current in value)
			{
				Add(current.Key, current.Value);
			}
		}
	}
}
