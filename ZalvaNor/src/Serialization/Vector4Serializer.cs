/*
 * Writes a Vector4 as four floats in X, Y, Z, W order in 16 bytes, or, in the named form, as a
 * tagged record. The record has a 4-byte layout version, a count byte of 4, and for each component
 * a uint length prefix, its name written by the string serializer, and the float. The injected
 * string and uint serializers are used alike by the length, write and read methods. Those three
 * methods have to stay in step on field order and sizes.
 */
using ZalvaNor.Util;
using ZalvaNor.Math;

namespace ZalvaNor.Serialization
{
    public class Vector4Serializer : Serializer<Vector4>
    {
        private Serializer<string> _stringSerializer;
        private Serializer<uint> _uintSerializer;

        public Vector4Serializer(Serializer<string> stringSerializer, Serializer<uint> uintSerializer) : base()
        {
            _stringSerializer = stringSerializer;
            _uintSerializer = uintSerializer;
        }

        public override SerializedType GetSerializedType()
        {
            return SerializedType.Vector4;
        }

        public override int GetSerializedByteLength(Vector4 value)
        {
            return 4 * sizeof(float);
        }

        public override int SerializeValue(byte[] array, int index, Vector4 value)
        {
            ByteConverter.WriteBytes(array, index, value.X);
            ByteConverter.WriteBytes(array, index + 4, value.Y);
            ByteConverter.WriteBytes(array, index + 8, value.Z);
            ByteConverter.WriteBytes(array, index + 12, value.W);
            return 16;
        }

        public override int DeserializeValue(byte[] array, int index, out Vector4 value)
        {
            float x = ByteConverter.ReadFloat(array, index);
            float y = ByteConverter.ReadFloat(array, index + 4);
            float z = ByteConverter.ReadFloat(array, index + 8);
            float w = ByteConverter.ReadFloat(array, index + 12);

            value = new Vector4(x, y, z, w);
            return 16;
        }

        public override int GetSerializedByteLengthWithNames(Vector4 value)
        {
            // Adds 4 + 1 for the version and count, then, per field, the prefix size, the tag size
            // and 4 float bytes. With a u-byte prefix and an s-byte one-letter tag, the total is 5
            // + 4 × (u + s + 4).
            return (4 + 1) +
                _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("X") + 4) + _stringSerializer.GetSerializedByteLength("X") + 4 +
                _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("Y") + 4) + _stringSerializer.GetSerializedByteLength("Y") + 4 +
                _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("Z") + 4) + _stringSerializer.GetSerializedByteLength("Z") + 4 +
                _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("W") + 4) + _stringSerializer.GetSerializedByteLength("W") + 4;

        }

        private int _structSerializerVersion = 1;

        public override int SerializeValueWithNames(byte[] array, int index, Vector4 value)
        {
            int startIndex = index;

            ByteConverter.WriteBytes(array, index, _structSerializerVersion);
            index += 4;


            // The count byte records that four named fields follow.
            ByteConverter.WriteBytes(array, index, (byte) 4);
            index += 1;

            // The prefix value is the tag's encoded size plus 4, the number of tag and float bytes
            // after it.
            index += _uintSerializer.SerializeValue(array, index, (uint)_stringSerializer.GetSerializedByteLength("X") + 4);
            index += _stringSerializer.SerializeValue(array, index, "X");
            ByteConverter.WriteBytes(array, index, value.X);
            index += 4;
            
            index += _uintSerializer.SerializeValue(array, index,(uint) _stringSerializer.GetSerializedByteLength("Y") + 4);
            index += _stringSerializer.SerializeValue(array, index, "Y");
            ByteConverter.WriteBytes(array, index, value.Y);
            index += 4;

            index += _uintSerializer.SerializeValue(array, index, (uint)_stringSerializer.GetSerializedByteLength("Z") + 4);
            index += _stringSerializer.SerializeValue(array, index, "Z");
            ByteConverter.WriteBytes(array, index, value.Z);
            index += 4;

            index += _uintSerializer.SerializeValue(array, index, (uint)_stringSerializer.GetSerializedByteLength("W") + 4);
            index += _stringSerializer.SerializeValue(array, index, "W");
            ByteConverter.WriteBytes(array, index, value.W);
            index += 4;

            return index - startIndex;
        }

        public override int DeserializeValueWithNames(byte[] array, int index, out Vector4 value)
        {
            int startIndex = index;
            int version = ByteConverter.ReadInt32(array, index);
            index += 4;

            // On a mismatch this returns -1 with Vector4.Zero and reads nothing more, so callers
            // must check for a negative result.
            if (version != _structSerializerVersion)
            {
                Log.LogWarning($"[Vector4Serializer] The version of the serialized data ({version}) does not match the version of the current serializer ({_structSerializerVersion})!");
                value = Vector4.Zero;
                return -1;
            }
            // The count byte is skipped without being checked.
            index += 1;

            /* Read x starttagBytelegth*/
            index += 4;

            /* Read x tag */
            index += _stringSerializer.GetSerializedByteLength("X");

            // Tags are skipped by their expected length rather than compared, and prefixes by a
            // fixed 4 bytes. The reader therefore relies on the order X, Y, Z, W, the writer's
            // names, and a uint serializer that writes 4 bytes.
            float x = ByteConverter.ReadFloat(array, index);
            index += 4;

            /* Read y starttagBytelegth*/
            index += 4;

            /* Read y tag */
            index += _stringSerializer.GetSerializedByteLength("Y");

            float y = ByteConverter.ReadFloat(array, index);
            index += 4;

            /* Read z starttagBytelegth*/
            index += 4;

            /* Read z tag */
            index += _stringSerializer.GetSerializedByteLength("Z");

            float z = ByteConverter.ReadFloat(array, index);
            index += 4;

            /* Read w starttagBytelegth*/
            index += 4;

            /* Read w tag */
            index += _stringSerializer.GetSerializedByteLength("W");

            float w = ByteConverter.ReadFloat(array, index);
            index += 4;

            value = new Vector4(x, y, z, w);
            // The total covers the version int through the end of W, matching what
            // SerializeValueWithNames returns.
            return index - startIndex;
        }
    }
}
