/*
 * Serializes a List<T> as a 4-byte element count followed by each element in order, written by the
 * serializer the manager supplies for T. Elements carry no type tags or separators. Reading
 * therefore relies on each element serializer returning exactly the number of bytes it consumed.
 */
using System;
using System.Collections.Generic;

namespace ZalvaNor.Serialization
{
	public class ListSerializer<T> : Serializer<List<T>>
	{
		private readonly Serializer<T> _serializer;
		private readonly SerializedType _serializedType;

		public ListSerializer(SerializerManager serializerManager)
		{
			_serializer = serializerManager.GetSerializer<T>() ?? throw new ArgumentNullException();
			// The list's type tag is ListStart plus the element's tag, truncated to a byte, so
			// each element type yields its own list tag.
			_serializedType = (SerializedType)(byte)((byte)SerializedType.ListStart + (byte)_serializer.GetSerializedType());
		}

		public override SerializedType GetSerializedType() => _serializedType;

		public override int GetSerializedByteLength(List<T> values)
		{
			// A null list costs only the 4-byte count and is written as count 0, so it reads back
			// as an empty list rather than null.
			if (values == null) return 4;

			int result = 0;
			foreach (T value in values)
				result += _serializer.GetSerializedByteLength(value);

			return result + 4;
		}

		public override int SerializeValue(byte[] array, int index, List<T> values)
		{
			if (values == null)
			{
				ByteConverter.WriteBytes(array, index, 0);
				return 4;
			}
			int startIndex = index;

			ByteConverter.WriteBytes(array, index, values.Count);
			index += 4;

			foreach (T value in values)
				index += _serializer.SerializeValue(array, index, value);

			return index - startIndex;
		}

		public override int DeserializeValue(byte[] array, int index, out List<T> values)
		{
			values = new List<T>();
			int startIndex = index;

			int count = ByteConverter.ReadInt32(array, index);
			index += 4;

			for (int i = 0; i < count; i++)
			{
				index += _serializer.DeserializeValue(array, index, out var value);
				values.Add(value);
			}

			return index - startIndex;
		}

		public override int SerializeValueWithNames(byte[] array, int index, List<T> value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(List<T> value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out List<T> value) => DeserializeValue(array, index, out value);
	}
}
