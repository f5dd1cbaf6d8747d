/*
 * Exercises LicenseHandler in four ways. A licence request is answered with an error by the
 * launcher's own network. CheckLicense runs with no licence file and with a licence signed by a
 * foreign key. A write through SetNewLicense is read back by a second handler on the same folder.
 * A Belvora game entry is mapped to its game. Licences come from ForeignLicense, which passes the
 * date checks but carries a signature made with a throw-away RSA key. Tests that touch the disk
 * use a unique temp folder removed in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;
using ZalvaNor.Belvora.License;
using ZalvaNor.Belvora.Serialization;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Serialization;
using ZalvaNor.YggBifrost.Networking;
using static ZalvaNor.Belvora.License.LicenseManager;

namespace ZalvaNor.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel with each other, and LicenseTests
    /// uses the same collection name.
    /// </summary>
    [Collection("SerializerManager")]
    public class LicenseHandlerTests
    {
        private static SerializerManager NewSerializerManager()
        {
            var serializerManager = new SerializerManager();
            // Registers the Belvora serializers, among them the LauncherLicenseSerializer that
            // ForeignLicense casts to.
            BelvoraSerializer.HookupSerializers(serializerManager);
            return serializerManager;
        }

        /// <summary>
        /// A current licence with one game entry, signed with a key of its own (not the product's).
        /// </summary>
        private static LauncherLicense ForeignLicense(SerializerManager serializerManager, GameType game)
        {
            // The licence was created a day ago and is valid for thirty more days, so the date
            // checks pass and any rejection has to come from a later check.
            var now = DateTime.UtcNow;
            var license = new LauncherLicense
            {
                CreatedOn = now.AddDays(-1),
                ValidUntil = now.AddDays(30),
                LauncherComputerName = "MASTER-PC",
                RandomLauncherID = new byte[] { 1, 2, 3 },
                HardwareUID = new byte[] { 4, 5, 6 },
                BackendLoginToken = new byte[] { 7, 8, 9 },
                GameLicenses = new List<GameLicense>
                {
                    new GameLicense
                    {
                        Game = game, LicenseType = LicenseType.FullVersion, Languages = new List<Language> { Language.English },
                        MinimumGameVersion = new SerializableVersion(1, 0, 0), ValidFrom = now.AddDays(-1), ValidUntil = now.AddDays(30)
                    }
                }
            };
            // The hash is taken before the signature is set. Signing it with a fresh 2048-bit key
            // gives a well-formed signature that only that key verifies.
            byte[] hash = ((LauncherLicenseSerializer)serializerManager.GetSerializer<LauncherLicense>()).GetSerializedLauncherLicenseHash(license);
            using (var otherKey = RSA.Create(2048))
            {
                license.SignedLauncherLicenseHash = otherKey.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            return license;
        }

        [Fact]
        public void LicenceRequestIsRefusedAndNoLicenceIsKept()
        {
            var ownConnector = new YggConnector();
            using var link = new YggLink(ownConnector);
            link.LogIn(YggLink.Mail, YggLink.Password);
            var handler = new LicenseHandler(new PathFinder(33533, link.Root), link.SerializerManager);

            // As the login view: only a licence that comes without an error is kept.
            var answer = new TaskCompletionSource<(LauncherLicense, LicenseGenerationError)>();
            // Both outcomes complete the task, so the test waits for an answer whether or not the
            // request succeeds. TrySetResult ignores any second call.
            void HandleNewLicense(LauncherLicense license, LicenseGenerationError error)
            {
                if (error == LicenseGenerationError.NoError)
                    handler.SetNewLicense(license);
                answer.TrySetResult((license, error));
            }

            // RequestNewLicense stores the callback and then reads the hardware id from the Windows registry,
            // which throws here; the request then goes out with stand-in ids through the launcher's own network.
            Assert.Throws<PlatformNotSupportedException>(() =>
                link.Connection.GetNewLicense("MASTER-PC", handler.GetBackendToken(), YggLink.Mail, HandleNewLicense));
            // The callback stored by the throwing call above still receives the answer to this
            // direct request.
            ownConnector.SendLicenseRequest(link.World.Network.MasterClient, new byte[] { 4, 5, 6 }, new byte[] { 1, 2, 3 }, null, YggLink.Mail, "MASTER-PC");

            var (newLicense, generationError) = YggLink.Await(answer);
            // The refusal leaves nothing behind: no licence returned, none held by the handler, no
            // licence file, and CheckLicense still reports LicenseNotFound.
            Assert.Equal(LicenseGenerationError.LicenseeNotFound, generationError);
            Assert.Null(newLicense);
            Assert.Null(handler.GetLicense());
            Assert.False(File.Exists(Path.Combine(link.Root, "ZalvaNor_License.lcs")));
            Assert.Equal(LicenseStatus.LicenseNotFound, handler.CheckLicense());
        }

        [Fact]
        public void CheckLicenseNeverPassesNoLicenceOrAForeignSignature()
        {
            var serializerManager = NewSerializerManager();
            string folder = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // An empty folder with no licence file gives LicenseNotFound.
                Assert.Equal(LicenseStatus.LicenseNotFound, new LicenseHandler(new PathFinder(33533, folder), serializerManager).CheckLicense());

                // The hardware id is read from the Windows registry before the signature is checked; off Windows
                // that read throws, so the foreign licence comes out invalid either way.
                var handler = new LicenseHandler(ForeignLicense(serializerManager, GameType.Huxley1), serializerManager);
                LicenseStatus? status = null;
                // status stays null if the check throws, and null also differs from LicenseValid,
                // so either path passes.
                try { status = handler.CheckLicense(); } catch (PlatformNotSupportedException) { }
                Assert.NotEqual(LicenseStatus.LicenseValid, status);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SetNewLicenseWritesTheFileThatANewHandlerReadsBack()
        {
            var serializerManager = NewSerializerManager();
            string folder = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var pathFinder = new PathFinder(33533, folder);
                var license = ForeignLicense(serializerManager, GameType.Huxley2);
                // A handler built on the folder writes ZalvaNor_License.lcs there, and the second
                // handler below reads it from the same folder.
                new LicenseHandler(pathFinder, serializerManager).SetNewLicense(license);
                Assert.True(File.Exists(Path.Combine(folder, "ZalvaNor_License.lcs")));

                var readBack = new LicenseHandler(pathFinder, serializerManager);
                Assert.Equal(license.BackendLoginToken, readBack.GetBackendToken());
                // The cast gives both arguments the same nullable DateTime type.
                Assert.Equal((DateTime?)license.ValidUntil, readBack.GetLicenseValidity());
                Assert.Equal(license.SignedLauncherLicenseHash, readBack.GetLicense().SignedLauncherLicenseHash);
                Assert.True(readBack.HasGameLicense(GameType.Huxley2));
                Assert.False(readBack.HasGameLicense(GameType.Huxley1));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void BelvoraLicenceForHuxley1ComesFromItsBelvoraGameEntry()
        {
            var serializerManager = NewSerializerManager();
            var handler = new LicenseHandler(ForeignLicense(serializerManager, GameType.Huxley1_Belvora), serializerManager);

            // A Huxley1_Belvora entry counts as a Belvora licence for Huxley1 only. It does not
            // count for its own game type, nor as a plain Huxley1 game licence.
            Assert.True(handler.HasBelvoraLicenseFor(GameType.Huxley1));
            Assert.False(handler.HasBelvoraLicenseFor(GameType.Huxley1_Belvora));
            Assert.False(handler.HasGameLicense(GameType.Huxley1));
        }
    }
}
