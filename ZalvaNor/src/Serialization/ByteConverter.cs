/*
 * Converts primitive values, strings, DateTime and TimeSpan to and from raw bytes at a
 * caller-given offset in a caller-supplied byte array, and writes and reads a variable-width
 * length prefix. The fixed-size writers and readers copy values through a pointer, so bytes land
 * in the machine's native order, the order IsLittleEndian reports. The unsigned, char, float,
 * double, DateTime and TimeSpan overloads turn their value into a signed integer of the same width
 * and delegate to that overload, so the bounds checks live in a few core methods. Each method
 * checks the array for null and the index against the value's width before it touches memory.
 */
using System;
using System.Security;

namespace ZalvaNor.Serialization
{
    public static class ByteConverter
    {
        /// <summary>
        /// Reports the native byte order that every pointer-based method here uses; none of them
        /// reads it, so callers that exchange bytes between machines have to compare it themselves.
        /// </summary>
        public static readonly bool IsLittleEndian = BitConverter.IsLittleEndian;

        /// <summary>
        /// A bool takes one byte, 1 or 0; ReadBoolean treats any nonzero byte as true.
        /// </summary>
        public static void WriteBytes(byte[] array, int index, bool value)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (index < 0 || index >= array.Length)
                throw new ArgumentOutOfRangeException("index");

            array[index] = value ? (byte)1 : (byte)0;
        }

        /// <summary>
        /// A char is stored as its 16-bit code unit through the short overload, so it takes 2
        /// bytes.
        /// </summary>
        public static void WriteBytes(byte[] array, int index, char value)
        {
            WriteBytes(array, index, (short)value);
        }

        [SecuritySafeCritical]
        public unsafe static void WriteBytes(byte[] array, int index, sbyte value)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (index < 0 || index >= array.Length)
                throw new ArgumentOutOfRangeException("index");

            // fixed pins the array so the garbage collector can't move it while the raw pointer is
            // in use.
            fixed (byte* arrayPointer = array)
            {
                *(sbyte*)&arrayPointer[index] = value;
            }
        }

        [SecuritySafeCritical]
        public unsafe static void WriteBytes(byte[] array, int index, short value)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            // The upper bound Length - 2 keeps both bytes inside the array: in a 4-byte array the
            // last valid index is 2.
            if (index < 0 || index > array.Length - 2)
                throw new ArgumentOutOfRangeException("index");

            fixed (byte* arrayPointer = array)
            {
                *(short*)&arrayPointer[index] = value;
            }
        }

        [SecuritySafeCritical]
        public unsafe static void WriteBytes(byte[] array, int index, int value)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (index < 0 || index > array.Length - 4)
                throw new ArgumentOutOfRangeException("index");

            fixed (byte* arrayPointer = array)
            {
                *(int*)&arrayPointer[index] = value;
            }
        }

        [SecuritySafeCritical]
        public unsafe static void WriteBytes(byte[] array, int index, long value)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            // An 8-byte value needs index <= Length - 8, so a 7-byte array rejects every index,
            // even 0.
            if (index < 0 || index > array.Length - 8)
                throw new ArgumentOutOfRangeException("index");

            fixed (byte* arrayPointer = array)
            {
                *(long*)&arrayPointer[index] = value;
            }
        }

        public static void WriteBytes(byte[] array, int index, byte value)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (index < 0 || index >= array.Length)
                throw new ArgumentOutOfRangeException("index");

            array[index] = value;
        }

        /// <summary>
        /// The cast to the signed type of the same width keeps the bit pattern, so the value reads
        /// back unchanged through ReadUInt16.
        /// </summary>
        public static void WriteBytes(byte[] array, int index, ushort value)
        {
            WriteBytes(array, index, (short)value);
        }

        public static void WriteBytes(byte[] array, int index, uint value)
        {
            WriteBytes(array, index, (int)value);
        }

        public static void WriteBytes(byte[] array, int index, ulong value)
        {
            WriteBytes(array, index, (long)value);
        }

        /// <summary>
        /// The float's bits are reinterpreted as an int, not converted numerically, so NaN and
        /// negative zero survive the round trip through ReadFloat.
        /// </summary>
        [SecuritySafeCritical]
        public unsafe static void WriteBytes(byte[] array, int index, float value)
        {
            WriteBytes(array, index, *(int*)&value);
        }

        [SecuritySafeCritical]
        public unsafe static void WriteBytes(byte[] array, int index, double value)
        {
            WriteBytes(array, index, *(long*)&value);
        }

        /// <summary>
        /// ToBinary packs the ticks and the Kind into one long, which ReadDateTime decodes with
        /// FromBinary.
        /// </summary>
        [SecuritySafeCritical]
        public static void WriteBytes(byte[] array, int index, DateTime value)
        {
            WriteBytes(array, index, value.ToBinary());
        }

        /// <summary>
        /// A TimeSpan is stored as its tick count in 8 bytes.
        /// </summary>
        [SecuritySafeCritical]
        public static void WriteBytes(byte[] array, int index, TimeSpan value)
        {
            WriteBytes(array, index, value.Ticks);
        }

        /// <summary>
        /// Layout is a 4-byte character count followed by each UTF-16 code unit in 2 bytes, so "ab"
        /// at index 0 fills bytes 0 to 7. A null string is written as an empty one, just a zero
        /// count, and reads back as "" rather than null.
        /// </summary>
        [SecuritySafeCritical]
        public unsafe static void WriteBytes(byte[] array, int index, string value)
        {
            if (array == null)
                throw new ArgumentNullException("array");

            // convert null default to string empty
            if (value == null)
                value = "";

            // The check covers the whole block, 4 bytes of prefix plus 2 per character: a 10-byte
            // array fits a 3-character string only at index 0 (10 - 6 - 4 = 0).
            if (index < 0 || index > array.Length - 2 * value.Length - 4)
                throw new ArgumentOutOfRangeException("index");

            fixed (byte* arrayPointer = array)
            {
                *(int*)&arrayPointer[index] = value.Length;
                // Code units are copied one by one with no encoding step, so a surrogate pair is
                // stored as two separate units.
                for (int i = 0; i < value.Length; i++)
                {
                    *(char*)&arrayPointer[4 + (index + i * 2)] = value[i];
                }
            }
        }

        /// <summary>
        /// Mirrors WriteBytes(string): reads the 4-byte count at index, then that many 2-byte code
        /// units starting at index + 4.
        /// </summary>
        [SecuritySafeCritical]
        public unsafe static string ReadString(byte[] array, int index)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (index < 0 || index > array.Length - 4)
                throw new ArgumentOutOfRangeException("index");

            fixed (byte* arrayPointer = array)
            {
                int charCount = *(int*)&arrayPointer[index];

                // A negative count can't come from WriteBytes(string) and is rejected before any
                // allocation.
                if (charCount < 0)
                    throw new ArgumentOutOfRangeException("index");

                // 2L makes the size arithmetic long, so a huge count can't wrap around to a small
                // number and pass. With a 10-byte array at index 0, count 3 passes (10 - 6 - 4 =
                // 0) and count 4 throws.
                if (index > array.Length - 2L * charCount - 4)
                    throw new ArgumentOutOfRangeException("index");

                char[] chars = new char[charCount];

                for (int i = 0; i < charCount; i++)
                {
                    chars[i] = *(char*)&arrayPointer[4 + (index + i * 2)];
                }

                return new string(chars);
            }
        }

        public static bool ReadBoolean(byte[] array, int index)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (index < 0 || index >= array.Length)
                throw new ArgumentOutOfRangeException("index");

            return array[index] != 0;
        }

        public static char ReadChar(byte[] array, int index)
        {
            return (char)ReadInt16(array, index);
        }

        [SecuritySafeCritical]
        public unsafe static sbyte ReadInt8(byte[] array, int index)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (index < 0 || index >= array.Length)
                throw new ArgumentOutOfRangeException("index");
            fixed (byte* ptr = &array[index])
            {
                return *(sbyte*)ptr;
            }
        }

        [SecuritySafeCritical]
        public unsafe static short ReadInt16(byte[] array, int index)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (index < 0 || index > array.Length - 2)
                throw new ArgumentOutOfRangeException("index");
            // Taking the address of array[index] pins the array and yields a pointer straight to
            // the value's first byte; the bounds check above must run first so this address is
            // valid.
            fixed (byte* ptr = &array[index])
            {
                return *(short*)ptr;
            }
        }

        [SecuritySafeCritical]
        public unsafe static int ReadInt32(byte[] array, int index)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (index < 0 || index > array.Length - 4)
                throw new ArgumentOutOfRangeException("index");
            fixed (byte* ptr = &array[index])
            {
                return *(int*)ptr;
            }
        }

        [SecuritySafeCritical]
        public unsafe static long ReadInt64(byte[] array, int index)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (index < 0 || index > array.Length - 8)
                throw new ArgumentOutOfRangeException("index");
            fixed (byte* ptr = &array[index])
            {
                return *(long*)ptr;
            }
        }

        public static byte ReadUInt8(byte[] array, int index)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (index < 0 || index >= array.Length)
                throw new ArgumentOutOfRangeException("index");
            return array[index];
        }

        public static ushort ReadUInt16(byte[] array, int index)
        {
            return (ushort)ReadInt16(array, index);
        }

        public static uint ReadUInt32(byte[] array, int index)
        {
            return (uint)ReadInt32(array, index);
        }

        public static ulong ReadUInt64(byte[] array, int index)
        {
            return (ulong)ReadInt64(array, index);
        }

        [SecuritySafeCritical]
        public unsafe static float ReadFloat(byte[] array, int index)
        {
            // Reads the 4 bytes as an int and reinterprets its bits as a float, the exact inverse
            // of WriteBytes(float).
            int value = ReadInt32(array, index);
            return *(float*)&value;
        }

        [SecuritySafeCritical]
        public unsafe static double ReadDouble(byte[] array, int index)
        {
            long value = ReadInt64(array, index);
            return *(double*)&value;
        }

        public static DateTime ReadDateTime(byte[] array, int index)
        {
            return DateTime.FromBinary(ReadInt64(array, index));
        }

        public static TimeSpan ReadTimeSpan(byte[] array, int index)
        {
            return new TimeSpan(ReadInt64(array, index));
        }

        /// <summary>
        /// Length prefix format: a value below 65535 takes 2 bytes; anything larger is written as
        /// the 2-byte marker 65535 followed by the full value in 8 bytes, 10 bytes in total. Each
        /// overload returns the byte count it wrote, and the signed overloads reject negatives.
        /// sbyte and byte values can never reach 65535, so they always take 2 bytes.
        /// </summary>
        public static int WriteLength(byte[] array, int index, sbyte value)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException("value");
            WriteBytes(array, index, (ushort)value);
            return 2;
        }

        public static int WriteLength(byte[] array, int index, byte value)
        {
            WriteBytes(array, index, (ushort)value);
            return 2;
        }

        public static int WriteLength(byte[] array, int index, short value)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException("value");
            // A non-negative short is at most 32767, so it always fits the 2-byte form.
            WriteBytes(array, index, value);
            return 2;
        }

        public static int WriteLength(byte[] array, int index, ushort value)
        {
            // 65535 itself is reserved as the marker, so it takes the 10-byte form: marker, then
            // 65535 again as an 8-byte value.
            if (value < 65535)
            {
                WriteBytes(array, index, value);
                return 2;
            }
            return WriteLength(array, index, (ulong)value);
        }

        public static int WriteLength(byte[] array, int index, int value)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException("value");
            if (value < 65535)
            {
                WriteBytes(array, index, (ushort)value);
                return 2;
            }
            return WriteLength(array, index, (ulong)value);
        }

        public static int WriteLength(byte[] array, int index, uint value)
        {
            if (value < 65535u)
            {
                WriteBytes(array, index, (ushort)value);
                return 2;
            }
            return WriteLength(array, index, (ulong)value);
        }

        public static int WriteLength(byte[] array, int index, long value)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException("value");
            if (value < 65535)
            {
                WriteBytes(array, index, (ushort)value);
                return 2;
            }
            return WriteLength(array, index, (ulong)value);
        }

        public static int WriteLength(byte[] array, int index, ulong value)
        {
            if (value < 65535)
            {
                WriteBytes(array, index, (ushort)value);
                return 2;
            }
            // For example, 70000 writes the marker at index and 70000 as a long at index + 2, and
            // the method returns 10. The marker is written before the 8-byte write checks its own
            // bounds, so an array with room for 2 bytes but not 10 gets the marker and then
            // throws.
            WriteBytes(array, index, (ushort)65535);
            WriteBytes(array, index + 2, value);
            return 10;
        }

        /// <summary>
        /// Reads the 2-byte value first. Below 65535 it is the length itself; otherwise it is the
        /// marker, and the real length is read from the next 8 bytes. The return value is the
        /// number of bytes consumed, so callers can advance their index.
        /// </summary>
        public static int ReadLength(byte[] array, int index, out ulong length)
        {

            length = ReadUInt16(array, index);
            if (length < 65535)
            {
                return 2;
            }
            else
            {
                length = ReadUInt64(array, index + 2);
                return 10;
            }
        }

        /// <summary>
        /// Uses the same threshold as WriteLength so callers can size a buffer before writing:
        /// 65534 needs 2 bytes and 65535 needs 10. A negative int gets 2 here, while
        /// WriteLength(int) throws for it.
        /// </summary>
        public static int GetNumOfBytesForLength(int length)
        {
            return length >= 65535 ? 10 : 2;
        }

        public static int GetNumOfBytesForLength(ulong length)
        {
            return length >= 65535 ? 10 : 2;
        }
    }
}
