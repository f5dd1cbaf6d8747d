/*
 * Writes a byte segment as a 4-byte count followed by the segment's bytes, and reads it back into
 * a new array. Callers use GetSerializedByteLength to size the buffer before SerializeValue writes
 * at index, and both report count + 4. The named variants reuse the plain layout, so either reader
 * accepts bytes from either writer.
 */
using System;
using ZalvaNor.Util;
using ZalvaNor.Math;

namespace ZalvaNor.Serialization
{
    public class ArraySegmentByteSerializer : Serializer<ArraySegment<byte>>
    {
        public override SerializedType GetSerializedType()
        {
            return SerializedType.ArraySegmentByte;
        }

        public override int GetSerializedByteLength(ArraySegment<byte> value)
        {
            // A segment with no backing array costs only the 4-byte count, which is written as 0,
            // the same as an empty segment.
            if (value.Array == null) //special case null value
                return 4;
            return value.Count + 4;
        }

        public override int SerializeValue(byte[] array, int index, ArraySegment<byte> value)
        {
            if (value.Array == null) //special case null value
            {
                // Writing 0 here means a null segment reads back as an empty segment over a
                // zero-length array, not as a null segment.
                ByteConverter.WriteBytes(array, index, 0);
                return 4;
            }

            int count = value.Count;
            ByteConverter.WriteBytes(array, index, count);
            if (count > 0)
                System.Array.Copy(value.Array, value.Offset, array, index + 4, count);
            return count + 4;
        }

        public override int DeserializeValue(byte[] array, int index, out ArraySegment<byte> value)
        {
            int count = ByteConverter.ReadInt32(array, index);
            // Rejects negative counts and counts larger than the bytes left after the prefix; e.g.
            // array length 10, index 2 and count 5 leave only 4 bytes, so this throws.
            if (count < 0 || count > array.Length - index - 4)
                throw new ArgumentOutOfRangeException(nameof(array), $"Invalid byte block length {count}.");
            // The bytes are copied into a fresh array, so the result does not share storage with
            // the input buffer.
            value = new ArraySegment<byte>(new byte[count]);
            if (count > 0 && value.Array != null)
                System.Array.Copy(array, index + 4, value.Array, 0, count);
            return value.Count + 4;
        }


        public override int SerializeValueWithNames(byte[] array, int index, ArraySegment<byte> value)
        {
            return this.SerializeValue(array, index, value);
        }

        public override int GetSerializedByteLengthWithNames(ArraySegment<byte> value)
        {
            return this.GetSerializedByteLength(value);
        }

        public override int DeserializeValueWithNames(byte[] array, int index, out ArraySegment<byte> value)
        {
            return this.DeserializeValue(array, index, out value);
        }
    }
}
