/*
 * Serializes a SerializableList<T> as a 4-byte item count followed by each SerializableVariable
 * writing itself with its own serializer. Reading can build a new list. Through the extra
 * overload, it can instead append into a list the caller supplies. In both cases a fresh
 * SerializableVariable is created from the stored manager for each item.
 */
using System;

namespace ZalvaNor.Serialization
{
	public class SerializableListSerializer<T> : Serializer<SerializableList<T>>
	{
		private readonly SerializerManager _serializerManager;
		private readonly Serializer<T> _serializer;
		private readonly SerializedType _serializedType;

		public SerializableListSerializer(SerializerManager serializerManager)
		{
			_serializerManager = serializerManager ?? throw new ArgumentNullException();
			_serializer = serializerManager.GetSerializer<T>() ?? throw new ArgumentNullException();
			// Adds the element serializer's tag to ListStart and truncates to a byte, the same tag
			// ListSerializer<T> gives a plain list of that element type.
			_serializedType = (SerializedType)(byte)((byte)SerializedType.ListStart + (byte)_serializer.GetSerializedType());
		}

		public override SerializedType GetSerializedType() => _serializedType;

		public override int GetSerializedByteLength(SerializableList<T> values)
		{
			if (values == null) return 4;

			int result = 0;
			foreach (SerializableVariable<T> value in values)
				result += value.GetSerializedByteLength();

			return result + 4;
		}

		public override int SerializeValue(byte[] array, int index, SerializableList<T> values)
		{
			// A null list is written as count 0 and costs 4 bytes, so it reads back as an empty
			// list.
			if (values == null)
			{
				ByteConverter.WriteBytes(array, index, 0);
				return 4;
			}
			int startIndex = index;

			ByteConverter.WriteBytes(array, index, values.Count);
			index += 4;

			foreach (SerializableVariable<T> value in values)
				index += value.Serialize(array, index);

			return index - startIndex;
		}

		public override int DeserializeValue(byte[] array, int index, out SerializableList<T> value)
		{
			value = new SerializableList<T>(_serializerManager);
			return DeserializeValue(array, index, value);
		}

		/// <summary>
		/// This overload does not clear the list; decoded items are appended after any it already
		/// holds.
		/// </summary>
		public int DeserializeValue(byte[] array, int index, SerializableList<T> value)
		{
			int startIndex = index;

			int count = ByteConverter.ReadInt32(array, index);
			index += 4;

			for (int i = 0; i < count; i++)
			{
				var item = new SerializableVariable<T>(_serializerManager);

				index += item.Deserialize(array, index);
				value.Add(item);
			}

			return index - startIndex;
		}

		public override int SerializeValueWithNames(byte[] array, int index, SerializableList<T> value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(SerializableList<T> value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out SerializableList<T> value) => DeserializeValue(array, index, out value);
	}
}
