/*
 * Stores a byte array as a 4-byte length followed by the raw bytes copied unchanged; for example,
 * a 3-byte array takes 3 + 4 = 7 bytes. A null array is written as length 0 and so reads back as
 * an empty array.
 */
using System;

namespace ZalvaNor.Serialization
{
	/// <summary>
	/// This serializer is used to serialize byte[].
	/// </summary>
	public class RawSerializer : Serializer<byte[]>
	{
		public override SerializedType GetSerializedType() => SerializedType.Raw;

		public override int GetSerializedByteLength(byte[] value) => value == null ? 4 : (4 + value.Length);

		public override int SerializeValue(byte[] array, int index, byte[] value)
		{
			if (value == null)
			{
				ByteConverter.WriteBytes(array, index, 0);
				return 4;
			}

			int length = value.Length;
			ByteConverter.WriteBytes(array, index, length);
			if (length > 0)
				Array.Copy(value, 0, array, index + 4, length);
			return length + 4;
		}

		public override int DeserializeValue(byte[] array, int index, out byte[] value)
		{
			int length = ByteConverter.ReadInt32(array, index);
			// Rejects a negative length or one larger than the bytes left after the 4-byte prefix;
			// the long cast keeps array.Length - index - 4 from overflowing int.
			if (length < 0 || length > array.Length - (long)index - 4)
				throw new ArgumentOutOfRangeException(nameof(array), "Serialized length does not fit the available data.");
			value = new byte[length];
			if (length > 0)
				Array.Copy(array, index + 4, value, 0, length);
			// value.Length equals the decoded length here, so the count is the prefix plus the
			// payload.
			return value.Length + 4;
		}

		public override int SerializeValueWithNames(byte[] array, int index, byte[] value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(byte[] value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out byte[] value) => DeserializeValue(array, index, out value);
	}
}
