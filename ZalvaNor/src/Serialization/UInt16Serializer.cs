/*
 * Writes an unsigned short as two bytes and reads it back from the same index; the with-names
 * forms call straight through to the plain methods.
 */
namespace ZalvaNor.Serialization
{
	public class UInt16Serializer : Serializer<ushort>
	{
		public override SerializedType GetSerializedType() => SerializedType.UInt16;

		public override int GetSerializedByteLength(ushort value) => 2;

		public override int SerializeValue(byte[] array, int index, ushort value)
		{
			ByteConverter.WriteBytes(array, index, value);
			return 2;
		}

		public override int DeserializeValue(byte[] array, int index, out ushort value)
		{
			value = ByteConverter.ReadUInt16(array, index);
			// The fixed two-byte count keeps a reader's index aligned with the value that follows.
			return 2;
		}

		public override int SerializeValueWithNames(byte[] array, int index, ushort value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(ushort value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out ushort value) => DeserializeValue(array, index, out value);
	}
}
