/*
 * Stores a TimeSpan in a fixed eight bytes through ByteConverter and reads it back from the same
 * offset; the with-names variants delegate here, so both produce the same bytes.
 */
using System;

namespace ZalvaNor.Serialization
{
	public class TimeSpanSerializer : Serializer<TimeSpan>
	{
		public override SerializedType GetSerializedType() => SerializedType.TimeSpan;

		public override int GetSerializedByteLength(TimeSpan value) => 8;

		public override int SerializeValue(byte[] array, int index, TimeSpan value)
		{
			ByteConverter.WriteBytes(array, index, value);
			// Callers add this count to their index, so it must stay equal to
			// GetSerializedByteLength.
			return 8;
		}

		public override int DeserializeValue(byte[] array, int index, out TimeSpan value)
		{
			value = ByteConverter.ReadTimeSpan(array, index);
			return 8;
		}

		public override int SerializeValueWithNames(byte[] array, int index, TimeSpan value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(TimeSpan value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out TimeSpan value) => DeserializeValue(array, index, out value);
	}
}
