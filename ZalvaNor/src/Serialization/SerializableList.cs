/*
 * Holds a list of SerializableVariable<T> items and passes itself as the value to a
 * SerializableListSerializer built from the manager. That serializer handles every size, write and
 * read. The format is a 4-byte item count followed by each item's bytes.
 */
using System.Collections.Generic;

namespace ZalvaNor.Serialization
{
	public class SerializableList<T> : List<SerializableVariable<T>>, ISerializable<List<SerializableVariable<T>>>
	{
		protected readonly SerializerManager _SerializerManager;
		protected readonly SerializableListSerializer<T> _Serializer;

		public SerializableList(SerializerManager serializerManager)
		{
			_Serializer = new SerializableListSerializer<T>(serializerManager);
		}

		public SerializableList(IEnumerable<SerializableVariable<T>> collection, SerializerManager serializerManager) : base(collection)
		{
			_Serializer = new SerializableListSerializer<T>(serializerManager);
		}

		public SerializableList(int capacity, SerializerManager serializerManager) : base(capacity)
		{
			_Serializer = new SerializableListSerializer<T>(serializerManager);
		}

		public SerializedType GetSerializedType() => _Serializer.GetSerializedType();

		public int GetSerializedByteLength() => _Serializer.GetSerializedByteLength(this);

		public byte[] Serialize() => _Serializer.SerializeValue(this);

		public int Serialize(byte[] array) => _Serializer.SerializeValue(array, 0, this);

		public int Serialize(byte[] array, int index) => _Serializer.SerializeValue(array, index, this);

		public int Deserialize(byte[] array)
		{
			// The serializer appends to the list it is given, so clearing first leaves only the
			// decoded items.
			Clear();
			return _Serializer.DeserializeValue(array, 0, this);
		}

		public int Deserialize(byte[] array, int index)
		{
			Clear();
			return _Serializer.DeserializeValue(array, index, this);
		}

		public List<SerializableVariable<T>> GetValue() => this;

		public void SetValue(List<SerializableVariable<T>> value)
		{
			Clear();
			// Copies the given items' references into this list after clearing it, so both lists
			// share the same SerializableVariable objects.
			AddRange(value);
		}
	}
}
