/*
 * Serializes LauncherLicense under the type code given to its base class and adds the hash that
 * licenses are signed and verified against. The constructor fetches the field serializers from the
 * SerializerManager, so those must already be available when this serializer is built.
 * GetSerializedLauncherLicenseHash sizes a buffer from each field's serialized length, writes the
 * fields in a fixed order and hashes the bytes. LicenseManager signs that hash when generating a
 * license and checks the signature against it when validating.
 */
using System;
using ZalvaNor.Crypto;
using ZalvaNor.Belvora.License;
using ZalvaNor.Serialization;

namespace ZalvaNor.Belvora.Serialization
{
    public class LauncherLicenseSerializer : GenericSerializer<LauncherLicense>
    {
        private readonly Serializer<DateTime> _dateTimeSerializer;
        private readonly Serializer<string> _stringSerializer;
        private readonly Serializer<byte[]> _rawSerializer;
        private readonly Serializer<SerializableVersion> _versionSerializer;
        private readonly Serializer<System.Collections.Generic.List<GameLicense>> _gameLicenseListSerializer;

        public LauncherLicenseSerializer(SerializerManager serializerManager) : base(serializerManager, (SerializedType) 50,
            true)
        {
            _dateTimeSerializer = serializerManager.GetSerializer<DateTime>();
            _stringSerializer = serializerManager.GetSerializer<string>();
            _rawSerializer = serializerManager.GetSerializer<byte[]>();
            _versionSerializer = serializerManager.GetSerializer<SerializableVersion>();
            _gameLicenseListSerializer = serializerManager.GetSerializer<System.Collections.Generic.List<GameLicense>>();
        }
        
        public byte[] GetSerializedLauncherLicenseHash(LauncherLicense value)
        {
            // A null license is hashed as a freshly constructed LauncherLicense with its default
            // field values.
            if (value == null) value = new LauncherLicense();
            
            // The buffer length is the sum of the same per-field lengths that are written below;
            // the two must stay in step or the writes will not fit the buffer exactly.
            var arrLen = _dateTimeSerializer.GetSerializedByteLength(value.CreatedOn) + 
                         _dateTimeSerializer.GetSerializedByteLength(value.ValidUntil) + 
                         _stringSerializer.GetSerializedByteLength(value.LauncherComputerName) +
                         _rawSerializer.GetSerializedByteLength(value.RandomLauncherID) +
                         _rawSerializer.GetSerializedByteLength(value.HardwareUID) +
                         _rawSerializer.GetSerializedByteLength(value.BackendLoginToken) +
                         _versionSerializer.GetSerializedByteLength(value.MinimumLauncherVersion) +
                         _gameLicenseListSerializer.GetSerializedByteLength(value.GameLicenses);

            byte[] arr = new byte[arrLen];
            int i = 0;

            // Fields are written in declaration order, skipping SignedLauncherLicenseHash;
            // reordering, adding or removing a field changes every hash, so every existing signed
            // license then fails verification.
            i += _dateTimeSerializer.SerializeValue(arr, i, value.CreatedOn);
            i += _dateTimeSerializer.SerializeValue(arr, i, value.ValidUntil);
            i += _stringSerializer.SerializeValue(arr, i, value.LauncherComputerName);
            i += _rawSerializer.SerializeValue(arr, i, value.RandomLauncherID);
            i += _rawSerializer.SerializeValue(arr, i, value.HardwareUID);
            i += _rawSerializer.SerializeValue(arr, i, value.BackendLoginToken);
            i += _versionSerializer.SerializeValue(arr, i, value.MinimumLauncherVersion);
            // The offset after the last field is not needed, so the return value is discarded.
            _gameLicenseListSerializer.SerializeValue(arr, i, value.GameLicenses);
            
            return CryptoUtil.HashData(arr);
        }
    }
}
