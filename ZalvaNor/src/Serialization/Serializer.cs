namespace ZalvaNor.Serialization
{
	/// <summary>
	/// Base for per-type encoders. Each override must return from SerializeValue and
	/// DeserializeValue exactly the count GetSerializedByteLength gives, because the helpers below
	/// size arrays from it and step indexes by it.
	/// </summary>
	public abstract class Serializer<T>
	{
		/// <summary>
		/// This method returns the type number for this serializer.  This can be used to read the
		/// correct deserializer for a given value.
		/// </summary>
		public abstract SerializedType GetSerializedType();


		/// <summary>
		/// This method Will return the amount of bytes required by the serializer to represent
		/// the value as a binary.
		/// </summary>
		/// <param name="value">The managed/object value to serialized</param>
		/// <returns>The byte count</returns>
		public abstract int GetSerializedByteLengthWithNames(T value);


		/// <summary>
		/// This method Will return the amount of bytes required by the serializer to represent
		/// the value as a binary.
		/// </summary>
		/// <param name="value">The managed/object value to serialized</param>
		/// <returns>The byte count</returns>
		public abstract int GetSerializedByteLength(T value);


		/// <summary>
		/// This method Will return the amount of bytes required by the serializer to represent
		/// the value as a binary with the given type byte preceeding it to serialized
		/// </summary>
		/// <param name="value">The managed/object value to serialized</param>
		/// <returns>The byte count</returns>
		public int GetSerializedWithTypeByteLength(T value) => GetSerializedByteLength(value) + 1;


		/// <summary>
		///  This method takes and array, index and value to store in it.  It will serialize the
		///  value to the array at the index and return how many bytes were used.
		/// </summary>
		/// <param name="array">The array to store in serialized</param>
		/// <param name="index">The index to start serializing to</param>
		/// <param name="value">The managed/object value to serialized</param>
		public abstract int SerializeValueWithNames(byte[] array, int index, T value);


		/// <summary>
		/// This method will create a new array and serialized the value to it and return the new array.
		/// </summary>
		/// <param name="value">The managed/object value to serialized</param>
		/// <returns>the byte array</returns>
		public byte[] SerializeValueWithNames(T value)
		{
			// The array is sized from GetSerializedByteLengthWithNames, so an override that writes
			// more than it reports runs past the buffer.
			var result = new byte[GetSerializedByteLengthWithNames(value)];
			SerializeValueWithNames(result, 0, value);
			return result;
		}


		/// <summary>
		///  This method takes and array, index and value to store in it.  It will serialize the
		///  value to the array at the index and return how many bytes were used.
		/// </summary>
		/// <param name="array">The array to store in serialized</param>
		/// <param name="index">The index to start serializing to</param>
		/// <param name="value">The managed/object value to serialized</param>
		public abstract int SerializeValue(byte[] array, int index, T value);


		/// <summary>
		/// This method will create a new array and serialized the value to it and return the new array.
		/// </summary>
		/// <param name="value">The managed/object value to serialized</param>
		/// <returns>the byte array</returns>
		public byte[] SerializeValue(T value)
		{
			// The buffer is exact-size, e.g. 4 bytes for an int. The returned count is ignored
			// because it should equal the array length.
			var result = new byte[GetSerializedByteLength(value)];
			SerializeValue(result, 0, value);
			return result;
		}


		/// <summary>
		/// This method takes and array, index and value to store in it.  It will serialize the
		/// value to the array at the index and return how many bytes were used.
		/// The type will be serialized to the array with the value.  This can then be used down
		/// by the deserializer to make sure it is serialized.
		/// </summary>
		/// <param name="array">The array to store in serialized</param>
		/// <param name="index">The index to start serializing to</param>
		/// <param name="value">The managed/object value to serialized</param>
		public int SerializeValueWithType(byte[] array, int index, T value)
		{
			// The type byte goes first and the value starts at index + 1. The result counts the
			// tag, so an Int32 takes 4 + 1 = 5 bytes, matching GetSerializedWithTypeByteLength.
			ByteConverter.WriteBytes(array, index, (byte)GetSerializedType());
			return SerializeValue(array, index + 1, value) + 1;
		}


		/// <summary>
		/// This method takes and array, index and value to store in it.  It will deserialize the
		/// value to the array at the index and return how many bytes were used.
		/// </summary>
		/// <param name="array">The array to read and deserialize from</param>
		/// <param name="index">The index to start deserializing from</param>
		/// <param name="value">The managed/object value to deserialize to</param>
		public abstract int DeserializeValueWithNames(byte[] array, int index, out T value);


		/// <summary>
		/// This method takes and array, index and value to store in it.  It will deserialize the
		/// value to the array at the index and return how many bytes were used.
		/// </summary>
		/// <param name="array">The array to read and deserialize from</param>
		/// <param name="index">The index to start deserializing from</param>
		/// <param name="value">The managed/object value to deserialize to</param>
		public abstract int DeserializeValue(byte[] array, int index, out T value);


		/// <summary>
		/// This method takes and array, index and value to store in it.  It will deserialize the
		/// value to the array at the index and return how many bytes were used.
		/// NOTICE: This method expects the type to be the first serialized byte in the array.
		/// If it is not there this method will do nothing and return 1.
		/// </summary>
		/// <param name="array">The array to read and deserialize from</param>
		/// <param name="index">The index to start deserializing from</param>
		/// <param name="value">The managed/object value to deserialize to</param>
		public int DeserializeValueWithType(byte[] array, int index, out T value)
		{
			// On a tag mismatch only the tag is consumed and value is default(T). The caller's
			// index moves one byte forward and no exception is raised.
			if (ByteConverter.ReadUInt8(array, index) != (byte)GetSerializedType())
			{
				value = default(T);
				return 1;
			}

			ByteConverter.WriteBytes(array, index, (byte)GetSerializedType());
			// The value starts after the tag. The added 1 keeps the return in step with
			// SerializeValueWithType.
			return DeserializeValue(array, index + 1, out value) + 1;
		}
	}
}
