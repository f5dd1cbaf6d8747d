/*
 * Writes a byte into one position of the array and reads it back, reporting one byte used; the
 * with-names forms share this format.
 */
namespace ZalvaNor.Serialization
{
	public class UInt8Serializer : Serializer<byte>
	{
		public override SerializedType GetSerializedType() => SerializedType.UInt8;

		public override int GetSerializedByteLength(byte value) => 1;

		public override int SerializeValue(byte[] array, int index, byte value)
		{
			ByteConverter.WriteBytes(array, index, value);
			// Callers move their index by this count, so it stays equal to
			// GetSerializedByteLength.
			return 1;
		}

		public override int DeserializeValue(byte[] array, int index, out byte value)
		{
			value = ByteConverter.ReadUInt8(array, index);
			return 1;
		}

		public override int SerializeValueWithNames(byte[] array, int index, byte value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(byte value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out byte value) => DeserializeValue(array, index, out value);
	}
}
