/*
 * Writes a float as four bytes and reads it back from the same offset, reporting four bytes each
 * time; the with-names methods delegate directly to the plain ones.
 */
namespace ZalvaNor.Serialization
{
	public class FloatSerializer : Serializer<float>
	{
		public override SerializedType GetSerializedType() => SerializedType.Float;

		public override int GetSerializedByteLength(float value) => 4;

		public override int SerializeValue(byte[] array, int index, float value)
		{
			ByteConverter.WriteBytes(array, index, value);
			return 4;
		}

		public override int DeserializeValue(byte[] array, int index, out float value)
		{
			value = ByteConverter.ReadFloat(array, index);
			// Returning a constant keeps reads and writes in step with GetSerializedByteLength for
			// any value.
			return 4;
		}

		public override int SerializeValueWithNames(byte[] array, int index, float value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(float value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out float value) => DeserializeValue(array, index, out value);
	}
}
