/*
 * Encodes a bool in exactly one byte through ByteConverter and decodes it from the same position;
 * the named and unnamed forms share this format.
 */
namespace ZalvaNor.Serialization
{
	public class BoolSerializer : Serializer<bool>
	{
		public override SerializedType GetSerializedType() => SerializedType.Boolean;

		public override int GetSerializedByteLength(bool value) => 1;

		public override int SerializeValue(byte[] array, int index, bool value)
		{
			ByteConverter.WriteBytes(array, index, value);
			// The returned count must match GetSerializedByteLength, since list and dictionary
			// code advances its index by it.
			return 1;
		}

		public override int DeserializeValue(byte[] array, int index, out bool value)
		{
			value = ByteConverter.ReadBoolean(array, index);
			return 1;
		}

		public override int SerializeValueWithNames(byte[] array, int index, bool value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(bool value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out bool value) => DeserializeValue(array, index, out value);
	}
}
