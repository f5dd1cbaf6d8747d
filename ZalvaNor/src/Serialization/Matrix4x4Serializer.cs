/*
 * Writes a Matrix4x4 as sixteen 4-byte floats, taken through its integer indexer from 0 to 15, and
 * reads them back in the same order, 64 bytes in all. The named variants put a 4-byte layout
 * version in front of the floats, making 68 bytes. The named reader stops on any other version.
 */
using ZalvaNor.Util;
using ZalvaNor.Math;

namespace ZalvaNor.Serialization
{
    public class Matrix4x4Serializer : Serializer<Matrix4x4>
    {
        public override SerializedType GetSerializedType()
        {
            return SerializedType.Matrix4x4;
        }

        public override int GetSerializedByteLength(Matrix4x4 value)
        {
            return 16 * sizeof(float);
        }

        public override int SerializeValue(byte[] array, int index, Matrix4x4 value)
        {
            // The stream order is the indexer order, so this loop and the read loops must keep the
            // same 0-to-15 walk.
            for (int i = 0; i < 16; ++i)
            {
                ByteConverter.WriteBytes(array, index, value[i]);
                index += 4;
            }
            return 16 * 4;
        }

        public override int DeserializeValue(byte[] array, int index, out Matrix4x4 value)
        {
            value = new Matrix4x4();
            for (int i = 0; i < 16; ++i)
            {
                value[i] = ByteConverter.ReadFloat(array, index);
                index += 4;
            }
            return 16 * 4;
        }

        public override int GetSerializedByteLengthWithNames(Matrix4x4 value)
        {
            return GetSerializedByteLength(value) + sizeof(int); //Int32 ContentLength
        }

        /// <summary>
        /// This value is written as the first int of the named form and compared on read. Changing
        /// it makes named data already written unreadable through this class.
        /// </summary>
        private int _structSerializerVersion = 1;


        public override int SerializeValueWithNames(byte[] array, int index, Matrix4x4 value)
        {
            ByteConverter.WriteBytes(array, index, _structSerializerVersion);
            index += 4;
            for (int i = 0; i < 16; ++i)
            {
                ByteConverter.WriteBytes(array, index, value[i]);
                index += 4;
            }
            return 16 * 4 + 4;
        }

        public override int DeserializeValueWithNames(byte[] array, int index, out Matrix4x4 value)
        {
            int version = ByteConverter.ReadInt32(array, index);
            index += 4;
            // On a mismatch this returns -1 with a default matrix and leaves the 64 float bytes
            // unread. Callers must check for a negative result rather than advance index by it.
            if(version != _structSerializerVersion)
            {
                Log.LogWarning($"[Matrix4x4Serializer] The version of the serialized data ({version}) does not match the version of the current serializer ({_structSerializerVersion})!");
                value = default;
                return -1;
            }

            value = new Matrix4x4();
            for (int i = 0; i < 16; ++i)
            {
                value[i] = ByteConverter.ReadFloat(array, index);
                index += 4;
            }
            return 16 * 4 + 4;
        }
    }
}
