/*
 * Encodes an int in four bytes at the given index and decodes it from there; the plain and
 * with-names paths both use this one format.
 */
namespace ZalvaNor.Serialization
{
	public class Int32Serializer : Serializer<int>
	{
		public override SerializedType GetSerializedType() => SerializedType.Int32;

		public override int GetSerializedByteLength(int value) => 4;

		public override int SerializeValue(byte[] array, int index, int value)
		{
			ByteConverter.WriteBytes(array, index, value);
			return 4;
		}

		public override int DeserializeValue(byte[] array, int index, out int value)
		{
			value = ByteConverter.ReadInt32(array, index);
			// The count matches GetSerializedByteLength, keeping a reader's index aligned with the
			// next field.
			return 4;
		}

		public override int SerializeValueWithNames(byte[] array, int index, int value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(int value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out int value) => DeserializeValue(array, index, out value);
	}
}
