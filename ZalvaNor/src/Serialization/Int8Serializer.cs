/*
 * Writes a signed byte as a single byte and reads it back from that index, reporting one byte
 * used; the with-names methods share this one-byte form.
 */
namespace ZalvaNor.Serialization
{
	public class Int8Serializer : Serializer<sbyte>
	{
		public override SerializedType GetSerializedType() => SerializedType.Int8;

		public override int GetSerializedByteLength(sbyte value) => 1;

		public override int SerializeValue(byte[] array, int index, sbyte value)
		{
			ByteConverter.WriteBytes(array, index, value);
			return 1;
		}

		public override int DeserializeValue(byte[] array, int index, out sbyte value)
		{
			value = ByteConverter.ReadInt8(array, index);
			// A constant count keeps deserialization in step with GetSerializedByteLength whatever
			// value is read.
			return 1;
		}

		public override int SerializeValueWithNames(byte[] array, int index, sbyte value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(sbyte value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out sbyte value) => DeserializeValue(array, index, out value);
	}
}
