/*
 * Tests the static LicenseManager checks on licences built by NewLicense. It covers the order in
 * which validation reports the first failing status, signature verification against the default
 * key, and a write and read of a licence file together with which fields the signed hash covers.
 * Each test builds its own SerializerManager with the Belvora serializers, and the file test
 * deletes its temp file in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using ZalvaNor.Belvora.License;
using ZalvaNor.Belvora.Serialization;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Crypto;
using ZalvaNor.Serialization;
using Xunit;
using static ZalvaNor.Belvora.License.LicenseManager;

namespace ZalvaNor.Tests
{
    [Collection("SerializerManager")]
    public class LicenseTests
    {
        private static SerializerManager NewSerializerManager()
        {
            var serializerManager = new SerializerManager();
            BelvoraSerializer.HookupSerializers(serializerManager);
            return serializerManager;
        }

        /// <summary>
        /// Every licence shares these fields apart from the two dates, which also bound the one
        /// Huxley1 entry. The minimum launcher version is 2.1.0.
        /// </summary>
        private static LauncherLicense NewLicense(DateTime createdOn, DateTime validUntil)
        {
            return new LauncherLicense
            {
                CreatedOn = createdOn,
                ValidUntil = validUntil,
                LauncherComputerName = "MASTER-PC",
                RandomLauncherID = new byte[] { 1, 2, 3 },
                HardwareUID = new byte[] { 4, 5, 6 },
                BackendLoginToken = new byte[] { 7, 8 },
                MinimumLauncherVersion = new SerializableVersion(2, 1, 0),
                GameLicenses = new List<GameLicense>
                {
                    new GameLicense
                    {
                        Game = GameType.Huxley1, LicenseType = LicenseType.FullVersion, Languages = new List<Language> { Language.English },
                        MinimumGameVersion = new SerializableVersion(1, 0, 0), ValidFrom = createdOn, ValidUntil = validUntil
                    }
                },
                SignedLauncherLicenseHash = new byte[] { 9 }
            };
        }

        [Fact]
        public void ValidationGivesTheFirstFailingStatusUpToTheHardwareIdRead()
        {
            var sm = NewSerializerManager();
            var now = DateTime.UtcNow;
            var oldLauncher = new SerializableVersion(1, 0, 0);
            // One licence is created tomorrow and the other is valid only until yesterday,
            // covering each side of the date window.
            var notYetValid = NewLicense(now.AddDays(1), now.AddDays(30));
            var expired = NewLicense(now.AddDays(-30), now.AddDays(-1));

            Assert.Equal(LicenseStatus.LicenseNotFound, ValidateLicense(sm, (LauncherLicense) null));
            Assert.Equal(LicenseStatus.LicenseNotValidYet, ValidateLicense(sm, notYetValid));
            Assert.Equal(LicenseStatus.LicenseNoLongerValid, ValidateLicense(sm, expired));
            // The launcher checks come before the version and game entry checks.
            Assert.Equal(LicenseStatus.LicenseNotFound, ValidateLicenseIncludingLauncherVersion(sm, null, oldLauncher));
            Assert.Equal(LicenseStatus.LicenseNoLongerValid, ValidateLicenseIncludingLauncherVersion(sm, expired, oldLauncher));
            // Huxley2 has no entry in the licence, yet the date status still comes back, so the
            // date checks run before the game entry lookup.
            Assert.Equal(LicenseStatus.LicenseNotValidYet, ValidateGameLicense(sm, notYetValid, GameType.Huxley2, new SerializableVersion(1, 0, 0)));
            Assert.Equal(LicenseStatus.LicenseNoLongerValid, ValidateGameLicense(sm, expired, GameType.Huxley1, new SerializableVersion(1, 0, 0)));
            // A path to a file that does not exist gives FileNotFound rather than LicenseNotFound.
            Assert.Equal(LicenseStatus.FileNotFound, ValidateLicense(sm, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lcs")));

            // A licence within its dates goes on to the Windows registry, which this machine lacks.
            Assert.Throws<PlatformNotSupportedException>(() => ValidateLicense(sm, NewLicense(now.AddDays(-1), now.AddDays(30))));
        }

        [Fact]
        public void LicenseSignedWithAnotherKeyFailsTheSignatureCheck()
        {
            var sm = NewSerializerManager();
            var license = NewLicense(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30));
            byte[] hash = ((LauncherLicenseSerializer) sm.GetSerializer<LauncherLicense>()).GetSerializedLauncherLicenseHash(license);
            using (var otherKey = RSA.Create(2048))
            {
                license.SignedLauncherLicenseHash = otherKey.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // This confirms the signature itself is sound, so the false result below can only
                // come from the key used to verify it.
                Assert.True(otherKey.VerifyHash(hash, license.SignedLauncherLicenseHash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }

            Assert.False(CryptoUtil.VerifyHashWithDefaultKey(hash, license.SignedLauncherLicenseHash));
        }

        [Fact]
        public void LicenseFileRoundTripsAndItsHashDoesNotCoverTheSignature()
        {
            var sm = NewSerializerManager();
            var serializer = (LauncherLicenseSerializer) sm.GetSerializer<LauncherLicense>();
            // Both fixed dates lie in the past at run time, so validating the file stops at
            // LicenseNoLongerValid without reaching the registry read.
            var license = NewLicense(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc));
            string file = Path.Combine(Path.GetTempPath(), "ZalvaNorLicense_" + Guid.NewGuid().ToString("N") + ".lcs");
            try
            {
                WriteLicenseToFile(sm, file, license);
                var read = ReadLicenseFromFile(sm, file);
                // IsEqual compares the whole round-tripped licence, and the next two checks read
                // single fields, one of them inside the game entry list.
                Assert.True(license.IsEqual(read));
                Assert.Equal("MASTER-PC", read.LauncherComputerName);
                Assert.Equal(GameType.Huxley1, read.GameLicenses[0].Game);
                Assert.Equal(LicenseStatus.LicenseNoLongerValid, ValidateLicense(sm, file));
            }
            finally
            {
                File.Delete(file);
            }

            byte[] hash = serializer.GetSerializedLauncherLicenseHash(license);
            // Replacing the signature leaves the hash unchanged, while a one-day change to
            // ValidUntil changes it. The signature can therefore be set after hashing without
            // altering what it signs.
            license.SignedLauncherLicenseHash = new byte[] { 1, 2, 3, 4 };
            Assert.Equal(hash, serializer.GetSerializedLauncherLicenseHash(license));
            license.ValidUntil = license.ValidUntil.AddDays(1);
            Assert.NotEqual(hash, serializer.GetSerializedLauncherLicenseHash(license));
        }
    }
}
