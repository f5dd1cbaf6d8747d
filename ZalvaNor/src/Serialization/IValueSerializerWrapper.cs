namespace ZalvaNor.Serialization {

    /// <summary>
    /// Interface for the wrapper objects converting to and from byte data and standard value types, to hide even this functionality from the user.
    /// </summary>
    public interface IValueSerializerWrapper<in T> {

        //Serialization methods
        int GetSerializedByteLength(T value);

        /// <summary>
        /// T is contravariant, so a wrapper for a base type can be used where a derived type is
        /// expected. DeserializeValue takes the target value as an argument instead of returning
        /// it.
        /// </summary>
        int SerializeValue(byte[] array, int index, T value);

        //Deserialization methods
        int DeserializeValue(byte[] array, int index, T value);

        //Serialization methods
        int GetSerializedByteLengthWithNames(T value);

        int SerializeValueWithNames(byte[] array, int index, T value);

        //Deserialization methods
        int DeserializeValueWithNames(byte[] array, int index, T value);
    }
}
