/*
 * Writes a Quaternion as four floats in X, Y, Z, W order in 16 bytes, or, in the named form, as a
 * tagged record. The record starts with a 4-byte layout version and a 1-byte field count. Each
 * component then gets a uint length prefix, its name written by the string serializer, and its
 * 4-byte float. The string and uint serializers passed to the constructor are shared by the
 * length, write and read methods, which must agree on field order and sizes.
 */
using ZalvaNor.Util;
using ZalvaNor.Math;

namespace ZalvaNor.Serialization
{
    public class QuaternionSerializer : Serializer<Quaternion>
    {
        private Serializer<string> _stringSerializer;
        private Serializer<uint> _uintSerializer;

        public QuaternionSerializer(Serializer<string> stringSerializer, Serializer<uint> uintSerializer) : base()
        {
            _stringSerializer = stringSerializer;
            _uintSerializer = uintSerializer;
        }

        public override SerializedType GetSerializedType()
        {
            return SerializedType.Quaternion;
        }

        public override int GetSerializedByteLength(Quaternion value)
        {
            return 4 * sizeof(float);
        }

        public override int SerializeValue(byte[] array, int index, Quaternion value)
        {
            ByteConverter.WriteBytes(array, index, value.X);
            ByteConverter.WriteBytes(array, index + 4, value.Y);
            ByteConverter.WriteBytes(array, index + 8, value.Z);
            ByteConverter.WriteBytes(array, index + 12, value.W);
            return 16;
        }

        public override int DeserializeValue(byte[] array, int index, out Quaternion value)
        {
            float x = ByteConverter.ReadFloat(array, index);
            float y = ByteConverter.ReadFloat(array, index + 4);
            float z = ByteConverter.ReadFloat(array, index + 8);
            float w = ByteConverter.ReadFloat(array, index + 12);

            value = new Quaternion(x, y, z, w);
            return 16;

        }
        /// <summary>
        /// Adds 4 + 1 for the version int and count byte, then, for each field, the prefix size,
        /// the tag size and 4 float bytes. If the uint serializer takes u bytes and a one-letter
        /// tag takes s bytes, each field adds u + s + 4, so the total is 5 + 4 × (u + s + 4).
        /// </summary>
        public override int GetSerializedByteLengthWithNames(Quaternion value)
        {
            return (4 + 1) +
                _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("X") + 4) + _stringSerializer.GetSerializedByteLength("X") + 4 +
                _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("Y") + 4) + _stringSerializer.GetSerializedByteLength("Y") + 4 +
                _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("Z") + 4) + _stringSerializer.GetSerializedByteLength("Z") + 4 +
                _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("W") + 4) + _stringSerializer.GetSerializedByteLength("W") + 4;

        }

        private int _structSerializerVersion = 1;

        public override int SerializeValueWithNames(byte[] array, int index, Quaternion value)
        {
            int startIndex = index;

            ByteConverter.WriteBytes(array, index, _structSerializerVersion);
            index += 4;

            // The count byte records that four named fields follow.
            ByteConverter.WriteBytes(array, index, (byte)4);
            index += 1;

            // The prefix value is the tag's encoded size plus 4, which is the number of tag and
            // float bytes that follow it.
            index += _uintSerializer.SerializeValue(array, index, (uint)_stringSerializer.GetSerializedByteLength("X") + 4);
            index += _stringSerializer.SerializeValue(array, index, "X");
            ByteConverter.WriteBytes(array, index, value.X);
            index += 4;

            index += _uintSerializer.SerializeValue(array, index, (uint)_stringSerializer.GetSerializedByteLength("Y") + 4);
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

        public override int DeserializeValueWithNames(byte[] array, int index, out Quaternion value)
        {
            int startIndex = index;
            int version = ByteConverter.ReadInt32(array, index);
            index += 4;

            // On a mismatch this returns -1 with Quaternion.Zero and reads nothing more, so
            // callers must check for a negative result.
            if (version != _structSerializerVersion)
            {
                Log.LogWarning($"[Vector4Serializer] The version of the serialized data ({version}) does not match the version of the current serializer ({_structSerializerVersion})!");
                value = Quaternion.Zero;
                return -1;
            }
            // The field count byte is skipped without being checked.
            index += 1;

            /* Read x starttagBytelegth*/
            index += 4;

            /* Read x tag */
            index += _stringSerializer.GetSerializedByteLength("X");

            // The tags are skipped by their expected length rather than compared, so the reader
            // depends on fields arriving as X, Y, Z, W with the writer's names. Each prefix is
            // skipped as a fixed 4 bytes, which matches the writer only while the uint serializer
            // emits 4 bytes per value.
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

            value = new Quaternion(x, y, z, w);
            // The byte count runs from the version int to the end of W and matches what
            // SerializeValueWithNames returns for the same layout.
            return index - startIndex;
        }
    }
}
