/*
 * Encodes a char as two bytes, one UTF-16 code unit, and reads it back from the same index; the
 * with-names methods produce the same two bytes.
 */
using System;

namespace ZalvaNor.Serialization
{
	public class CharSerializer : Serializer<char>
	{
		public override SerializedType GetSerializedType() => SerializedType.Char;

		public override int GetSerializedByteLength(char value) => 2;

		public override int SerializeValue(byte[] array, int index, char value)
		{
			ByteConverter.WriteBytes(array, index, value);
			// Callers move their write index by this count, so it has to stay equal to
			// GetSerializedByteLength.
			return 2;
		}

		public override int DeserializeValue(byte[] array, int index, out char value)
		{
			value = ByteConverter.ReadChar(array, index);
			return 2;
		}

		public override int SerializeValueWithNames(byte[] array, int index, char value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(char value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out char value) => DeserializeValue(array, index, out value);
	}
}
