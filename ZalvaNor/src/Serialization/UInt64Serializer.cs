/*
 * Stores a ulong in eight bytes and restores it from the same offset; every value has this width,
 * and the with-names methods simply forward to the plain ones.
 */
namespace ZalvaNor.Serialization
{
	public class UInt64Serializer : Serializer<ulong>
	{
		public override SerializedType GetSerializedType() => SerializedType.UInt64;

		public override int GetSerializedByteLength(ulong value) => 8;

		public override int SerializeValue(byte[] array, int index, ulong value)
		{
			ByteConverter.WriteBytes(array, index, value);
			return 8;
		}

		public override int DeserializeValue(byte[] array, int index, out ulong value)
		{
			value = ByteConverter.ReadUInt64(array, index);
			// Returning the constant lets callers step over the value without inspecting it.
			return 8;
		}

		public override int SerializeValueWithNames(byte[] array, int index, ulong value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(ulong value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out ulong value) => DeserializeValue(array, index, out value);
	}
}
