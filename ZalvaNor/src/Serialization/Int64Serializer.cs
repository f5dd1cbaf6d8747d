/*
 * Stores a long in a fixed eight bytes and reads it from the same index; the with-names variants
 * forward to these methods, so the output is the same.
 */
namespace ZalvaNor.Serialization
{
	public class Int64Serializer : Serializer<long>
	{
		public override SerializedType GetSerializedType() => SerializedType.Int64;

		public override int GetSerializedByteLength(long value) => 8;

		public override int SerializeValue(byte[] array, int index, long value)
		{
			ByteConverter.WriteBytes(array, index, value);
			// Collection serializers rely on this returned count to find where the next value
			// starts.
			return 8;
		}

		public override int DeserializeValue(byte[] array, int index, out long value)
		{
			value = ByteConverter.ReadInt64(array, index);
			return 8;
		}

		public override int SerializeValueWithNames(byte[] array, int index, long value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(long value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out long value) => DeserializeValue(array, index, out value);
	}
}
