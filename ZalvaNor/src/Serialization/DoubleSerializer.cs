/*
 * Writes a double as eight bytes and reads it from the same offset, reporting eight bytes used
 * either way; the named forms reuse the plain format unchanged.
 */
namespace ZalvaNor.Serialization
{
	public class DoubleSerializer : Serializer<double>
	{
		public override SerializedType GetSerializedType() => SerializedType.Double;

		public override int GetSerializedByteLength(double value) => 8;

		public override int SerializeValue(byte[] array, int index, double value)
		{
			ByteConverter.WriteBytes(array, index, value);
			// This fixed count is what collection serializers add to their index to reach the next
			// element.
			return 8;
		}

		public override int DeserializeValue(byte[] array, int index, out double value)
		{
			value = ByteConverter.ReadDouble(array, index);
			return 8;
		}

		public override int SerializeValueWithNames(byte[] array, int index, double value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(double value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out double value) => DeserializeValue(array, index, out value);
	}
}
