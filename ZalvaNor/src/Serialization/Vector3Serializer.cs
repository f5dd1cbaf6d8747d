/*
 * Writes a Vector3 as three floats in X, Y, Z order in 12 bytes, or, in the named form, as a
 * tagged record. The record has a 4-byte layout version, a count byte of 3, and for each component
 * a uint length prefix, its name written by the string serializer, and the float. The injected
 * string and uint serializers are shared by the length, write and read methods, and all three must
 * keep the same field order and sizes.
 */
using ZalvaNor.Util;
using ZalvaNor.Math;

namespace ZalvaNor.Serialization
{
    public class Vector3Serializer : Serializer<Vector3>
    {
        private Serializer<string> _stringSerializer;
        private Serializer<uint> _uintSerializer;

        public Vector3Serializer(Serializer<string> stringSerializer, Serializer<uint> uintSerializer) : base()
        {
            _stringSerializer = stringSerializer;
            _uintSerializer = uintSerializer;
        }

        public override SerializedType GetSerializedType()
        {
            return SerializedType.Vector3;
        }

        public override int GetSerializedByteLength(Vector3 value)
        {
            return 3 * sizeof(float);
        }

        public override int SerializeValue(byte[] array, int index, Vector3 value)
        {
            ByteConverter.WriteBytes(array, index, value.X);
            ByteConverter.WriteBytes(array, index + 4, value.Y);
            ByteConverter.WriteBytes(array, index + 8, value.Z);
            return 12;
        }

        public override int DeserializeValue(byte[] array, int index, out Vector3 value)
        {
            float x = ByteConverter.ReadFloat(array, index);
            float y = ByteConverter.ReadFloat(array, index + 4);
            float z = ByteConverter.ReadFloat(array, index + 8);

            value = new Vector3(x, y, z);
            return 12;
        }

        public override int GetSerializedByteLengthWithNames(Vector3 value)
        {
            // Adds 4 + 1 for the version and count, then, per field, the prefix size, the tag size
            // and 4 float bytes. With a u-byte prefix and an s-byte one-letter tag, the total is 5
            // + 3 × (u + s + 4).
            return (4 + 1) +
                _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("X") + 4) + _stringSerializer.GetSerializedByteLength("X") + 4 +
                _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("Y") + 4) + _stringSerializer.GetSerializedByteLength("Y") + 4 +
                _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("Z") + 4) + _stringSerializer.GetSerializedByteLength("Z") + 4;
        }

        private int _structSerializerVersion = 1;

        public override int SerializeValueWithNames(byte[] array, int index, Vector3 value)
        {
            int startIndex = index;

            ByteConverter.WriteBytes(array, index, _structSerializerVersion);
            index += 4;


            // The count byte records that three named fields follow.
            ByteConverter.WriteBytes(array, index, (byte) 3);
            index += 1;

            // The prefix holds the number of tag and float bytes that follow it: the tag's encoded
            // size plus 4.
            index += _uintSerializer.SerializeValue(array, index,(uint) _stringSerializer.GetSerializedByteLength("X") + 4);

            index += _stringSerializer.SerializeValue(array, index,  "X");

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

            return index - startIndex;
        }

        public override int DeserializeValueWithNames(byte[] array, int index, out Vector3 value)
        {
            int startIndex = index;
            int version = ByteConverter.ReadInt32(array, index);
            index += 4;

            // On a mismatch this returns -1 with Vector3.Zero and reads nothing more, so callers
            // must check for a negative result.
            if (version != _structSerializerVersion)
            {
                Log.LogWarning($"[Vector3Serializer] The version of the serialized data ({version}) does not match the version of the current serializer ({_structSerializerVersion})!");
                value = Vector3.Zero;
                return -1;
            }
            // The count byte is skipped without being checked, and each prefix below is skipped as
            // a fixed 4 bytes. That matches the writer only while the uint serializer emits 4
            // bytes per value.
            index += 1;

            /* Read x starttagBytelegth*/
            index += 4;
            // The tag is skipped by the length the writer would have used, not compared, so fields
            // must arrive in X, Y, Z order under these names.
            index += _stringSerializer.GetSerializedByteLength("X");
            float x = ByteConverter.ReadFloat(array, index);
            index += 4;

            /* Read y starttagBytelegth*/
            index += 4;
            index += _stringSerializer.GetSerializedByteLength("Y");
            float y = ByteConverter.ReadFloat(array, index);
            index += 4;

            /* Read z starttagBytelegth*/
            index += 4;
            index += _stringSerializer.GetSerializedByteLength("Z");
            float z = ByteConverter.ReadFloat(array, index);
            index += 4;

            value = new Vector3(x, y, z);
            // The total runs from the version int to the end of Z, the same count that
            // SerializeValueWithNames returns.
            return index - startIndex;
        }
    }
}
