/*
 * Holds one game's valid versions with their expiry times, the languages per version and a hidden
 * flag, and converts lists of these to and from a flat byte layout. The layout is a 4-byte entry
 * count followed, per entry, by the game as a ushort, the version count as a ushort, each version
 * with its validUntil, the language dictionary and the hidden flag. Serialization makes two passes
 * over the list, one to size the buffer exactly and one to write it, and the reader has to take
 * the fields in the same order. LoadedFromBackend is not written; the reader sets it to true.
 */
using ZalvaNor.Belvora.Session;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using System;
using System.Collections.Generic;

namespace ZalvaNor.YggBifrost.Networking
{
    public struct VersionInformation
    {
        public GameType Game;
        public List<(SerializableVersion version, DateTime validUntil)> ValidGameVersionsWithValidityLimits;
        public Dictionary<SerializableVersion, List<Language>> AvailableLanguagesByVersion;
        public bool IsHidden;
        /// <summary>
        /// Not part of the byte layout; GetVersionDataFromBytes sets it to true on every entry it
        /// builds.
        /// </summary>
        public bool LoadedFromBackend;

        public static byte[] SerializeVersionInformationList(List<VersionInformation> versionInformation, Serializer<ushort> ushortSerializer,
            Serializer<SerializableVersion> versionSerializer, Serializer<DateTime> dateTimeSerializer, Serializer<Dictionary<SerializableVersion, List<Language>>> languageByVersionSerializer,
            Serializer<bool> isHiddenSerializer)
        {
            //4 for initial list count
            int size = 4;
            // Counted during the sizing pass and written as the header.
            int count = 0;
            foreach(VersionInformation info in versionInformation)
            {
                GameType game = info.Game;
                List<(SerializableVersion version, DateTime validUntil)> versions = info.ValidGameVersionsWithValidityLimits;

                size += ushortSerializer.GetSerializedByteLength((ushort)game);
                // The version count is cast to ushort, so it is cut down if a list holds more than
                // 65535 versions.
                size += ushortSerializer.GetSerializedByteLength((ushort)versions.Count);
                foreach (var version in versions)
                {
                    size += versionSerializer.GetSerializedByteLength(version.version);
                    size += dateTimeSerializer.GetSerializedByteLength(version.validUntil);
                }

                size += languageByVersionSerializer.GetSerializedByteLength(info.AvailableLanguagesByVersion);

                size += isHiddenSerializer.GetSerializedByteLength(info.IsHidden);

                count++;

                
            }

            byte[] toRet = new byte[size];
            Log.LogInfo($"Serializing {count} version informations to file");

            // Fills the 4 bytes reserved by the starting size; the reader takes them back with
            // ReadInt32.
            ByteConverter.WriteBytes(toRet, 0, count);

            // size is reused as the write offset and restarts just past the header.
            size = 4;

            foreach(VersionInformation info in versionInformation)
            {
                GameType game = info.Game;
                List<(SerializableVersion version, DateTime validUntil)> versions = info.ValidGameVersionsWithValidityLimits;

                // Each SerializeValue returns the bytes it wrote, which moves the offset on; the
                // writes follow the sizing order so the offset ends at the buffer length.
                size += ushortSerializer.SerializeValue(toRet, size, (ushort)game);
                size += ushortSerializer.SerializeValue(toRet, size, (ushort)versions.Count);
                foreach(var version in versions)
                {
                    size += versionSerializer.SerializeValue(toRet, size, version.version);
                    size += dateTimeSerializer.SerializeValue(toRet, size, version.validUntil);
                }

                size += languageByVersionSerializer.SerializeValue(toRet, size, info.AvailableLanguagesByVersion);

                size += isHiddenSerializer.SerializeValue(toRet, size, info.IsHidden);
                
            }

            return toRet;
        }

        public static List<VersionInformation> GetVersionDataFromBytes(byte[] versionData, Serializer<ushort> ushortSerializer, Serializer<SerializableVersion> versionSerializer, 
            Serializer<DateTime> dateTimeSerializer, Serializer<Dictionary<SerializableVersion, List<Language>>> languageByVersionSerializer, Serializer<bool> isHiddenSerializer)
        {
            List<VersionInformation> infoList = new List<VersionInformation>();

            // The header gives how many entries to read; the fields of the first entry start at
            // offset 4.
            int infoCount = ByteConverter.ReadInt32(versionData, 0);
            int offset = 4;
            ushort game = default;
            ushort versionCount = default;
            SerializableVersion version = default;
            DateTime validUntil = default;
            Dictionary<SerializableVersion, List<Language>> languagesByVersion = default;
            bool isHidden = default;
            for(int i = 0; i < infoCount; i ++)
            {
                offset += ushortSerializer.DeserializeValue(versionData, offset, out game);
                offset += ushortSerializer.DeserializeValue(versionData, offset, out versionCount);
                List<(SerializableVersion version, DateTime validUntil)> versions = new List<(SerializableVersion version, DateTime validUntil)>();
                // Reads as many version and validUntil pairs as the ushort count written by the
                // serializer.
                for(int j = 0; j < versionCount; j ++)
                {
                    offset += versionSerializer.DeserializeValue(versionData, offset, out version);
                    offset += dateTimeSerializer.DeserializeValue(versionData, offset, out validUntil);
                    versions.Add((version, validUntil));
                }

                offset += languageByVersionSerializer.DeserializeValue(versionData, offset, out languagesByVersion);

                offset += isHiddenSerializer.DeserializeValue(versionData, offset, out isHidden);

                // Rebuilds the entry with the game cast back from ushort and marks it as loaded
                // from the backend.
                VersionInformation information = new VersionInformation()
                {
                    Game = (GameType)game,
                    ValidGameVersionsWithValidityLimits = versions,
                    AvailableLanguagesByVersion = languagesByVersion,
                    IsHidden = isHidden,
                    LoadedFromBackend = true
                };

                infoList.Add(information);
            }

            return infoList;
        }
    }
}
