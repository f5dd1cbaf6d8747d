/*
 * Writes a string as 4 bytes plus two bytes per UTF-16 char; for example, "abc" takes 3 × 2 + 4 =
 * 10 bytes. A null string is written as a 4-byte zero.
 */
namespace ZalvaNor.Serialization
{
	public class StringSerializer : Serializer<string>
	{
		public override SerializedType GetSerializedType() => SerializedType.String;

		public override int GetSerializedByteLength(string value) => value == null ? 4 : (value.Length * 2) + 4;

		public override int SerializeValue(byte[] array, int index, string value)
		{
			if (value == null)
			{
				ByteConverter.WriteBytes(array, index, 0);
				return 4;
			}
			ByteConverter.WriteBytes(array, index, value);
			return (value.Length * 2) + 4;
		}

		public override int DeserializeValue(byte[] array, int index, out string value)
		{
			value = ByteConverter.ReadString(array, index);
			// The byte count is recomputed from the decoded string's length, so it must agree with
			// what ReadString consumed.
			return (value.Length * 2) + 4;
		}

		public override int SerializeValueWithNames(byte[] array, int index, string value) => SerializeValue(array, index, value);

		public override int GetSerializedByteLengthWithNames(string value) => GetSerializedByteLength(value);

		public override int DeserializeValueWithNames(byte[] array, int index, out string value) => DeserializeValue(array, index, out value);
	}
}
