/*
 * Writes a SerializableVersion as three 2-byte numbers, Major, Minor and Patch, plus a 1-byte
 * validity flag, 7 bytes in all. The named form is layout version 2: a 4-byte version, a count
 * byte of 4, then for each field a uint length prefix, the field name written by the string
 * serializer, and the value. The named reader accepts version 2 and also layout version 1, which
 * has no validity field and goes to a separate reader. Any other version gives -1.
 */
using ZalvaNor;
using ZalvaNor.Math;
using ZalvaNor.Util;


namespace ZalvaNor.Serialization
{
    public class VersionSerializer: Serializer<SerializableVersion>
    {
        private Serializer<string> _stringSerializer;
        private Serializer<uint> _uintSerializer;

        

        public VersionSerializer(Serializer<string> stringSerializer, Serializer<uint> uintSerializer) : base()
        {
            _stringSerializer = stringSerializer;
            _uintSerializer = uintSerializer;
        }

        public override SerializedType GetSerializedType()
        {
            return SerializedType.Version;
        }

        public override int GetSerializedByteLength(SerializableVersion value)
        {
            return 7; // 2 bytes * Major/Minor/Patch + 1 Byte bool isvalid
        }

        public override int SerializeValue(byte[] array, int index, SerializableVersion value)
        {
            ByteConverter.WriteBytes(array, index, value.Major);
            ByteConverter.WriteBytes(array, index + 2, value.Minor);
            ByteConverter.WriteBytes(array, index + 4, value.Patch);
            // The flag comes from IsValid() and is passed back to the constructor on read, so the
            // validity state survives a round trip.
            ByteConverter.WriteBytes(array, index + 6, value.IsValid());

            return 2+2+2+1;
        }

        public override int DeserializeValue(byte[] array, int index, out SerializableVersion value)
        {
            value = new SerializableVersion(ByteConverter.ReadUInt16(array, index), ByteConverter.ReadUInt16(array, index + 2), ByteConverter.ReadUInt16(array, index + 4),  ByteConverter.ReadBoolean(array, index+6));
            return 2 + 2 + 2 + 1;
        }

        public override int GetSerializedByteLengthWithNames(SerializableVersion value)
        {
            // Adds 4 + 1 for the version and count, then, per field, the prefix size, the name
            // size and the value size. The value size is 2 for each ushort field and 1 for the
            // flag, and each prefix value is the name size plus that value size.
            return (4 + 1) + _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("Major") + 2) + _stringSerializer.GetSerializedByteLength("Major") + 2 +
                _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("Minor") + 2) + _stringSerializer.GetSerializedByteLength("Minor") + 2 +
                _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("Patch") + 2) + _stringSerializer.GetSerializedByteLength("Patch") + 2 +
                _uintSerializer.GetSerializedByteLength((uint)_stringSerializer.GetSerializedByteLength("_isValid") + 1) + _stringSerializer.GetSerializedByteLength("_isValid") + 1;
        }

        /// <summary>
        /// Layout 2 is the one with the _isValid field. Named data in layout 1 is still read
        /// through DeserializeValueWithNamesV1.
        /// </summary>
        private int _structSerializerVersion = 2;

        public override int SerializeValueWithNames(byte[] array, int index, SerializableVersion value)
        {
            int startIndex = index;

            ByteConverter.WriteBytes(array, index, _structSerializerVersion);
            index += 4;

            // The count byte records four named fields: three numbers and the flag.
            ByteConverter.WriteBytes(array, index, (byte)4);
            index += 1;

            index += _uintSerializer.SerializeValue(array, index, (uint)_stringSerializer.GetSerializedByteLength("Major") + 2);
            index += _stringSerializer.SerializeValue(array, index, "Major");
            ByteConverter.WriteBytes(array, index, value.Major);
            index += 2;

            index += _uintSerializer.SerializeValue(array, index, (uint)_stringSerializer.GetSerializedByteLength("Minor") + 2);
            index += _stringSerializer.SerializeValue(array, index, "Minor");
            ByteConverter.WriteBytes(array, index, value.Minor);
            index += 2;

            index += _uintSerializer.SerializeValue(array, index, (uint)_stringSerializer.GetSerializedByteLength("Patch") + 2);
            index += _stringSerializer.SerializeValue(array, index, "Patch");
            ByteConverter.WriteBytes(array, index, value.Patch);
            index += 2;

            // The flag's prefix counts its name plus 1 value byte, unlike the 2 used for the
            // numeric fields.
            index += _uintSerializer.SerializeValue(array, index, (uint)_stringSerializer.GetSerializedByteLength("_isValid") + 1);
            index += _stringSerializer.SerializeValue(array, index, "_isValid");
            ByteConverter.WriteBytes(array, index, value.IsValid());
            index += 1;

            return index - startIndex;

        }

        public override int DeserializeValueWithNames(byte[] array, int index, out SerializableVersion value)
        {
            int startIndex = index;

            int version = ByteConverter.ReadInt32(array, index);
            index += 4;

            if(version != _structSerializerVersion)
            {
                // Version 1 goes to the older reader with index already past the version int.
                if(version == 1)
                {
                    return DeserializeValueWithNamesV1(array, index, out value);
                }
                Log.LogWarning($"[VersionSerializer] The version of the serialized data ({version}) does not match the version of the current serializer ({_structSerializerVersion})!");
                // Any other version returns -1 with 0.0.0 marked valid and leaves the rest unread,
                // so callers must check for a negative result.
                value = new SerializableVersion(0, 0, 0, true);
                return -1;
            }

            // Skips the count byte unchecked. Each prefix below is skipped as a fixed 4 bytes, and
            // each name by the length the writer would use, so fields must arrive in this order
            // under these names.
            index += 1;

            /* Major */
            index += 4;
            index += _stringSerializer.GetSerializedByteLength("Major");
            ushort major = ByteConverter.ReadUInt16(array, index);
            index += 2;

            /* Minor */
            index += 4;
            index += _stringSerializer.GetSerializedByteLength("Minor");
            ushort minor = ByteConverter.ReadUInt16(array, index);
            index += 2;

            /* Patch */
            index += 4;
            index += _stringSerializer.GetSerializedByteLength("Patch");
            ushort patch = ByteConverter.ReadUInt16(array, index);
            index += 2;

            /* Valid */
            index += 4;
            index += _stringSerializer.GetSerializedByteLength("_isValid");
            bool isValid = ByteConverter.ReadBoolean(array, index);
            index += 1;

            value = new SerializableVersion(major, minor, patch, isValid);
            return index - startIndex;
        }

        /// <summary>
        /// Reads layout version 1, which matches version 2 except that only Major, Minor and Patch
        /// follow the count byte.
        /// </summary>
        private int DeserializeValueWithNamesV1(byte[] array, int index, out SerializableVersion value)
        {
            // startIndex is moved back 4 bytes so the returned count includes the version int.
            // With prefix 4 and name size s per field, that gives 4 + 1 + 3 × (4 + s + 2).
            int startIndex = index - 4; /* already read the first byteLength = 1 */

            index += 1;

            /* Major */
            index += 4;
            index += _stringSerializer.GetSerializedByteLength("Major");
            ushort major = ByteConverter.ReadUInt16(array, index);
            index += 2;

            /* Minor */
            index += 4;
            index += _stringSerializer.GetSerializedByteLength("Minor");
            ushort minor = ByteConverter.ReadUInt16(array, index);
            index += 2;

            /* Patch */
            index += 4;
            index += _stringSerializer.GetSerializedByteLength("Patch");
            ushort patch = ByteConverter.ReadUInt16(array, index);
            index += 2;

            // Layout 1 has no flag to read, so the value is built as valid.
            value = new SerializableVersion(major, minor, patch, true); /* Old version didnt ever send out invalid version */
            return index - startIndex;
        }

    }
}
