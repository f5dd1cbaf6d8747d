using System;

namespace ZalvaNor.Serialization
{
	public class AutoConverterSerializer<T, U> : Serializer<T>
	{
		private readonly Serializer<U> _serializer;
		private readonly Func<T, U> _converterFunction1;
		private readonly Func<U, T> _converterFunction2;

		public AutoConverterSerializer(SerializerManager serializerManager, Func<T, U> converterFunction1, Func<U, T> converterFunction2)
		{
			_serializer = serializerManager?.GetSerializer<U>() ?? throw new ArgumentNullException();
			_converterFunction1 = converterFunction1 ?? throw new ArgumentNullException();
			_converterFunction2 = converterFunction2 ?? throw new ArgumentNullException();
		}

		public override SerializedType GetSerializedType() => _serializer.GetSerializedType();

		public override int GetSerializedByteLengthWithNames(T value) => _serializer.GetSerializedByteLengthWithNames(_converterFunction1.Invoke(value));

		public override int GetSerializedByteLength(T value) => _serializer.GetSerializedByteLength(_converterFunction1.Invoke(value));

		public override int SerializeValue(byte[] array, int index, T value) => _serializer.SerializeValue(array, index, _converterFunction1.Invoke(value));

		public override int SerializeValueWithNames(byte[] array, int index, T value) => _serializer.SerializeValueWithNames(array, index, _converterFunction1.Invoke(value));

		public override int DeserializeValue(byte[] array, int index, out T value)
		{
			int result = _serializer.DeserializeValue(array, index, out var value2);
			value = _converterFunction2.Invoke(value2);
			return result;
		}

		public override int DeserializeValueWithNames(byte[] array, int index, out T value)
		{
			int result = _serializer.DeserializeValueWithNames(array, index, out var value2);
			value = _converterFunction2.Invoke(value2);
			return result;
		}
	}
}
