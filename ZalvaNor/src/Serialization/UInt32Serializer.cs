/*
 * Encodes a uint in four bytes at the given index and decodes it from there, with the named
 * methods reusing the plain format unchanged.
 */
namespace ZalvaNor.Serialization
{
	public class UInt32Serializer : Serializer<uint>
	{
		public override SerializedType GetSerializedType() => SerializedType.UInt32;

		public override int GetSerializedByteLength(uint value) => 4;

		public override int SerializeValue(byte[] array, int index, uint value)
		{
			ByteConverter.WriteBytes(array, index, value);
			// This count must equal GetSerializedByteLength, since callers advance their write
			// index by it.
			return 4;
		}

		public override int DeserializeValue(byte[] array, int index, out uint value)
		{
			value = ByteConverter.ReadUInt32(array, index);
			return 4;
		}

		public override int SerializeValueWithNames(byte[] array, int index, uint value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(uint value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out uint value) => DeserializeValue(array, index, out value);
	}
}
