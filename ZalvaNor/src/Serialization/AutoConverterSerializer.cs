/*
 * Adapts values of type T to an existing serializer for U. Each write first converts the value
 * with the forward function and passes the result to the U serializer. Each read lets the U
 * serializer decode and then converts back with the reverse function. Lengths, byte counts and the
 * type tag all come from the U serializer, so T values share U's binary format exactly.
 */
using System;

namespace ZalvaNor.Serialization
{
	public class AutoConverterSerializer<T, U> : Serializer<T>
	{
		private readonly Serializer<U> _serializer;
		private readonly Func<T, U> _toSerializedValue;
		private readonly Func<U, T> _fromSerializedValue;

		public AutoConverterSerializer(SerializerManager serializerManager, Func<T, U> converterFunction1, Func<U, T> converterFunction2)
		{
			// Throws if the manager is null or returns no serializer for U; the null-conditional
			// sends both cases to the same exception.
			_serializer = serializerManager?.GetSerializer<U>() ?? throw new ArgumentNullException();
			_toSerializedValue = converterFunction1 ?? throw new ArgumentNullException();
			_fromSerializedValue = converterFunction2 ?? throw new ArgumentNullException();
		}

		public override SerializedType GetSerializedType() => _serializer.GetSerializedType();

		public override int GetSerializedByteLengthWithNames(T value) => _serializer.GetSerializedByteLengthWithNames(_toSerializedValue.Invoke(value));

		public override int GetSerializedByteLength(T value) => _serializer.GetSerializedByteLength(_toSerializedValue.Invoke(value));

		public override int SerializeValue(byte[] array, int index, T value) => _serializer.SerializeValue(array, index, _toSerializedValue.Invoke(value));

		public override int SerializeValueWithNames(byte[] array, int index, T value) => _serializer.SerializeValueWithNames(array, index, _toSerializedValue.Invoke(value));

		public override int DeserializeValue(byte[] array, int index, out T value)
		{
			int result = _serializer.DeserializeValue(array, index, out var serializedValue);
			value = _fromSerializedValue.Invoke(serializedValue);
			return result;
		}

		public override int DeserializeValueWithNames(byte[] array, int index, out T value)
		{
			int result = _serializer.DeserializeValueWithNames(array, index, out var serializedValue);
			value = _fromSerializedValue.Invoke(serializedValue);
			return result;
		}
	}
}
