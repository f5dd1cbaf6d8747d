/*
 * Writes a dictionary as a 4-byte entry count, then each key followed by its value, using the key
 * and value serializers taken from the SerializerManager. The length, write and read methods walk
 * the entries in the same key-then-value order. Each step advances index by the byte count that
 * the inner serializer returns. The named variants produce the same bytes as the plain ones.
 */
using ZalvaNor;
using ZalvaNor.Util;
using System.Collections.Generic;
using System;

namespace ZalvaNor.Serialization
{
    public class DictionarySerializer<K, V> : Serializer<Dictionary<K, V>>
    {
        private readonly Serializer<K> _keySerializer;
        private readonly Serializer<V> _valueSerializer;

        public DictionarySerializer(SerializerManager serializerManager) : base()
        {
            // Both inner serializers are fetched once here and reused on every call, so the
            // manager must already be able to supply serializers for K and V.
            _keySerializer = serializerManager.GetSerializer<K>();
            _valueSerializer = serializerManager.GetSerializer<V>();
        }

        public override SerializedType GetSerializedType()
        {
            return SerializedType.CollectionStart;
        }

        public override int GetSerializedByteLength(Dictionary<K, V> value)
        {
            // value must not be null here or in SerializeValue, since both enumerate it. If keys
            // and values each encode to 4 bytes, two entries give 4 + 2 × (4 + 4) = 20 bytes.
            int byteLength = 4;    // Entry count
            foreach (var entry in value)
            {
                byteLength += _keySerializer.GetSerializedByteLength(entry.Key);
                byteLength += _valueSerializer.GetSerializedByteLength(entry.Value);
            }                            
            return byteLength;
        }

        public override int SerializeValue(byte[] array, int index, Dictionary<K, V> value)
        {
            int startIndex = index;
            // Entries go out in the dictionary's enumeration order, and the reader adds them back
            // in stream order.
            ByteConverter.WriteBytes(array, index, value.Count); 
            index += 4;

            foreach (var entry in value)
            {
                index += _keySerializer.SerializeValue(array, index, entry.Key);
                index += _valueSerializer.SerializeValue(array, index, entry.Value);
            }
            return index - startIndex;
        }

        public override int DeserializeValue(byte[] array, int index, out Dictionary<K, V> value)
        {
            int startIndex = index;
            int length = ByteConverter.ReadInt32(array, index);
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(array), $"Invalid dictionary entry count {length}.");
            int remaining = array.Length - index - 4;
            // Capacity is capped at the bytes left after the prefix, so a huge count in corrupt
            // input does not preallocate a huge table; e.g. count 1,000,000 with 20 bytes left
            // gives capacity 20. The loop below still runs for the full count.
            value = new Dictionary<K, V>(System.Math.Max(0, System.Math.Min(length, remaining)));
            index += 4;
            K key;
            V itemValue;
            for (int i = 0; i < length; i++)
            {                
                index += _keySerializer.DeserializeValue(array, index, out key);
                index += _valueSerializer.DeserializeValue(array, index, out itemValue);
                // Add throws if the stream holds the same key twice.
                value.Add(key, itemValue);
            }
            return index - startIndex;
        }

        public override int SerializeValueWithNames(byte[] array, int index, Dictionary<K, V> value)
        {
            return SerializeValue(array, index, value);
        }

        public override int GetSerializedByteLengthWithNames(Dictionary<K, V> value)
        {
            return GetSerializedByteLength(value);
        }

        public override int DeserializeValueWithNames(byte[] array, int index, out Dictionary<K, V> value)
        {
            return DeserializeValue(array, index, out value);
        }
    }

}
