namespace ZalvaNor.Serialization {

    /// <summary>
    /// Interface for serializable information containers.
    /// </summary>
	public interface ISerializable {

		//Serialization side
		SerializedType GetSerializedType();

		/// <summary>
		/// Size callers can use to allocate the array passed to the Serialize overloads.
		/// </summary>
		int GetSerializedByteLength();

		byte[] Serialize();

		int Serialize(byte[] array);

		int Serialize(byte[] array, int index);

		
		//Deserialization side
		int Deserialize(byte[] array);
		
		int Deserialize(byte[] array, int index);
		
	}

}
