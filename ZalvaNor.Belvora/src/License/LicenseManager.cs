/*
 * Validates, creates, reads and writes launcher licenses that are bound to the current Windows
 * machine and user. Validation runs a fixed chain (null, validity window, hardware ID, launcher
 * ID, then signature) and returns the first failing LicenseStatus. The game and launcher-version
 * checks run only after that chain passes. Both machine identifiers come from the registry, and
 * generation signs the hash from LauncherLicenseSerializer. Because of this, the serializer
 * registered for LauncherLicense must be a LauncherLicenseSerializer or the casts throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalvaNor.Crypto;
using ZalvaNor.Belvora.Serialization;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Serialization;
using Microsoft.Win32;

namespace ZalvaNor.Belvora.License
{
    public static class LicenseManager
    {
        /// <summary>
        /// Result codes returned by every validation method; LicenseValid is the only success
        /// value.
        /// </summary>
        public enum LicenseStatus : byte
        {
            Unknown,
            FileNotFound,
            LicenseDataIncorrect,
            LicenseNotFound,
            HardwareIDDoesNotMatch,
            RandomLauncherIDDoesNotMatch,
            ManipulationDetected,
            LicenseNotValidYet,
            LicenseNoLongerValid,
            LicenseSignatureInvalid,
            LicenseValid,
            InsufficientSoftwareVersion,
            InsufficientLauncherVersion,
            // Statuses the master launcher names.
            noEthernetAdapter,
            BivrostNotUpToDate,
            BivrostNotFound,
            RequiredServiceNotStarted
        }
        
        

        /// <summary>
        /// Returns FileNotFound when the path does not exist; otherwise it reads the whole file
        /// into memory and hands the bytes to the byte-array overload.
        /// </summary>
        public static LicenseStatus ValidateLicense(SerializerManager serializerManager, string filename)
        {
            if (!File.Exists(filename)) return LicenseStatus.FileNotFound;
         
            byte[] licenseData;
            using (FileStream openFile = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                licenseData = new byte[openFile.Length];
                openFile.Read(licenseData, 0, licenseData.Length);
                openFile.Close();
            }
            
            return ValidateLicense(serializerManager, licenseData);
        }
        
        /// <summary>
        /// Deserializes from offset 0 and reports LicenseDataIncorrect when that yields no license;
        /// any other result goes through the full object check.
        /// </summary>
        public static LicenseStatus ValidateLicense(SerializerManager serializerManager, byte[] licenseData)
        {
            serializerManager.GetSerializer<LauncherLicense>().DeserializeValue(licenseData, 0, out var license);
            if (license == null) return LicenseStatus.LicenseDataIncorrect;
            
            return ValidateLicense(serializerManager, license);
        }

        /// <summary>
        /// Runs the full launcher-license check first and passes any failure through unchanged.
        /// After that, only the first GameLicense whose Game matches is examined. For example, with
        /// entries for games A, B and A, a request for A reads the first A entry alone. Returns
        /// LicenseNotFound when no entry matches, including when the list is empty.
        /// </summary>
        public static LicenseStatus ValidateGameLicense(SerializerManager serializerManager, LauncherLicense license, GameType game,
            SerializableVersion installedVersion)
        {
            var validationResult = ValidateLicense(serializerManager, license);

            if (validationResult != LicenseStatus.LicenseValid) return validationResult;

            foreach (var gameLicense in license.GameLicenses)
            {
                if (gameLicense.Game != game) continue;

                // Expiry is tested before the start date and then the version, and the first
                // failing check decides the status; each check reads DateTime.UtcNow on its own.
                if (DateTime.UtcNow > gameLicense.ValidUntil) return LicenseStatus.LicenseNoLongerValid;
                if (DateTime.UtcNow < gameLicense.ValidFrom) return LicenseStatus.LicenseNotValidYet;
                // A CompareTo result below zero means the installed version is older than the
                // licensed minimum; an equal version passes.
                if (installedVersion.CompareTo(gameLicense.MinimumGameVersion) < 0) return LicenseStatus.InsufficientSoftwareVersion;
                return LicenseStatus.LicenseValid;
            }

            return LicenseStatus.LicenseNotFound;
        }

        /// <summary>
        /// Adds the launcher-version check after the base validation; a version equal to
        /// MinimumLauncherVersion is accepted.
        /// </summary>
        public static LicenseStatus ValidateLicenseIncludingLauncherVersion(SerializerManager serializerManager, LauncherLicense license,
            SerializableVersion launcherVersion)
        {
            var validationResult = ValidateLicense(serializerManager, license);

            if (validationResult != LicenseStatus.LicenseValid) return validationResult;
            if (launcherVersion.CompareTo(license.MinimumLauncherVersion) < 0) return LicenseStatus.InsufficientLauncherVersion;
            return validationResult;
        }
        
        public static LicenseStatus ValidateLicense(SerializerManager serializerManager, LauncherLicense license)
        {
            if (license == null) return LicenseStatus.LicenseNotFound;

            // Read once so that both window checks use the same instant; CreatedOn and ValidUntil
            // are therefore treated as UTC.
            DateTime nowUtc = DateTime.UtcNow;

            // Both bounds are inclusive: a license whose CreatedOn or ValidUntil equals the
            // current instant still passes.
            if (nowUtc < license.CreatedOn) return LicenseStatus.LicenseNotValidYet;
            if (nowUtc > license.ValidUntil) return LicenseStatus.LicenseNoLongerValid;

            
            // If HardwareUID is null, SequenceEqual throws ArgumentNullException instead of this
            // method returning a status.
            if(!GetHardwareUID().SequenceEqual(license.HardwareUID))
                return LicenseStatus.HardwareIDDoesNotMatch;
            

            // GetRandomizedLauncherID creates a new ID when the current user has none stored, so a
            // license made under another Windows user fails here.
            if (!GetRandomizedLauncherID().SequenceEqual(license.RandomLauncherID))
                return LicenseStatus.RandomLauncherIDDoesNotMatch;
            
            // Recomputes the hash from the license's fields and verifies the stored signature
            // against it with the default key; any field changed after signing fails this check.
            if(!CryptoUtil.VerifyHashWithDefaultKey(
                ((LauncherLicenseSerializer) serializerManager.GetSerializer<LauncherLicense>()).GetSerializedLauncherLicenseHash(license),
                license.SignedLauncherLicenseHash))
                return LicenseStatus.LicenseSignatureInvalid;
            

            return LicenseStatus.LicenseValid;
        }

        /// <summary>
        /// Builds a license for this machine and user, signs it and returns the serialized bytes,
        /// ready to be written to a file.
        /// </summary>
        public static byte[] GenerateLauncherLicenseData(SerializerManager serializerManager, DateTime validUntilUtcTime, byte[] backendLoginToken,
            SerializableVersion minimumLauncherVersion, List<GameLicense> gameLicenses)
        {
            var serializer = (LauncherLicenseSerializer) serializerManager.GetSerializer<LauncherLicense>();
            
            LauncherLicense license = new LauncherLicense()
            {
                CreatedOn = DateTime.UtcNow,
                ValidUntil = validUntilUtcTime,
                LauncherComputerName = Environment.MachineName,
                RandomLauncherID = GetRandomizedLauncherID(),
                HardwareUID = GetHardwareUID(),
                BackendLoginToken = backendLoginToken,
                MinimumLauncherVersion = minimumLauncherVersion,
                GameLicenses = gameLicenses,
            };

            // The hash must be taken after every other field is set and before the signature is
            // stored, since it covers those fields and not the signature.
            var licenseHashData = serializer.GetSerializedLauncherLicenseHash(license);
            license.SignedLauncherLicenseHash = CryptoUtil.SignHash(licenseHashData);

            return serializer.SerializeValue(license);
        }

        /// <summary>
        /// Builds and signs a license for a machine described by the caller's name and IDs rather
        /// than by local registry values, and returns the object unserialized.
        /// </summary>
        public static LauncherLicense GenerateLauncherLicense(SerializerManager serializerManager, DateTime validUntilUtcTime, string launcherComputerName, byte[] backendLoginToken,
            byte[] hardwareId, byte[] randomizedLauncherId, SerializableVersion minimumLauncherVersion, List<GameLicense> gameLicenses)
        {
            var serializer = (LauncherLicenseSerializer) serializerManager.GetSerializer<LauncherLicense>();
            
            LauncherLicense license = new LauncherLicense()
            {
                CreatedOn = DateTime.UtcNow.AddHours(-12),
                ValidUntil = validUntilUtcTime,
                LauncherComputerName = launcherComputerName,
                RandomLauncherID = randomizedLauncherId,
                HardwareUID = hardwareId,
                BackendLoginToken = backendLoginToken,
                MinimumLauncherVersion = minimumLauncherVersion,
                GameLicenses = gameLicenses,
            };

            var licenseHashData = serializer.GetSerializedLauncherLicenseHash(license);
            license.SignedLauncherLicenseHash = CryptoUtil.SignHash(licenseHashData);

            return license;
        }

        /// <summary>
        /// Serializes an existing license without re-signing it, so its stored signature must still
        /// match its fields.
        /// </summary>
        public static byte[] GetLauncherLicenseData(SerializerManager serializerManager, LauncherLicense license)
        {
            var serializer = (LauncherLicenseSerializer) serializerManager.GetSerializer<LauncherLicense>();
            return serializer.SerializeValue(license);
        }
        
        /// <summary>
        /// Returns whatever DeserializeValue produces, without any validation.
        /// </summary>
        public static LauncherLicense GetLauncherLicense(SerializerManager serializerManager, byte[] licenseData)
        {
            var serializer = (LauncherLicenseSerializer) serializerManager.GetSerializer<LauncherLicense>();
            serializer.DeserializeValue(licenseData, 0, out var license);
            
            return license;
        }
        
        /// <summary>
        /// Returns null when the file is missing; otherwise it reads and deserializes the file like
        /// the byte overload of ValidateLicense, but without checking the result.
        /// </summary>
        public static LauncherLicense ReadLicenseFromFile(SerializerManager serializerManager, string filename)
        {
            if (!File.Exists(filename)) return null;
         
            byte[] licenseData;
            using (FileStream openFile = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                licenseData = new byte[openFile.Length];
                openFile.Read(licenseData, 0, licenseData.Length);
                openFile.Close();
            }
            
            serializerManager.GetSerializer<LauncherLicense>().DeserializeValue(licenseData, 0, out var license);
            return license;
        }

        /// <summary>
        /// FileMode.Create overwrites any existing file; the license is written as it is, without
        /// re-signing.
        /// </summary>
        public static void WriteLicenseToFile(SerializerManager serializerManager, string filename, LauncherLicense license)
        {
            byte[] data = ((LauncherLicenseSerializer)serializerManager.GetSerializer<LauncherLicense>())
                .SerializeValue(license);
            
            using (FileStream openFile = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                openFile.Write(data, 0, data.Length);
                openFile.Close();
            }
        }
        
        /// <summary>
        /// Same construction and signing as GenerateLauncherLicenseData, but returns the
        /// LauncherLicense object instead of its bytes.
        /// </summary>
        public static LauncherLicense GenerateLauncherLicenseForThisPc(SerializerManager serializerManager, DateTime validUntilUtcTime, byte[] backendLoginToken,
            SerializableVersion minimumLauncherVersion, List<GameLicense> gameLicenses)
        {
            var serializer = (LauncherLicenseSerializer) serializerManager.GetSerializer<LauncherLicense>();
            
            LauncherLicense license = new LauncherLicense()
            {
                CreatedOn = DateTime.UtcNow,
                ValidUntil = validUntilUtcTime,
                LauncherComputerName = Environment.MachineName,
                RandomLauncherID = GetRandomizedLauncherID(),
                HardwareUID = GetHardwareUID(),
                BackendLoginToken = backendLoginToken,
                MinimumLauncherVersion = minimumLauncherVersion,
                GameLicenses = gameLicenses,
            };

            var licenseHashData = serializer.GetSerializedLauncherLicenseHash(license);
            license.SignedLauncherLicenseHash = CryptoUtil.SignHash(licenseHashData);

            return license;
        }

        /// <summary>
        /// Joins the ProductId and MachineGuid strings read from LocalMachine and hashes the
        /// result, so the ID stays fixed for one Windows installation; a missing key or value adds
        /// nothing to the joined string.
        /// </summary>
        public static byte[] GetHardwareUID()
        {
            string productId;
            string machineGuid;
            // Registry64 reads the 64-bit view even from a 32-bit process, where the default view
            // would be redirected.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var versionKey = baseKey.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    productId = versionKey?.GetValue("ProductId")?.ToString();
                }
                using (var cryptographyKey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    machineGuid = cryptographyKey?.GetValue("MachineGuid")?.ToString();
                }
            }

            return CryptoUtil.HashData(CryptoUtil.GetByteArrayFromString(productId + machineGuid));
        }

        /// <summary>
        /// Reads the per-user LauncherID value. On first use it generates 32 random bytes with
        /// CryptoUtil.GenerateSalt and stores them, so later calls under the same Windows user
        /// return the same bytes.
        /// </summary>
        public static byte[] GetRandomizedLauncherID()
        {
            byte[] id;
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (var launcherKey = baseKey.CreateSubKey("Software\\ZalvaNor\\Launcher", true))
            {
                // The cast throws if LauncherID exists with a non-binary registry type.
                id = (byte[]) launcherKey?.GetValue("LauncherID");
                if (id == null)
                {
                    id = CryptoUtil.GenerateSalt(32);
                    launcherKey?.SetValue("LauncherID", id);
                }
            }

            return id;
        }

        /// <summary>
        /// Overwrites the stored LauncherID with fresh random bytes every time it runs, so every
        /// license bound to the old ID then fails the launcher-ID check.
        /// </summary>
        static byte[] GenerateNewRandomizedLauncherID()
        {
            byte[] id;
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (var launcherKey = baseKey.CreateSubKey("Software\\ZalvaNor\\Launcher", true))
            {
                id = CryptoUtil.GenerateSalt(32);
                launcherKey?.SetValue("LauncherID", id);
            }

            return id;
        }
    }
}
