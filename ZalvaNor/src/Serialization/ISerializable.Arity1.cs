namespace ZalvaNor.Serialization {
    /// <summary>
    /// Interface for serializable information containers of a single type.
    /// </summary>
    public interface ISerializable<T> : ISerializable {

		/// <summary>
		/// Typed access to the contained value, alongside the byte-level members of ISerializable.
		/// </summary>
		T GetValue();

		void SetValue(T value);

	}
}
