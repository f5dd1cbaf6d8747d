/*
 * Encodes a short in two bytes and decodes it from the same index, so every value has the same
 * width; the with-names methods forward to the plain ones.
 */
namespace ZalvaNor.Serialization
{
	public class Int16Serializer : Serializer<short>
	{
		public override SerializedType GetSerializedType() => SerializedType.Int16;

		public override int GetSerializedByteLength(short value) => 2;

		public override int SerializeValue(byte[] array, int index, short value)
		{
			ByteConverter.WriteBytes(array, index, value);
			// Callers that pack several values advance by this count, so it must equal
			// GetSerializedByteLength.
			return 2;
		}

		public override int DeserializeValue(byte[] array, int index, out short value)
		{
			value = ByteConverter.ReadInt16(array, index);
			return 2;
		}

		public override int SerializeValueWithNames(byte[] array, int index, short value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(short value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out short value) => DeserializeValue(array, index, out value);
	}
}
