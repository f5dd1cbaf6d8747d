/*
 * Checks whether a game installation's files are unaltered by comparing their SHA-256 digests with
 * an expected table. LoadHashes reads a serialized map of relative path to digest from disk.
 * ValidateIntegrity walks that map under an install folder and calls ValidateHash for each file,
 * stopping at the first missing or mismatched file. CanIntegrityBeChecked decides from a per-game
 * minimum version whether the check applies, using a static table shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.LauncherCore.Logic
{
    public class InstallationIntegrityChecker
    {
        public bool CanIntegrityBeChecked(GameType game, SerializableVersion version)
        {
            if (!version.IsValid())
            {
                Log.LogInfo($"[InstallationIntegrityChecker.cs] CanIntegrityBeChecked was called with invalid version for {game}!");
                // An invalid version is reported as checkable rather than rejected.
                return true;
            }
            if (!_MinimalVersionForIntegrityCheckByGame.ContainsKey(game))
            {
                // A game with no entry in the minimum-version table never qualifies for the check.
                return false;
            }

            // Qualifies when the minimum compares at or below the given version, e.g.
            // ZalvaNor_Tournament with minimum 1.0.4 against version 1.0.4 compares equal (0), so
            // true.
            return _MinimalVersionForIntegrityCheckByGame[game].CompareTo(version) <= 0;
        }

        public bool ValidateHash(string filePath, byte[] hash)
        {
            if (!File.Exists(filePath))
            {
                Log.LogError($"[InstallationIntegrityChecker] Unable to validate the hash for {filePath} because the file does not exist!");
                return false;
            }
            using (var sha256 = SHA256.Create())
            {
                var fileInfo = new FileInfo(filePath);
                try
                {
                    var readStream = fileInfo.Open(FileMode.Open, FileAccess.Read);
                    readStream.Position = 0;
                    byte[] computed = sha256.ComputeHash(readStream);
                    readStream.Close();

                    // SequenceEqual needs equal lengths and equal bytes, so a digest of the wrong
                    // length never matches.
                    return hash.SequenceEqual(computed);
                }
                catch (Exception ex)
                {
                    // Any I/O or hashing failure is logged and falls through to the false result
                    // below.
                    Log.LogError($"[InstallationIntegrityChecker] There was an exception when validating the hash for {filePath}: {ex}");
                }
            }
            return false;
        }

        /// <returns>True if everything validation was successful.</returns>
        public bool ValidateIntegrity(string folderPath, Dictionary<string, byte[]> hashesForIntegrityCheck)
        {
            if(!Directory.Exists(folderPath))
            {
                // A missing folder throws instead of returning false, so callers must handle the
                // exception separately from a failed check.
                throw new DirectoryNotFoundException(folderPath);
            }

            foreach (var relPath in hashesForIntegrityCheck.Keys)
            {
                // Each relative key is resolved against the absolute folder path; an empty map
                // skips the loop and reports success.
                string fullFilePath = Path.Combine(Path.GetFullPath(folderPath), relPath);
                if (!File.Exists(fullFilePath))
                {
                    Log.LogError($"[InstallationIntegrityChecker.cs] Did not find the expected file {fullFilePath}!");
                    return false;
                }
                else
                {
                    if(!ValidateHash(fullFilePath, hashesForIntegrityCheck[relPath]))
                    {
                        Log.LogError($"[InstallationIntegrityChecker.cs] The file at {fullFilePath} did not match the expected hash!");
                        return false;
                    }
                }
            }

            Log.LogInfo($"[InstallationIntegrityChecker.cs] The game installed at {folderPath} looks fine :)");
            return true;
        }

        public Dictionary<string, byte[]> LoadHashes(SerializerManager serializerManager, string pathToIntegrityData)
        {
            if (!File.Exists(pathToIntegrityData))
            {
                throw new FileNotFoundException(pathToIntegrityData);
            }

            byte[] allTheBytes;

            using (FileStream fileStream = new FileStream(pathToIntegrityData, FileMode.Open, FileAccess.Read))
            {
                allTheBytes = new byte[fileStream.Length];
                // One Read call is relied on to fill the whole buffer sized from the file length.
                fileStream.Read(allTheBytes, 0, allTheBytes.Length);
                fileStream.Close();
            }

            // The entire file is deserialized from offset 0 as a single path-to-digest dictionary.
            serializerManager.GetSerializer<Dictionary<string, byte[]>>()
                .DeserializeValue(allTheBytes, 0, out Dictionary<string, byte[]> hashes);

            return hashes;
        }

        protected static Dictionary<GameType, SerializableVersion> _MinimalVersionForIntegrityCheckByGame = new Dictionary<GameType, SerializableVersion>()
        {
            { GameType.ZalvaNor_Core      , new SerializableVersion(1,  9,  4, true)},
            { GameType.VrEyes           , new SerializableVersion(1,  3,  3, true)},
            { GameType.ZalvaNor_Tournament, new SerializableVersion(1,  0,  4, true)},
        };
    }
}
