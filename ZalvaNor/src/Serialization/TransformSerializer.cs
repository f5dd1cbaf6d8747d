/*
 * Writes a Transform as three Vector3 values, position, Euler rotation and scale, at offsets 0, 12
 * and 24, each as three 4-byte floats. It reports a fixed 48-byte size. The named form puts a
 * 4-byte layout version before the same layout, giving 52 bytes, and its reader refuses other
 * versions. WriteVector3 and ReadVector3 hold the shared X, Y, Z float order used in both
 * directions.
 */
using ZalvaNor.Util;
using ZalvaNor.Math;

namespace ZalvaNor.Serialization
{
    public class TransformSerializer : Serializer<Transform>
    {
        public override SerializedType GetSerializedType()
        {
            return SerializedType.Transform;
        }

        public override int GetSerializedByteLength(Transform value)
        {
            return 48; //3 * 4 float position, 3 * 4 float euler rotation, 3 * 4 float scale, 12 bytes unused
        }

        public override int SerializeValue(byte[] array, int index, Transform value)
        {
            // A null Transform is written with the values of a newly constructed one, so null does
            // not survive a round trip, and the reader always returns a non-null instance.
            if (value == null)
            {
                value = new Transform();
            }

            this.WriteVector3(array, index, value.Position);
            this.WriteVector3(array, index + 12, value.EulerRotation);
            this.WriteVector3(array, index + 24, value.Scale);
            // Callers advance by 48, so the 12 bytes after the scale keep whatever the buffer
            // already held.
            return 48;
        }

       private void WriteVector3(byte[] array, int index, Vector3 value)
        {
            ByteConverter.WriteBytes(array, index, value.X);
            ByteConverter.WriteBytes(array, index + 4, value.Y);
            ByteConverter.WriteBytes(array, index + 8, value.Z);
        }

        public override int DeserializeValue(byte[] array, int index, out Transform value)
        {
            value = new Transform
            {
                Position = ReadVector3(array, index),
                EulerRotation = ReadVector3(array, index + 12),
                Scale = ReadVector3(array, index + 24)
            };
            return 48;
        }

        /// <summary>
        /// Reads three floats in X, Y, Z order from index, the inverse of WriteVector3.
        /// </summary>
        public Vector3 ReadVector3(byte[] array, int index)
        {
            float x = ByteConverter.ReadFloat(array, index);
            float y = ByteConverter.ReadFloat(array, index + 4);
            float z = ByteConverter.ReadFloat(array, index + 8);
            return new Vector3(x, y, z);
        }

        public override int GetSerializedByteLengthWithNames(Transform value)
        {
            return GetSerializedByteLength(value) + sizeof(int); //Int32 ContentLength
        }

        private int _structSerializerVersion = 1;

        public override int SerializeValueWithNames(byte[] array, int index, Transform value)
        {
            ByteConverter.WriteBytes(array, index, _structSerializerVersion);
            index += 4;
            // The added 4 counts the version int, giving 52 bytes in all.
            return this.SerializeValue(array, index, value) + 4;
        }

        public override int DeserializeValueWithNames(byte[] array, int index, out Transform value)
        {
            int version = ByteConverter.ReadInt32(array, index);
            index += 4;
            // On a mismatch this returns -1 with a new Transform and leaves the 48 bytes unread.
            // Callers must check for a negative result.
            if(version != _structSerializerVersion)
            {
                Log.LogWarning($"[Matrix4x4Serializer] The version of the serialized data ({version}) does not match the version of the current serializer ({_structSerializerVersion})!");
                value = new Transform();
                return -1;
            }
            return DeserializeValue(array,index, out value) + 4;
        }
    }
}
