/*
 * Stores a DateTime in a fixed eight bytes via ByteConverter and restores it from the same offset;
 * the with-names variants delegate to these, so both forms give the same bytes.
 */
using System;

namespace ZalvaNor.Serialization
{
	public class DateTimeSerializer : Serializer<DateTime>
	{
		public override SerializedType GetSerializedType() => SerializedType.DateTime;

		public override int GetSerializedByteLength(DateTime value) => 8;

		public override int SerializeValue(byte[] array, int index, DateTime value)
		{
			ByteConverter.WriteBytes(array, index, value);
			return 8;
		}

		public override int DeserializeValue(byte[] array, int index, out DateTime value)
		{
			value = ByteConverter.ReadDateTime(array, index);
			// Every value takes the same eight bytes, which lets readers skip a DateTime without
			// decoding it.
			return 8;
		}

		public override int SerializeValueWithNames(byte[] array, int index, DateTime value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(DateTime value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out DateTime value) => DeserializeValue(array, index, out value);
	}
}
