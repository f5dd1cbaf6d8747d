/*
 * Wraps one value of T together with the serializer the manager supplies for T, so the value can
 * size, write and read itself. Reads store the decoded value in Value and return the number of
 * bytes consumed.
 */
namespace ZalvaNor.Serialization
{
	public class SerializableVariable<T> : ISerializable<T>
	{
		protected readonly Serializer<T> _Serializer;

		public T Value { get; set; }

		public SerializableVariable(SerializerManager serializerManager) : this(default(T), serializerManager) { }

		public SerializableVariable(T value, SerializerManager serializerManager)
		{
			Value = value;
			_Serializer = serializerManager.GetSerializer<T>();
		}

		public SerializedType GetSerializedType() => _Serializer.GetSerializedType();

		public int GetSerializedByteLength() => _Serializer.GetSerializedByteLength(Value);

		public byte[] Serialize() => _Serializer.SerializeValue(Value);

		public int Serialize(byte[] array) => _Serializer.SerializeValue(array, 0, Value);

		public int Serialize(byte[] array, int index) => _Serializer.SerializeValue(array, index, Value);

		/// <summary>
		/// The switch binds the byte count, assigns the decoded value to Value inside a tuple, and
		/// returns the count, so one expression does both.
		/// </summary>
		public int Deserialize(byte[] array) => _Serializer.DeserializeValue(array, 0, out T value) switch
		{
			var result => (Value = value, result).result
		};

		public int Deserialize(byte[] array, int index) => _Serializer.DeserializeValue(array, index, out T value) switch
		{
			var result => (Value = value, result).result
		};

		public T GetValue() => Value;

		public void SetValue(T value) => Value = value;
	}
}
